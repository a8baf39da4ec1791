using System.Collections.Concurrent;
using System.Text.Json;
using PhoneLink.Core;

namespace Torrolix.Remote;

/// <summary>The Phonelink capability. One instance, shared between all phones.</summary>
public sealed class RemoteModule : IPhoneLinkModule, IPhoneLinkMessageHandler, IDisposable
{
    /// <summary>Value per connected phone.</summary>
    private sealed class Peer(PeerContext ctx, InputController input)
    {
        public PeerContext Ctx { get; } = ctx;
        public InputController Input { get; } = input;
        public DateTimeOffset LastTypedLog = DateTimeOffset.MinValue;
        public bool Pro;
    }

    public string CapabilityId => "remote";
    public int ProtocolVersion => 1;

    readonly IPc _pc;
    readonly IInputSink _sink;
    readonly IPcUi _ui;
    readonly Func<RemoteSettings> _settings;
    readonly Action _saveSettings;
    readonly TimeProvider _time;

    public ActivityStore Activity { get; }

    readonly ConcurrentDictionary<string, Peer> _peers = new(StringComparer.Ordinal);
    readonly object _powerGate = new();
    CancellationTokenSource? _powerCts;           // set while a "power" notice is on screen

    readonly object _timerGate = new();
    CancellationTokenSource? _timerCts;           // the one sleep timer
    public SleepTimer? CurrentTimer { get; private set; }

    readonly object _autoLockGate = new();
    CancellationTokenSource? _autoLockCts;        // last phone gone → the lock screen

    readonly object _laserGate = new();
    string? _laserOwner;                          // whose laser is on screen

    readonly object _foregroundGate = new();
    Timer? _foregroundPoll;
    string _lastForeground = "";

    readonly ConcurrentDictionary<string, DateTimeOffset> _coalesce = new();

    RemoteSettings S => _settings();

    public IReadOnlyList<LivePhone> Connected => [
        .._peers.Values.Select(p => new LivePhone(p.Ctx.Id, p.Ctx.Name, p.Ctx.Model,
            p.Ctx.Transport == LinkTransport.Usb ? "USB" : "Wi‑Fi", p.Ctx.AppVersion, p.Pro, p.Ctx.ConnectedAt))];

    public bool IsConnected(string fp) => _peers.ContainsKey(fp);

    /// <summary>True while a power notice is on screen.</summary>
    public bool PowerNoticeShowing { get { lock (_powerGate) return _powerCts != null; } }

    /// <summary>Fires after any state change.</summary>
    public event Action? Changed;

    public RemoteModule(IPc pc, IInputSink sink, IPcUi ui, Func<RemoteSettings> settings,
        Action saveSettings, ActivityStore activity, TimeProvider? time = null)
    {
        _pc = pc; _sink = sink; _ui = ui; _settings = settings; _saveSettings = saveSettings;
        Activity = activity; _time = time ?? TimeProvider.System;
        _pc.NowPlayingChanged += np => Broadcast(NowPlayingMessage(np));
    }

    // ---- Tray actions -----------------------------------------------------

    public bool Paused => S.Paused;

    public void SetPaused(bool paused)
    {
        if (S.Paused == paused) return;
        S.Paused = paused;
        _saveSettings();
        if (paused)
        {
            ReleaseAllInput(); CancelPower(); StopLaser();
            _pc.SetAwake(false);
        }
        BroadcastState();
        Changed?.Invoke();
    }

    public void SettingsChanged()
    {
        if (!S.IsAllowed("input")) { ReleaseAllInput(); _pc.SetAwake(false); }
        if (!S.IsAllowed("laser")) StopLaser();
        BroadcastState();
        Changed?.Invoke();
    }

    /// <summary>Panic: lift every held button on the PC.</summary>
    public void ReleaseAllInput()
    {
        foreach (var p in _peers.Values) p.Input.ReleaseAll();
    }

    // ---- Peer lifecycle ---------------------------------------------------

