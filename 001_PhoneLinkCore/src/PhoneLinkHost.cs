/*
 * Binds a TCP listener on the first free port in a configured range, optionally advertises it over
 * mDNS, and accepts connections in a background loop that hands each socket to its own task. Each
 * connection passes a TLS accept and must then send a JSON frame on channel 0: "hello" starts a
 * control session, while "open" attaches a data channel to the control session already registered
 * for the same certificate fingerprint. A control session from an unpinned phone must first pass
 * pairing, either by the phone confirming and the PC user approving, or by a one-time invite
 * token. Connected peers live in a dictionary keyed by fingerprint, which data channels,
 * Disconnect and Unpair look up, and the invite is shared state behind one lock. StartAsync must
 * run before anything is accepted, and DisposeAsync cancels the loop and disconnects peers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>
/// The PC side of the link. Listens for phones, runs the TLS and pairing handshake, and keeps
/// per-peer contexts that modules attach to.
/// </summary>
public sealed class PhoneLinkHost : IAsyncDisposable
{
    private readonly PhoneLinkHostOptions _options;
    /// <summary>
    /// Set by StartAsync to the first listener that starts and cleared by DisposeAsync; IsListening
    /// reports exactly this.
    /// </summary>
    private TcpListener? _listener;
    private MdnsAdvertiser? _mdns;
    private PairingInvite? _invite;
    /// <summary>
    /// Live control sessions keyed by the peer certificate fingerprint, compared ordinally; a
    /// reconnect with the same fingerprint replaces and disconnects the older entry, so there is at
    /// most one per fingerprint.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerContext> _peers = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled only in DisposeAsync; its token stops the accept loop and is the parent of every
    /// connection's token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards _invite for CurrentInvite, RenewInvite, ExpireInvite and TryConsumeToken, so a token
    /// check and the rotation that follows happen as one step.
    /// </summary>
    private readonly object _inviteGate = new();

    public PhoneLinkHost(PhoneLinkHostOptions options) => _options = options;

    public DeviceIdentity Identity => _options.Identity;
    public PinStore Pins => _options.Pins;
    public string PcName => _options.PcName;
    /// <summary>
    /// The port actually bound, read back from the listener after Start; 0 until StartAsync
    /// succeeds.
    /// </summary>
    public int Port { get; private set; }
    public bool IsListening => _listener is not null;
    public bool IsAdvertising => _mdns?.IsRunning ?? false;
    /// <summary>
    /// Returns a copied list, so callers can enumerate it while peers connect or drop.
    /// </summary>
    public IReadOnlyCollection<PeerContext> Peers => _peers.Values.ToList();

    /// <summary>While true, first-time phones that confirm get pair.ok. While false they get pair.fail rejected.</summary>
    public bool PairingWindowOpen { get; set; }

    public event Action<PairingRequest>? PairingRequested;
    public event Action<PairingRequest>? PairingFinished; // read .Outcome
    public event Action<PeerContext>? PeerConnected;
    public event Action<PeerContext>? PeerDisconnected;
    public event Action<PairingInvite>? InviteChanged;

    /// <summary>
    /// Comma-separated capability ids of the configured modules, advertised over mDNS.
    /// </summary>
    public string CapsCsv => string.Join(",", _options.Modules.Select(m => m.CapabilityId));

    /// <summary>
    /// Tries up to PortCount ports counting up from BasePort, e.g. BasePort 47000 and PortCount 3
    /// try 47000, 47001, 47002 and keep the first that starts. Only a SocketException moves on to
    /// the next port. The returned task is already complete; accepting goes on in the background.
    /// </summary>
    public Task StartAsync()
    {
        Exception? bindException = null;
        for (int i = 0; i < _options.PortCount; i++)
        {
            int candidate = _options.BasePort + i;
            try
            {
                // Outside loopback mode the listener uses the IPv6 wildcard with dual mode on, so
                // IPv4 clients reach the same socket.
                var l = _options.LoopbackOnly
                    ? new TcpListener(IPAddress.Loopback, candidate)
                    : new TcpListener(IPAddress.IPv6Any, candidate);
                if (!_options.LoopbackOnly) l.Server.DualMode = true;
                l.ExclusiveAddressUse = true;
                // Allows a backlog of 32 pending connections.
                l.Start(32);
                _listener = l;
                Port = ((IPEndPoint)l.LocalEndpoint).Port;
                break;
            }
            catch (SocketException e)
            {
                bindException = e;
            }
        }
        if (_listener is null)
            throw new IOException($"No free port in {_options.BasePort}-{_options.BasePort + _options.PortCount - 1}", bindException);

        PhoneLinkLog.Info($"Listening on {Port} as {_options.PcName} ({_options.Identity.ShortId}), caps={CapsCsv}");

        // An mDNS failure is only logged, so the host keeps listening without being advertised.
        if (_options.AdvertiseMdns)
        {
            try
            {
                _mdns = new MdnsAdvertiser();
                // The TXT record carries the short id, the PC name, protocol "1" and the
                // capability list.
                _mdns.Start(_options.PcName, Port, new()
                {
                    ["id"] = _options.Identity.ShortId, ["name"] = _options.PcName, ["v"] = "1", ["caps"] = CapsCsv,
                });
            }
            catch (Exception e) { PhoneLinkLog.Error("mDNS advertise failed", e); }
        }

        // Not awaited: the loop runs until _cts is cancelled or the listener is stopped.
        _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    /// Current pairing invite; rotates when expired. Falls back to the loopback address if no local address is found.
    public PairingInvite? CurrentInvite
    {
        // Reading this property can change state: a new invite is made when none exists or the
        // current one is past its expiry, e.g. after ExpireInvite. This path does not raise
        // InviteChanged.
        get
        {
            lock (_inviteGate)
            {
                if (_invite is null || _invite.Expires < DateTimeOffset.UtcNow)
                    NewInviteLocked();
                return _invite;
            }
        }
    }

    /// <summary>Invalidate the current invite and generate a new one (e.g. "close the pairing window").</summary>
    public PairingInvite? RenewInvite()
    {
        // The event is raised after the lock is released, so handlers do not run while holding it.
        PairingInvite? i;
        lock (_inviteGate) { i = NewInviteLocked(); }
        InviteChanged?.Invoke(i!);
        return i;
    }

    /// <summary>
    /// Clears the invite without raising InviteChanged; its token stops matching in
    /// TryConsumeToken, and the next CurrentInvite read creates a fresh invite.
    /// </summary>
    public void ExpireInvite()
    {
        lock (_inviteGate) { _invite = null; }
    }

    /// <summary>
    /// Caller must hold _inviteGate. Builds the invite from a 16-byte random token in base64url,
    /// the bound Port, the identity fingerprint and an expiry of now plus InviteLifetime.
    /// </summary>
    private PairingInvite? NewInviteLocked()
    {
        var addr = PairingInvite.BestLocalAddress()?.ToString() ?? "127.0.0.1";
        var token = Base64Url.Encode(RandomNumberGenerator.GetBytes(16));
        _invite = new PairingInvite(addr, Port, _options.Identity.Fingerprint, token, _options.PcName,
            DateTimeOffset.UtcNow + _options.InviteLifetime);
        return _invite;
    }

    /// <summary>
    /// A token works once: on a match the invite is replaced inside the same lock, so a second use
    /// of that token fails. The comparison runs in fixed time, and an invite expiring exactly now
    /// still counts here.
    /// </summary>
    private bool TryConsumeToken(string token)
    {
        bool ok;
        lock (_inviteGate)
        {
            ok = _invite is not null
                 && _invite.Expires >= DateTimeOffset.UtcNow
                 && PhoneLinkCrypto.FixedTimeEquals(_invite.Token, token);
            if (ok) NewInviteLocked();
        }
        // Raised outside the lock, announcing the rotated invite.
        if (ok) InviteChanged?.Invoke(_invite!);
        return ok;
    }

    public void Disconnect(string fingerprint)
    {
        if (_peers.TryGetValue(fingerprint, out var p)) p.Disconnect();
    }

    /// <summary>
    /// The pin is removed before disconnecting, so the phone's next control connection goes through
    /// pairing again.
    /// </summary>
    public void Unpair(string fingerprint)
    {
        _options.Pins.Unpin(fingerprint);
        Disconnect(fingerprint);
    }

    /// <summary>
    /// Each accepted client runs in its own task, so a slow TLS handshake does not hold up the next
    /// accept. Cancellation or a disposed listener ends the loop; other socket errors are logged
    /// and accepting continues.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException e) { PhoneLinkLog.Warn("accept: " + e.Message); continue; }
            _ = Task.Run(() => HandleConnectionAsync(tcp, ct));
        }
    }

    private async Task HandleConnectionAsync(TcpClient tcp, CancellationToken ct)
    {
        var remote = tcp.Client.RemoteEndPoint;
        LinkConnection conn;
        // Any TLS failure is logged at debug level only and the socket is dropped.
        try { conn = await Tls.AcceptAsync(tcp, _options.Identity, ct).ConfigureAwait(false); }
        catch (Exception e)
        {
            PhoneLinkLog.Debug($"TLS failed from {remote}: {e.GetType().Name} {e.Message}");
            return;
        }

        // The connection is disposed on every exit, after whichever session type ran has returned.
        await using (conn)
        {
            try
            {
                // The first frame must arrive within 10 seconds; later reads in both session types
                // use the plain token.
                using var firstCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                firstCts.CancelAfter(TimeSpan.FromSeconds(10));
                Frame? first = await conn.ReadAsync(firstCts.Token).ConfigureAwait(false);
                // The pattern also rejects a null frame, which is a connection closed before
                // sending anything.
                if (first is not { Channel: 0, Type: FrameType.Json })
                {
                    PhoneLinkLog.Warn($"Bad first frame from {remote}");
                    return;
                }
                // A parse error here is caught below and logged as a connection error.
                var hello = LinkConnection.ParseJson(first.Value.Payload);
                switch (LinkConnection.TypeOf(hello))
                {
                    case "hello":
                        await RunControlAsync(conn, hello, ct).ConfigureAwait(false);
                        break;
                    case "open":
                        await RunDataChannelAsync(conn, hello, ct).ConfigureAwait(false);
                        break;
                    default:
                        PhoneLinkLog.Warn($"Unexpected first message from {remote}");
                        break;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { PhoneLinkLog.Error($"Connection {remote}", e); }
        }
    }

    /// <summary>
    /// Runs one control session: version check, hello exchange, pairing if the fingerprint is not
    /// pinned, registration in _peers, then a read loop that routes messages to modules until the
    /// link ends. The finally block unregisters the peer and notifies modules and listeners.
    /// </summary>
    private async Task RunControlAsync(LinkConnection conn, JsonElement hello, CancellationToken ct)
    {
        // A missing or non-number proto reads as 0 and is refused; only version 1 goes on.
        int proto = hello.TryGetProperty("proto", out var pr) && pr.ValueKind == JsonValueKind.Number ? pr.GetInt32() : 0;
        if (proto != 1)
        {
            PhoneLinkLog.Warn($"Unsupported proto {proto}");
            return;
        }

        byte[] phoneNonce;
        // A missing nonce, a non-string one or bad base64url ends the session, as does any decoded
        // length other than 16 bytes.
        try { phoneNonce = Base64Url.Decode(hello.GetProperty("nonce").GetString() ?? ""); }
        catch (Exception) { PhoneLinkLog.Warn("hello without valid nonce"); return; }
        if (phoneNonce.Length != 16) { PhoneLinkLog.Warn("nonce must be 16 bytes"); return; }

        var fp = conn.RemoteFingerprint;
        var pcNonce = PhoneLinkCrypto.NewNonce();
        bool paired = _options.Pins.IsPinned(fp);

        // hello: identity + which modules this host has + whether pairing is needed.
        var caps = _options.Modules.ToDictionary(m => m.CapabilityId, m => m.ProtocolVersion);
        await conn.SendJsonAsync(new
        {
            t = "hello",
            proto = 1,
            host = new { name = _options.PcName, id = _options.Identity.ShortId },
            caps,
            nonce = Base64Url.Encode(pcNonce),
            paired,
        }, ct: ct).ConfigureAwait(false);

        // linkCts ties keep-alive and the peer token to this session; cancelling it on every exit
        // stops keep-alive even while the host token is still live.
        using var linkCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Started and not awaited; it runs until linkCts is cancelled.
        conn.RunKeepAliveAsync(linkCts.Token);

        var peer = new PeerContext(conn, hello, linkCts.Token);
        Task<Frame?>? pendingRead = null;

        if (!paired)
        {
            // The comparison code is derived from both certificates and both nonces exchanged in
            // the hellos.
            var sas = PhoneLinkCrypto.ComputeSas(_options.Identity.CertDer, conn.RemoteCertDer, pcNonce, phoneNonce);
            var outcome = await RunPairingAsync(conn, peer, sas, linkCts.Token).ConfigureAwait(false);
            if (!outcome.ok) { linkCts.Cancel(); return; }
            // Pairing may end with a read still in flight; it is passed on so the main loop takes
            // its frame instead of starting a second read.
            pendingRead = outcome.pendingRead;
        }
        else
        {
            // A peer that is already pinned skips pairing; its pin record is touched with the name
            // from this hello.
            _options.Pins.Touch(fp, peer.Name);
        }

        // The newest connection wins: an existing peer with this fingerprint is disconnected
        // before the new one is stored.
        if (_peers.TryRemove(fp, out var old)) old.Disconnect();
        _peers[fp] = peer;
        PhoneLinkLog.Info($"Peer connected {peer}");

        try
        {
            PeerConnected?.Invoke(peer);
            // Only modules for which peer.HasCap is true get the connect call; each is awaited in
            // turn, and an exception in one is logged without stopping the rest.
            foreach (var m in _options.Modules.Where(m => peer.HasCap(m.CapabilityId)))
            {
                try { await m.OnPeerConnectedAsync(peer, peer.Token).ConfigureAwait(false); }
                catch (Exception e) { PhoneLinkLog.Error(m.CapabilityId + ".OnPeerConnected", e); }
            }

            while (!peer.Token.IsCancellationRequested)
            {
                Frame? frame;
                if (pendingRead is not null) { frame = await pendingRead.ConfigureAwait(false); pendingRead = null; }
                else frame = await conn.ReadAsync(peer.Token).ConfigureAwait(false);
                // A null frame means the connection has ended.
                if (frame is null) break;
                // Non-JSON frames, unparsable JSON and messages without a type are skipped and
                // reading continues.
                if (frame.Value.Type != FrameType.Json) continue;

                JsonElement msg;
                try { msg = LinkConnection.ParseJson(frame.Value.Payload); }
                catch (JsonException) { PhoneLinkLog.Warn("Bad JSON from " + peer); continue; }

                var t = LinkConnection.TypeOf(msg);
                if (t is null) continue;
                // Message subscribers on the peer see every typed message before module routing.
                peer.RaiseMessage(t, msg);

                // Messages go to the module named by the part before the first dot.
                int dot = t.IndexOf('.');
                // E.g. "power.notice" routes to capability "power"; a type with no dot, or
                // beginning with one, is matched whole. A module found but not implementing
                // IPhoneLinkMessageHandler gets nothing.
                var cap = dot > 0 ? t[..dot] : t;
                var module = _options.Modules.FirstOrDefault(m => m.CapabilityId == cap) as IPhoneLinkMessageHandler;
                // Not awaited: a message that waits on the PC user (a power notice) must not stop
                // this loop from reading the next one (power.cancel) or seeing the link drop.
                if (module is not null)
                    _ = Task.Run(async () =>
                    {
                        try { await module.OnMessageAsync(peer, t, msg, peer.Token).ConfigureAwait(false); }
                        catch (Exception e) when (e is not OperationCanceledException)
                        { PhoneLinkLog.Error(cap + " message " + t, e); }
                    });
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Cancelled before Disconnect, so module work started with peer.Token sees
            // cancellation.
            linkCts.Cancel();
            peer.Disconnect();
            // Only drop the entry if it's still ours; it may have been replaced by a reconnect.
            _peers.TryRemove(new KeyValuePair<string, PeerContext>(fp, peer));
            // Every module gets the disconnect call, including those the peer never reported a
            // capability for, unlike the connect path.
            foreach (var m in _options.Modules)
            {
                try { m.OnPeerDisconnected(peer); }
                catch (Exception e) { PhoneLinkLog.Error(m.CapabilityId + ".OnPeerDisconnected", e); }
            }
            PhoneLinkLog.Info($"Peer disconnected {peer}");
            PeerDisconnected?.Invoke(peer);
        }
    }

    /// <summary>
    /// Races the phone's messages on the connection against the PC user's decision on req, bounded
    /// by PairingTimeout and the session token. The returned read task is non-null only for Paired
    /// reached at the top of the loop, where a read is still outstanding.
    /// </summary>
    private async Task<(bool ok, Task<Frame?>? pendingRead)> RunPairingAsync(
        LinkConnection conn, PeerContext peer, string sas, CancellationToken ct)
    {
        using var req = new PairingRequest(sas, peer.Name, peer.Model, peer.Id);
        PhoneLinkLog.Info("Pairing request from " + peer.Name);
        PairingRequested?.Invoke(req);

        // cts fires on session end, PC-side cancel of the request or timeout; only the stop task
        // observes it, while reads use ct alone.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, req.CancelToken);
        cts.CancelAfter(_options.PairingTimeout);

        // A delay that never completes by itself; it turns cancellation of cts into a task that
        // WhenAny can race.
        var stop = Task.Delay(Timeout.Infinite, cts.Token);
        bool phoneConfirmed = false;
        var readTask = conn.ReadAsync(ct).AsTask();

        // Records the outcome, sends the reply if any, pins the phone by peer.Id only on Paired,
        // then raises PairingFinished. The send takes no token, so it is still tried after
        // cancellation; an IOException from it is ignored.
        async Task<(bool, Task<Frame?>?)> Finish(PairingOutcome outcome, object? reply, Task<Frame?>? pendingRead = null)
        {
            req.Outcome = outcome;
            if (reply is not null)
            {
                try { await conn.SendJsonAsync(reply).ConfigureAwait(false); }
                catch (IOException) { /* phone already gone, that's fine */ }
            }
            if (outcome == PairingOutcome.Paired)
            {
                _options.Pins.Pin(new PinnedDevice { Fingerprint = peer.Id, Name = peer.Name, Model = peer.Model, App = peer.App });
            }
            PhoneLinkLog.Info($"Pairing {outcome} for {peer.Name}");
            PairingFinished?.Invoke(req);
            // Let the phone consume the final frame before this process drops the socket.
            if (outcome != PairingOutcome.Paired) await Task.Delay(200).ConfigureAwait(false);
            return (outcome == PairingOutcome.Paired, outcome == PairingOutcome.Paired ? pendingRead : null);
        }

        try
        {
            while (true)
            {
                // Approval by the user completes the pairing once the phone has also confirmed.
                if (phoneConfirmed && req.IsApproved)
                    return PairingWindowOpen
                        ? await Finish(PairingOutcome.Paired, new { t = "pair.ok" }, readTask)
                        : await Finish(PairingOutcome.Rejected,
                            new { t = "pair.fail", reason = "rejected" });

                // Once the decision has completed it is left out of the race; otherwise that
                // finished task would win WhenAny on every pass and the loop would spin.
                var completed = (req.IsApproved || req.DecisionTask.IsCompleted)
                    ? await Task.WhenAny(readTask, stop).ConfigureAwait(false)
                    : await Task.WhenAny(readTask, stop, req.DecisionTask).ConfigureAwait(false);

                // The catch below tells session end, PC cancel and timeout apart by which token
                // fired.
                if (completed == stop)
                    throw new OperationCanceledException();
                if (completed == req.DecisionTask)
                {
                    // An approval only loops back to the check at the top; a false decision ends
                    // as CancelledOnPc.
                    if (await req.DecisionTask.ConfigureAwait(false)) continue; // approved -> loop completes
                    return await Finish(PairingOutcome.CancelledOnPc,
                        new { t = "pair.fail", reason = "rejected" });
                }

                var frame = await readTask.ConfigureAwait(false);
                readTask = null!;
                if (frame is not { } f)
                    return await Finish(PairingOutcome.Disconnected, null);

                // Frames not JSON on channel 0, unparsable JSON, non-objects and unknown types are
                // ignored, and the next read is started at the bottom.
                if (f.Type == FrameType.Json && f.Channel == 0)
                {
                    JsonElement msg;
                    try { msg = LinkConnection.ParseJson(f.Payload); } catch (JsonException) { msg = default; }
                    if (msg.ValueKind == JsonValueKind.Object)
                    {
                        switch (LinkConnection.TypeOf(msg))
                        {
                            case "pair.confirm":
                                // Not paired until the user has also approved on the PC.
                                if (!PairingWindowOpen)
                                    return await Finish(PairingOutcome.Rejected,
                                        new { t = "pair.fail", reason = "rejected" });
                                // The confirmation is remembered; pairing completes here if the
                                // user already approved, or later at the top of the loop when
                                // approval arrives.
                                phoneConfirmed = true;
                                if (!req.IsApproved)
                                    break; // wait for the user's decision
                                return await Finish(PairingOutcome.Paired, new { t = "pair.ok" });
                            case "pair.token":
                                // A missing or non-string token is read as empty. A token accepted
                                // by TryConsumeToken pairs at once, without waiting for the PC
                                // user or checking PairingWindowOpen; a refused one ends with
                                // reason "token".
                                var token = msg.TryGetProperty("token", out var tk) && tk.ValueKind == JsonValueKind.String ? tk.GetString() ?? "" : "";
                                if (TryConsumeToken(token))
                                    return await Finish(PairingOutcome.Paired, new { t = "pair.ok" });
                                return await Finish(PairingOutcome.TokenRejected,
                                    new { t = "pair.fail", reason = "token" });
                            case "pair.cancel":
                                return await Finish(PairingOutcome.CancelledByPhone,
                                    new { t = "pair.fail", reason = "mismatch" });
                        }
                    }
                }
                // Starts the next read on the session token.
                readTask = conn.ReadAsync(ct).AsTask();
            }
        }
        catch (OperationCanceledException)
        {
            // Checked in this order: session end sends nothing, PC cancel sends "rejected", and
            // anything else counts as the pairing timeout.
            if (ct.IsCancellationRequested)
                return await Finish(PairingOutcome.Disconnected, null);
            if (req.CancelToken.IsCancellationRequested)
                return await Finish(PairingOutcome.CancelledOnPc,
                    new { t = "pair.fail", reason = "rejected" });
            return await Finish(PairingOutcome.TimedOut,
                new { t = "pair.fail", reason = "timeout" });
        }
    }

    /// <summary>
    /// Serves one extra connection from a pinned phone as a channel of its control session, handing
    /// it to the module named by the channel prefix until the module returns or either token is
    /// cancelled.
    /// </summary>
    private async Task RunDataChannelAsync(LinkConnection conn, JsonElement open, CancellationToken ct)
    {
        var fp = conn.RemoteFingerprint;
        var ch = open.TryGetProperty("ch", out var chProp) && chProp.ValueKind == JsonValueKind.String
            ? chProp.GetString() ?? "" : "";
        var session = open.TryGetProperty("session", out var sp) && sp.ValueKind == JsonValueKind.String ? sp.GetString() : null;

        // Only pinned fingerprints may open channels; there is no pairing on this path.
        if (!_options.Pins.IsPinned(fp))
        {
            PhoneLinkLog.Warn("open " + ch + " from unpinned peer refused");
            return;
        }

        // Data channels may race the control connection; wait briefly for it.
        PeerContext? peer = null;
        // Polls up to 30 times at 100 ms, about 3 seconds in all, for the control session to
        // register.
        for (int i = 0; i < 30 && !_peers.TryGetValue(fp, out peer); i++)
            await Task.Delay(100, ct).ConfigureAwait(false);
        if (peer is null)
        {
            PhoneLinkLog.Warn("open " + ch + " without a control connection");
            return;
        }

        int dot = ch.IndexOf('.');
        var cap = dot > 0 ? ch[..dot] : ch;
        var module = _options.Modules.FirstOrDefault(m => m.CapabilityId == cap);
        if (module is null)
        {
            PhoneLinkLog.Warn("No module for channel " + ch);
            return;
        }

        // The webcam stream uses a fixed channel id; other channels take the id the phone declares.
        const string webcamChannel = "webcam.video";
        // E.g. "webcam.video" always gets id 1, another channel declaring id 5 gets 5, and one
        // without a numeric id gets 2. The byte cast keeps only the low eight bits, so 257 becomes
        // 1.
        byte id = ch == webcamChannel
            ? (byte)1
            : open.TryGetProperty("id", out var idp) && idp.ValueKind == JsonValueKind.Number
                ? (byte)idp.GetInt32()
                : (byte)2;
        var channel = new LinkChannel(peer, conn, ch, session, id);
        // The channel stays registered on the peer until the finally block removes it.
        peer.AddChannel(channel);

        // The module's token is cancelled on host shutdown or at the end of the control session.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, peer.Token);
        try
        {
            PhoneLinkLog.Info($"Channel {ch} opened by {peer}");
            await module.OnChannelAsync(peer, channel, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { PhoneLinkLog.Error(ch + " channel", e); }
        finally
        {
            // Unregistered before closing, whether the module returned, was cancelled or threw.
            peer.RemoveChannel(channel);
            channel.Close();
            PhoneLinkLog.Info($"Channel {ch} closed for {peer}");
        }
    }

    /// <summary>
    /// Cancels the accept loop, stops the listener and mDNS, then disconnects every peer; the short
    /// delay gives teardown a moment before the token source is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _mdns?.Dispose();
        foreach (var p in _peers.Values) p.Disconnect();
        await Task.Delay(50).ConfigureAwait(false);
        _cts.Dispose();
    }
}