    public async Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct)
    {
        var p = new Peer(peer, new InputController(_sink));
        if (peer.Hello.TryGetProperty("remote", out var r) && r.ValueKind == JsonValueKind.Object &&
            r.TryGetProperty("pro", out var pr))
            p.Pro = pr.ValueKind == JsonValueKind.True;
        _peers[peer.Id] = p;
        // Must run after the peer is in _peers. A pending auto-lock task re-checks _peers.IsEmpty
        // after its delay, so a lock that fires in between still sees this phone and stands down.
        CancelAutoLock();   // phone came back

        string via = peer.Transport == LinkTransport.Usb ? "USB" : "Wi‑Fi";
        Log(peer.Id, "\uE701", "Connected", $"{via} · {peer.RemoteEndPoint?.Address.MapToIPv4()}", ActivityResult.Info, "Connected");
        if (S.ConnectNotice) _ui.Notice(NoticeKind.Connected, peer.Name, via);

        // The phone gets the full state at once, before any broadcast. Later broadcasts only reach
        // peers already in _peers, and this one was added just above.
        await peer.SendJsonAsync(StateMessage(), ct).ConfigureAwait(false);
        // The rest of what the phone shows comes on connect too: a running sleep timer, what plays,
        // and the foreground app, which the next poll then sends again.
        if (CurrentTimer != null) BroadcastTimer();
        try { await peer.SendJsonAsync(NowPlayingMessage(await _pc.NowPlayingAsync().ConfigureAwait(false)), ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException and not IOException) { PhoneLinkLog.Debug("now playing: " + e.Message); }
        _lastForeground = "";
        EnsureForegroundPoll();
        Changed?.Invoke();
    }

    public void OnPeerDisconnected(PeerContext peer)
    {
        // Only the Peer registered for this exact PeerContext may tear it down. If the same phone
        // reconnected first, its new entry sits under the same Id and must survive the old link
        // closing.
        if (!_peers.TryGetValue(peer.Id, out var p) || !ReferenceEquals(p.Ctx, peer)) return;  // already replaced
        p.Input.ReleaseAll();                         // a dropped phone must not leave a key held
        _peers.TryRemove(peer.Id, out _);
        string? lo; lock (_laserGate) lo = _laserOwner;
        if (lo == peer.Id) StopLaser();
        Log(peer.Id, "\uE701", "Disconnected", "Link closed", ActivityResult.Info, "Disconnected");
        if (_peers.IsEmpty)
        {
            _pc.SetAwake(false);
            // Checked again under the gate: a phone that connected meanwhile keeps the poll.
            lock (_foregroundGate) if (_peers.IsEmpty) { _foregroundPoll?.Dispose(); _foregroundPoll = null; }
            ScheduleAutoLock(peer.Name);
        }
        Changed?.Invoke();
    }

    public void Remove(string fp)
    {
        if (_peers.TryRemove(fp, out var p)) { p.Input.ReleaseAll(); p.Ctx.Disconnect(); }
        string? lo; lock (_laserGate) lo = _laserOwner;
        if (lo == fp) StopLaser();
        if (_peers.IsEmpty) _pc.SetAwake(false);   // same as the drop path: holding a sleep-off
                                                   // assertion for a phone you removed is wrong
        Activity.Delete(fp);
        Changed?.Invoke();
    }

    public async Task<bool> RingAsync(string fp)
    {
        if (!_peers.TryGetValue(fp, out var p)) return false;
        try { await p.Ctx.SendJsonAsync(new { t = "remote.ring" }).ConfigureAwait(false); return true; }
        catch (IOException) { return false; }
    }

    void CancelAutoLock()
    {
        CancellationTokenSource? a;
        lock (_autoLockGate) { a = _autoLockCts; _autoLockCts = null; }
        if (a == null) return;
        try { a.Cancel(); } catch (ObjectDisposedException) { }
        a.Dispose();
    }

    // Fires the lock when the last phone has been gone for the configured time. A phone
    // that is there again, in between, cancels it in OnPeerConnectedAsync.
    void ScheduleAutoLock(string phone)
    {
        int min = S.AutoLockMinutes;
        if (min <= 0) return;                 // "Never"
        CancellationToken token;
        CancellationTokenSource cts;
        // Replacing a pending lock keeps only one countdown alive. The new source is published
        // under the gate so that CancelAutoLock can always find the current one.
        lock (_autoLockGate) { _autoLockCts?.Cancel(); _autoLockCts?.Dispose(); cts = new(); _autoLockCts = cts; token = cts.Token; }
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromMinutes(min), _time, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            finally { lock (_autoLockGate) if (ReferenceEquals(_autoLockCts, cts)) _autoLockCts = null; cts.Dispose(); }
            // This re-check covers a phone that connected, or a setting changed to "Never", during
            // the delay without the token being cancelled.
            if (!_peers.IsEmpty || S.AutoLockMinutes <= 0) return;
            try { _pc.Power(PowerAction.Lock); _ui.Notice(NoticeKind.AutoLocked, phone, null); }
            catch (Exception e) { PhoneLinkLog.Error("auto-lock", e); }
        });
    }

    // ---- Input channel ----------------------------------------------------

    public async Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct)
    {
        if (channel.Name != "remote.input" || !_peers.TryGetValue(peer.Id, out var p)) return;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var f = await channel.ReadAsync(ct).ConfigureAwait(false);
                if (f is null) break;
                // Release-all is obeyed even while paused or with input turned off, so a phone can
                // always lift keys it left held.
                if (f.Value.Type == InputFrame.ReleaseAll) { p.Input.ReleaseAll(); continue; }
                // The pause check comes before the laser and input checks. While paused, every
                // frame except release-all is dropped.
                if (S.Paused) continue;
                if (f.Value.Type == InputFrame.Laser) { LaserFrame(peer.Id, f.Value.Payload.Span); continue; }
                if (!S.IsAllowed("input")) continue;
                try
                {
                    if (!p.Input.Apply(f.Value.Type, f.Value.Payload.Span)) continue;
                    // Typed text is logged at most once a minute per phone. A typing burst of many
                    // frames leaves one line, not one per keystroke.
                    if (f.Value.Type == InputFrame.Text && _time.GetUtcNow() - p.LastTypedLog > TimeSpan.FromMinutes(1))
                    {
                        p.LastTypedLog = _time.GetUtcNow();
                        Log(peer.Id, "\uE765", "Typed text", "Keyboard page", ActivityResult.Done, "Done");
                    }
                }
                catch (InputBlockedException)
                {
                    // A blocked injection lifts everything first, so nothing stays held while the
                    // phone is told; the loop then carries on reading.
                    p.Input.ReleaseAll();
                    await peer.SendJsonAsync(new { t = "remote.blocked" }, ct).ConfigureAwait(false);
                }
            }
        }
        finally { p.Input.ReleaseAll(); }
    }

    // ---- Laser (unreliable path) -----------------------------------------

    void LaserFrame(string fp, ReadOnlySpan<byte> pl)
    {
        string? lo; lock (_laserGate) lo = _laserOwner;
        // Frames from any phone other than the current laser owner are ignored. A payload needs 5
        // bytes: x and y as big-endian 16-bit values and one extra byte passed through.
        if (lo != fp || pl.Length < 5 || !S.IsAllowed("laser")) return;
        // This maps 0..65535 to 0.0..1.0. For example, bytes 0x80,0x00 give 32768/65535 ≈ 0.5.
        double x = ((pl[0] << 8) | pl[1]) / 65535.0, y = ((pl[2] << 8) | pl[3]) / 65535.0;
        _ui.LaserPoint(pl[4], x, y);
    }

    void StopLaser()
    {
        bool hadOwner; lock (_laserGate) { hadOwner = _laserOwner != null; _laserOwner = null; }
        if (hadOwner) _ui.LaserStop();
    }

    /// <summary>
    /// This only clears ownership without calling LaserStop, because the PC side has already ended
    /// the overlay itself.
    /// </summary>
    public void LaserEndedAtPc() { lock (_laserGate) _laserOwner = null; }

    // ---- Control ----------------------------------------------------------

    public async Task OnMessageAsync(PeerContext peer, string type, JsonElement msg, CancellationToken ct)
    {
        if (type != "remote.cmd" || !_peers.TryGetValue(peer.Id, out var p)) return;
        long seq = msg.TryGetProperty("seq", out var s) && s.TryGetInt64(out var l) ? l : 0;
        string cmd = Str(msg, "cmd") ?? "";
        Reply r;
        try { r = await HandleAsync(p, cmd, msg, ct).ConfigureAwait(false); }
        catch (UnsupportedException e) { r = Reply.Fail("unsupported", e.Message); }
        catch (Exception e) when (e is ArgumentException or FormatException or KeyNotFoundException or InvalidOperationException
                                  && e is not ObjectDisposedException) { r = Reply.Fail("badRequest", e.Message); }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { PhoneLinkLog.Error($"remote.cmd {cmd}", e); r = Reply.Fail("failed", e.Message); }
        try
        {
            await peer.SendJsonAsync(new { t = "remote.result", seq, result = r.Result,
                reason = r.Reason, data = r.Data }, ct).ConfigureAwait(false);
        }
        catch (IOException) { }   // phone dropped mid-command; nothing to reply to
    }

    /// <summary>Result of one command.</summary>
    public sealed record Reply(string Result, string? Reason, object? Data)
    {
        public static readonly Reply Cancelled = new("cancelled", null, null);
        public static Reply Done(object? data = null) => new("done", null, data);
        public static Reply Refused(string reason) => new("refused", reason, null);
        public static Reply Fail(string reason, string? text = null) => new("failed", reason, text == null ? null : new { text });
    }

    async Task<Reply> HandleAsync(Peer p, string cmd, JsonElement m, CancellationToken ct)
    {
        string fp = p.Ctx.Id, phone = p.Ctx.Name;
        // Only commands listed in Needs get any further. An unknown name is rejected before the
        // pause and permission checks, so it is never logged.
        if (!Needs.TryGetValue(cmd, out string? need)) return Reply.Fail("badRequest", "Unknown command");

        // Status-bar refreshes aren't activity.
        bool quiet = cmd.EndsWith(".get", StringComparison.Ordinal) || cmd.EndsWith(".list", StringComparison.Ordinal)
                     || cmd is "audio.apps" or "audio.outputs";   // ".setApp" is worth keeping
        if (S.Paused)
        {
            if (!quiet) Log(fp, GlyphFor(cmd), WhatFor(cmd, m), "while control was paused", ActivityResult.Refused, "Refused · paused", KindFor(cmd));
            return Reply.Refused("paused");
        }
        if (need.Length > 0 && !S.IsAllowed(need))
        {
            if (!quiet) Log(fp, GlyphFor(cmd), WhatFor(cmd, m), "turned off on this PC", ActivityResult.Refused, "Not allowed", KindFor(cmd));
            return Reply.Refused("notAllowed");
        }

        switch (cmd)
        {
            // ---------------- Media & sound ----------------
            case "media":
            {
                // Windows virtual-key codes of the media keys
                ushort k = (Str(m, "key") ?? "") switch
                {
                    "playpause" => (ushort)0xB3, "next" => (ushort)0xB0,
                    "prev" => (ushort)0xB1, "stop" => (ushort)0xB2,
                    _ => throw new ArgumentException("key"),
                };
                // Down then up at once makes one tap. needsPower is passed to the input controller
                // with both calls.
                p.Input.Key(k, true, needsPower: true); p.Input.Key(k, false, needsPower: true);
                return Reply.Done();
            }
            case "volume.get":
            {
                var (level, mute) = _pc.GetVolume();
                return Reply.Done(new { level, mute });
            }
            case "volume.set":
            {
                _pc.SetVolume(Int(m, "level"), Bool(m, "mute"));
                var (level, mute) = _pc.GetVolume();
                // Every step on the steppers is a round trip. One line per burst, not a wall.
                Log(fp, "\uE767", "PC volume", mute ? "Muted" : $"{level}%", ActivityResult.Done, "Done", coalesce: true);
                return Reply.Done(new { level, mute });
            }
            case "nowplaying.get":
            {
                var np = await _pc.NowPlayingAsync().ConfigureAwait(false);
                return Reply.Done(NowPlayingData(np));
            }

            // ---------------- Power ----------------
            case "power":
                return await PowerAsync(fp, phone, ParsePower(Str(m, "action")), ct).ConfigureAwait(false);
            case "power.cancel":
                CancelPower();
                return Reply.Done();

            case "apps.list":
                return Reply.Done(new { apps = _pc.Apps().Select(a => new { id = a.Id, name = a.Name }) });
            case "apps.open":
            {
                string id = Req(m, "id");
                var e = _pc.Apps().FirstOrDefault(a => a.Id == id) ?? throw new ArgumentException("Unknown app");
                _pc.OpenApp(id);
                Log(fp, "\uE71D", "Opened an app", e.Name, ActivityResult.Done, "Done", ActivityKind.FilesApps);
                return Reply.Done();
            }
            case "recent.list":
                return Reply.Done(new { recent = _pc.Recent().Select(r => new { id = r.Id, name = r.Name, time = r.When.ToUnixTimeMilliseconds() }) });
            case "recent.open":
            {
                string id = Req(m, "id");
                var r = _pc.Recent().FirstOrDefault(x => x.Id == id) ?? throw new ArgumentException("Unknown file");
                // The executable check is made on the recent item's name before it is opened.
                // Runnable files go only through the allowed commands list.
                if (WindowsPc.IsBlockedFile(r.Name)) throw new ArgumentException("Executable files can only run via allowed PC commands");
                _pc.OpenRecent(id);
                Log(fp, "\uE8A5", "Recent file", r.Name, ActivityResult.Done, "Opened", ActivityKind.FilesApps);
                return Reply.Done();
            }
            case "clip.set":
            {
                string t = Str(m, "text") ?? "";
                // Text over 100,000 characters is rejected before the clipboard is touched.
                if (t.Length > 100_000) throw new ArgumentException("Too long");
                _pc.SetClipboard(t);
                Log(fp, "\uE77F", "Sent to clipboard", $"{t.Length} characters", ActivityResult.Done, "Done");
                return Reply.Done();
            }
            case "clip.get":
            {
                string t = _pc.GetClipboard();
                Log(fp, "\uE77F", "Got PC clipboard", $"{t.Length} characters", ActivityResult.Done, "Done");
                return Reply.Done(new { text = t });
            }
            case "clip.history":
            {
                var items = await _pc.ClipboardHistoryAsync().ConfigureAwait(false);
                Log(fp, "\uE77F", "Got clipboard history", $"{items.Count} items", ActivityResult.Done, "Done");
                return Reply.Done(new { items });
            }
            case "windows.list":
                return Reply.Done(new { windows = _pc.Windows().Select(w => new { id = w.Id, title = w.Title, app = w.App }) });
            case "windows.act":
            {
                string id = Req(m, "id"), act = Req(m, "action");
                var w = _pc.Windows().FirstOrDefault(x => x.Id == id) ?? throw new ArgumentException("Window gone");
                _pc.WindowAction(id, act);
                Log(fp, "\uE8AB", "Window switcher",
                    w.App + ": " + act switch { "front" => "to the front", "minimize" => "minimised", _ => "closed" },
                    ActivityResult.Done, "Done", ActivityKind.FilesApps);
                return Reply.Done();
            }

            // ---------------- Sleep timer ----------------
            case "timer.start":
            {
                int min = Int(m, "minutes") ?? throw new ArgumentException("minutes");
                if (min is < 1 or > 600) throw new ArgumentException("minutes");
                var action = (Str(m, "action") ?? "sleep") == "shutdown" ? PowerAction.Shutdown : PowerAction.Sleep;
                StartTimer(fp, phone, action, TimeSpan.FromMinutes(min));
                Log(fp, "\uE916", "Sleep timer", $"{(action == PowerAction.Sleep ? "Sleep" : "Shut down")} in {min} min", ActivityResult.Done, "Started", ActivityKind.Power);
                // StartTimer sets CurrentTimer under its lock just before this, so it is non-null
                // here unless another call changed it in between.
                return Reply.Done(new { endsAt = CurrentTimer!.EndsAt.ToUnixTimeMilliseconds() });
            }
            case "timer.cancel":
                CancelTimer();
                return Reply.Done();

            case "link.open":
            {
                var u = new Uri(Req(m, "url"), UriKind.Absolute);  // UriFormatException (a FormatException) if not absolute
                _pc.OpenLink(u);
                string text = u.Host + (u.PathAndQuery.Length > 1 ? u.PathAndQuery : "");
                Log(fp, "\uE71B", "Sent a link", text.Length > 40 ? text[..39] + "…" : text, ActivityResult.Done, "Opened");
                return Reply.Done();
            }
            case "slides.get":
            {
                var s = _pc.Slides();
                return Reply.Done(new { slide = s.Slide, total = s.Total, notes = s.Notes, next = s.NextJpegBase64 });
            }
            case "audio.apps":
                return Reply.Done(new
                {
                    apps = _pc.AudioApps().Select(a => new { id = a.Id, name = a.Name, level = a.Level, mute = a.Mute }),
                });
            case "audio.setApp":
                _pc.SetAudioApp(Req(m, "id"), Int(m, "level"), Bool(m, "mute"));
                return Reply.Done();
            case "audio.outputs":
                return Reply.Done(new
                {
                    outputs = _pc.AudioOutputs().Select(o => new { id = o.Id, name = o.Name, @default = o.Default }),
                });
            case "audio.setOutput":
            {
                string id = Req(m, "id");
                var o = _pc.AudioOutputs().FirstOrDefault(x => x.Id == id) ?? throw new ArgumentException("Unknown output");
                _pc.SetAudioOutput(id);
                Log(fp, "\uE767", "Sound output", o.Name, ActivityResult.Done, "Done");
                return Reply.Done();
            }
            case "brightness.get":
                return Reply.Done(new { level = _pc.GetBrightness() });
            case "brightness.set":
                _pc.SetBrightness(Int(m, "level") ?? throw new ArgumentException("level"));
                return Reply.Done(new { level = _pc.GetBrightness() });

            case "commands.list":
                return Reply.Done(new
                { commands = S.Commands.Select(c => new { id = c.Id, name = c.Name, kind = c.Kind.ToString().ToLowerInvariant() }) });
            case "commands.run":
            {
                string id = Req(m, "id");
                var c = S.Commands.FirstOrDefault(x => x.Id == id);
                // The id must match an entry the PC owner configured. Commands have no feature
                // gate; this list is the only gate.
                if (c is null) { Log(fp, "\uE756", "PC command", "not on the list", ActivityResult.Refused, "Not on the list"); return Reply.Refused("notAllowed"); }
                _pc.Run(c);
                Log(fp, "\uE756", "PC command", c.Name, ActivityResult.Done, "Done");
                return Reply.Done();
            }

            case "awake":
                _pc.SetAwake(Bool(m, "on") ?? true);
                return Reply.Done();

            // ---------------- Whole folders ----------------
            case "folders.list":
                return Reply.Done(new { folders = S.Folders });
            case "folders.browse":
            {
                string path = Inside(Req(m, "path"));
                return Reply.Done(new { path, entries = _pc.Browse(path).Select(e => new { name = e.Name, dir = e.Dir, size = e.Size }) });
            }
            case "files.open":
            {
                string path = Inside(Req(m, "path"));
                if (WindowsPc.IsBlockedFile(path)) throw new ArgumentException("Executable files can only run via allowed PC commands");
                _pc.OpenFile(path);
                Log(fp, "\uE8B7", "Opened a file", Path.GetFileName(path), ActivityResult.Done, "Opened", ActivityKind.FilesApps);
                return Reply.Done();
            }

            // ---------------- Presenter ----------------
            case "laser.start":
            {
                bool pen = Str(m, "mode") == "pen";
                // The last phone to start the laser takes ownership. Frames from the previous
                // owner are ignored from then on.
                lock (_laserGate) _laserOwner = fp;
                _ui.LaserStart(phone, pen);
                Log(fp, "\uE76D", pen ? "Pen" : "Laser pointer", "Over the screen", ActivityResult.Done, "Done");
                return Reply.Done();
            }
            case "laser.stop":
            {
                bool mine; lock (_laserGate) mine = _laserOwner == fp;
                // Only the owner can stop the laser, so one phone cannot end another phone's
                // pointer.
                if (mine) StopLaser();
                return Reply.Done();
            }

            // ---------------- Mic ----------------
            case "mic.get":
                return Reply.Done(new { mute = _pc.GetMicMute() });
            case "mic.set":
            {
                bool mute = Bool(m, "mute") ?? true;
                _pc.SetMicMute(mute);
                Log(fp, "\uE720", "Microphone", mute ? "Muted" : "On", ActivityResult.Done, "Done");
                return Reply.Done(new { mute = _pc.GetMicMute() });
            }

            // ---------------- Status ----------------
            case "status.get":
            {
                var s = _pc.Status();
                return Reply.Done(new { battery = s.Battery, charging = s.Charging, cpu = s.Cpu, memory = s.Memory });
            }

            // ---------------- Screenshot ----------------
            case "screenshot":
            {
                var s = _pc.Screenshot();
                _ui.Notice(NoticeKind.Screenshot, phone, null);
                Log(fp, "\uE722", "Screenshot", "1 picture to the phone", ActivityResult.Done, "Sent");
                return Reply.Done(new { jpeg = s.JpegBase64, w = s.Width, h = s.Height });
            }
            default: return Reply.Fail("badRequest", "Unknown command");
        }
    }

    // Whole-folder sandbox: within an allowed folder, but never a symlink out of it.
    string Inside(string path)
    {
        // Both the lexical path and the path with links resolved must lie under the same root. The
        // resolved path is returned, so any later access uses where the path really points.
        string full = Path.GetFullPath(path);
        string real = WindowsPc.ResolveRealPath(full);
        foreach (string root in S.Folders)
        {
            // The root is checked both lexically and resolved. This lets a root that is itself a
            // link still admit its own contents.
            string fullRoot = Path.GetFullPath(root);   // syntactic — keeps the reparse point if root IS one
            if (IsUnderRoot(full, fullRoot) && IsUnderRoot(real, WindowsPc.ResolveRealPath(fullRoot))) return real;
        }
        throw new ArgumentException("Not in an allowed folder");
    }

    // Segment-wise, not StartsWith: X:\Docs must not admit X:\DocsX or ..\.. escapes.
    static bool IsUnderRoot(string path, string root)
    {
        string r = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // An empty root (for example a bare separator trimmed to nothing) admits nothing.
        if (r.Length == 0) return false;
        return path.Equals(r, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    // ---------------- Power ---------------------------------------------------

    static PowerAction ParsePower(string? a) => a switch
    {
        "lock" => PowerAction.Lock, "sleep" => PowerAction.Sleep, "screenoff" => PowerAction.ScreenOff,
        "signout" => PowerAction.SignOut, "restart" => PowerAction.Restart, "shutdown" => PowerAction.Shutdown,
        _ => throw new ArgumentException("action"),
    };

    public static string PowerName(PowerAction a) => a switch
    {
        PowerAction.Lock => "Lock", PowerAction.Sleep => "Sleep", PowerAction.ScreenOff => "Screen off",
        PowerAction.SignOut => "Sign out", PowerAction.Restart => "Restart", _ => "Shut down",
    };

    async Task<Reply> PowerAsync(string fp, string phone, PowerAction a, CancellationToken ct)
    {
        // Only sign-out, restart and shutdown show the cancellable notice. Lock, sleep and
        // screen-off run at once.
        bool confirm = a is PowerAction.SignOut or PowerAction.Restart or PowerAction.Shutdown;
        int sec = S.NoticeSeconds;
        string detail = confirm && sec > 0 ? $"{sec} s notice shown" : "";

        if (confirm && sec > 0)
        {
            string act = a == PowerAction.SignOut ? "signout" : a == PowerAction.Restart ? "restart" : "shutdown";
            CancellationToken token;
            CancellationTokenSource cts;
            lock (_powerGate)
            {
                // Only one notice can be open at a time. A second request gets "busy" rather than
                // queuing.
                if (_powerCts != null) return Reply.Refused("busy");
                // The source is linked to the request token, so a dropped link also cancels the
                // notice.
                cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _powerCts = cts;
                token = cts.Token;
            }
            Changed?.Invoke();
            Broadcast(new { t = "remote.power", action = act, status = "notice" });
            bool proceed;
            try
            {
                proceed = await _ui.PowerNoticeAsync(phone, a, sec, token).ConfigureAwait(false)
                          && !token.IsCancellationRequested && !S.Paused;
            }
            catch (OperationCanceledException) { proceed = false; }
            finally
            {
                // The field is cleared only if it still holds this notice's source, in case it was
                // replaced.
                lock (_powerGate) if (ReferenceEquals(_powerCts, cts)) _powerCts = null;
                cts.Dispose();
                Changed?.Invoke();
            }
            Broadcast(new { t = "remote.power", action = act, status = proceed ? "running" : "cancelled" });
            if (!proceed)
            {
                Log(fp, "\uE7E8", PowerName(a), detail, ActivityResult.Cancelled, "Cancelled at the PC", ActivityKind.Power);
                return Reply.Cancelled;
            }
        }

        Log(fp, "\uE7E8", PowerName(a), detail, ActivityResult.Done, "Done", ActivityKind.Power);
        // Keys are released before the power action, because a held key would land in the lock or
        // sign-out screen.
        ReleaseAllInput();
        _pc.Power(a);
        return Reply.Done();
    }

    /// <summary>Cancels a pending power notice.</summary>
    public void CancelPower()
    {
        CancellationTokenSource? cts; lock (_powerGate) cts = _powerCts;
        if (cts == null) return;
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    // ---------------- Sleep timer ---------------------------------------------

    void StartTimer(string fp, string phone, PowerAction a, TimeSpan after)
    {
        CancellationToken token;
        CancellationTokenSource cts;
        CancellationTokenSource? old;
        lock (_timerGate)
        {
            old = _timerCts;
            cts = new();
            _timerCts = cts;
            token = cts.Token;
            CurrentTimer = new SleepTimer(phone, a, _time.GetUtcNow() + after);
        }
        // The old timer is cancelled outside the lock. Its task then fails the ReferenceEquals
        // check and does nothing.
        if (old != null) { try { old.Cancel(); } catch (ObjectDisposedException) { } old.Dispose(); }
        _ui.Timer(CurrentTimer);
        BroadcastTimer();
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(after, _time, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            bool fired;
            // Only the task whose source is still current may fire and clear the timer. A timer
            // that was replaced or cancelled ends here.
            lock (_timerGate) { fired = ReferenceEquals(_timerCts, cts); if (fired) { CurrentTimer = null; _timerCts = null; } }
            cts.Dispose();
            if (!fired) return;
            _ui.Timer(null);
            BroadcastTimer();
            // The countdown is cleared from the UI either way. Pause or the timer permission is
            // checked only at firing time.
            if (S.Paused || !S.IsAllowed("timer")) return;
            try
            {
                if (a == PowerAction.Shutdown)
                    await PowerAsync(fp, phone, a, CancellationToken.None).ConfigureAwait(false); // normal notice
                else
                {
                    Log(fp, "\uE916", "Sleep timer", "Sleep", ActivityResult.Done, "Done", ActivityKind.Power);
                    ReleaseAllInput();
                    _pc.Power(a);
                }
            }
            catch (Exception e) { PhoneLinkLog.Error("timer power", e); }
        });
    }

    public void CancelTimer()
    {
        CancellationTokenSource? old;
        lock (_timerGate)
        {
            old = _timerCts;
            // This returns early when nothing is running, so no UI update or broadcast is sent.
            if (old == null && CurrentTimer == null) return;
            _timerCts = null;
            CurrentTimer = null;
        }
        if (old != null) { try { old.Cancel(); } catch (ObjectDisposedException) { } old.Dispose(); }
        _ui.Timer(null);
        BroadcastTimer();
    }

    void BroadcastTimer() =>
        Broadcast(new { t = "remote.timer", action = (CurrentTimer?.Action == PowerAction.Shutdown) ? "shutdown" : "sleep",
            endsAt = CurrentTimer?.EndsAt.ToUnixTimeMilliseconds() });

    // ---------------- State push ----------------------------------------------

    object StateMessage()
    {
        var net = SafeNet();
        var cap = new List<string> { "volume", "nowplaying", "status" };
        if (BrightnessOk()) cap.Add("brightness");
        if (AudioOutputOk()) cap.Add("audioOutput");
        return new
        {
            t = "remote.state", paused = S.Paused,
            features = Feature.All.ToDictionary(f => f, f => S.IsAllowed(f)),
            noticeSeconds = S.NoticeSeconds,
            pc = new { name = Environment.MachineName, mac = net.Mac, wol = net.WolLikely },
            capabilities = cap,
        };
    }

    bool BrightnessOk()
    {
        try { return _pc.BrightnessSupported; }
        catch (Exception) { return false; }
    }

    bool AudioOutputOk()
    {
        try { return _pc.AudioOutputs().Count > 0; }
        catch (Exception) { return false; }
    }

    NetInfo SafeNet() { try { return _pc.Net(); } catch (Exception) { return new NetInfo("", false); } }

    void BroadcastState() => Broadcast(StateMessage());

    static object NowPlayingMessage(NowPlayingInfo? np) =>
        new { t = "remote.nowplaying", title = np?.Title ?? "", artist = np?.Artist ?? "", app = np?.App ?? "", playing = np?.Playing ?? false };

    static object NowPlayingData(NowPlayingInfo? np) =>
        new { title = np?.Title ?? "", artist = np?.Artist ?? "", app = np?.App ?? "", playing = np?.Playing ?? false };

    void Broadcast(object msg)
    {
        // Fire-and-forget: a lagging phone must not block the others or the sender.
        foreach (var p in _peers.Values)
            _ = p.Ctx.SendJsonAsync(msg).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    void EnsureForegroundPoll()
    {
        // Under the gate, so two phones connecting at once start one poll, not two.
        lock (_foregroundGate) _foregroundPoll ??= new Timer(_ =>
        {
            try
            {
                var fg = _pc.Foreground();
                string name = fg?.Id ?? "";
                // Only changes are broadcast. The timer callbacks are not serialised against each
                // other.
                if (name == _lastForeground) return;
                _lastForeground = name;
                Broadcast(new { t = "remote.foreground", name, exe = fg?.Label ?? "" });
            }
            catch (Exception e) { PhoneLinkLog.Debug("foreground: " + e.Message); }
        }, null, 500, 1000);
    }

    void Log(string fp, string glyph, string what, string detail, ActivityResult r, string resultText,
             ActivityKind kind = ActivityKind.Other, bool coalesce = false)
    {
        var t = _time.GetUtcNow();
        // The key joins fingerprint and label. Only calls with coalesce set read it or write it.
        if (coalesce && _coalesce.TryGetValue(fp + what, out var last) && t - last < TimeSpan.FromSeconds(30)) return;
        if (coalesce) _coalesce[fp + what] = t;
        Activity.Add(fp, new ActivityEntry(t, glyph, what, detail, r, resultText, kind));
    }

    static string GlyphFor(string cmd) => cmd.Split('.')[0] switch
    {
        "power" or "timer" => "\uE7E8", "apps" => "\uE71D",
        "recent" => "\uE8A5", "clip" => "\uE77F", "windows" => "\uE8AB",
        "link" => "\uE71B", "audio" or "volume" => "\uE767", "brightness" => "\uE706", "commands" => "\uE756", "files" or "folders" => "\uE8B7",
        "laser" => "\uE76D", "mic" => "\uE720", "screenshot" => "\uE722", _ => "\uE768",
    };

    static string WhatFor(string cmd, JsonElement m) => cmd switch
    {
        "power" => PowerName(ParsePowerSafe(Str(m, "action"))),
        "media" => "Media", "volume.set" => "PC volume",
        "apps.open" => "Opened an app", "recent.open" => "Recent file",
        "clip.set" => "Sent to clipboard", "clip.get" or "clip.history" => "Got PC clipboard",
        "windows.act" => "Window switcher",
        "timer.start" or "timer.cancel" => "Sleep timer", "link.open" => "Sent a link",
        "audio.setApp" or "audio.setOutput" => "Sound", "brightness.set" => "Brightness",
        "commands.run" => "PC command", "files.open" => "Opened a file", "laser.start" => "Laser pointer",
        "mic.set" => "Microphone", "screenshot" => "Screenshot", "awake" => "Keep PC awake", _ => "Command",
    };

    /// <summary>
    /// An unreadable action is logged as "Shut down" because the refusal log needs some name.
    /// </summary>
    static PowerAction ParsePowerSafe(string? a) { try { return ParsePower(a); } catch (ArgumentException) { return PowerAction.Shutdown; } }

    static ActivityKind KindFor(string cmd) =>
        cmd.StartsWith("power") || cmd.StartsWith("timer") ? ActivityKind.Power
        : cmd is "apps.open" or "recent.open" or "files.open" or "windows.act" ? ActivityKind.FilesApps
        : ActivityKind.Other;

    static string? Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    static string Req(JsonElement e, string n) => Str(e, n) is { Length: > 0 } s ? s : throw new ArgumentException(n);
    static int? Int(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : null;
    static bool? Bool(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    // Which setting gates each command. "" = never gated.
    static readonly Dictionary<string, string> Needs = new()
    {
        ["media"] = "input", ["volume.get"] = "input", ["volume.set"] = "input",
        ["nowplaying.get"] = "input", ["slides.get"] = "input", ["awake"] = "input",
        ["status.get"] = "input",
        ["power"] = "power", ["power.cancel"] = "power",
        ["apps.list"] = "apps", ["apps.open"] = "apps",
        ["recent.list"] = "recent", ["recent.open"] = "recent",
        ["clip.set"] = "clipSend", ["clip.get"] = "clipGet", ["clip.history"] = "clipGet",
        ["windows.list"] = "windows", ["windows.act"] = "windows",
        ["timer.start"] = "timer", ["timer.cancel"] = "timer",
        ["link.open"] = "links",
        ["audio.apps"] = "sound", ["audio.setApp"] = "sound",
        ["audio.outputs"] = "sound", ["audio.setOutput"] = "sound",
        ["brightness.get"] = "brightness", ["brightness.set"] = "brightness",
        ["folders.list"] = "folders", ["folders.browse"] = "folders", ["files.open"] = "folders",
        ["laser.start"] = "laser", ["laser.stop"] = "laser",
        ["mic.get"] = "mic", ["mic.set"] = "mic",
        ["screenshot"] = "screenshot",
        ["commands.list"] = "", ["commands.run"] = "",
    };

    public void Dispose()
    {
        ReleaseAllInput();
        _pc.SetAwake(false);
        CancelPower(); CancelTimer();
        CancelAutoLock();
        _foregroundPoll?.Dispose();
    }
}
