using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PhoneLink.Core;

namespace Tests.Core;

/// <summary>The link end to end: PhoneLinkHost and PhoneLinkClient over real TLS on loopback.</summary>
public sealed class LinkTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own temp folder, pin file
    /// and PC identity.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("link").FullName;
    /// <summary>
    /// One 20-second budget shared by every wait in a test, so a hang fails the test instead of
    /// stalling the run.
    /// </summary>
    readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(20));
    readonly ProbeModule _module = new();
    /// <summary>The first pairing's end; raised after the pin is stored.</summary>
    readonly TaskCompletionSource<PairingRequest> _finished = new();
    PhoneLinkHost _host = null!;

    public async Task InitializeAsync()
    {
        // BasePort 0 lets the system choose the port, so tests always read it back from
        // _host.Port.
        _host = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = DeviceIdentity.LoadOrCreate(Path.Combine(_dir, "pc"), "PC"),
            Pins = new PinStore(Path.Combine(_dir, "pins.json")),
            Modules = [_module],
            PcName = "Test PC",
            BasePort = 0, PortCount = 1, LoopbackOnly = true, AdvertiseMdns = false,
        });
        // TrySetResult keeps only the first pairing's outcome; later pairings in the same test do
        // not throw.
        _host.PairingFinished += r => _finished.TrySetResult(r);
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        // The host is disposed before the identity it was given.
        _host.Identity.Dispose();
    }

    DeviceIdentity Phone(string name) => DeviceIdentity.LoadOrCreate(Path.Combine(_dir, name), name);

    Task<PhoneLinkClientSession> Connect(DeviceIdentity phone) =>
        PhoneLinkClient.ConnectAsync("127.0.0.1", _host.Port, phone, "Test phone", "Model X", ct: _cts.Token);

    async Task<JsonElement> PairReply(PhoneLinkClientSession s) =>
        await PhoneLinkClient.WaitForAsync(s.Connection, t => t.StartsWith("pair."), _cts.Token);

    [Fact]
    public async Task Pairing_by_code_pins_the_phone_once_both_sides_confirm()
    {
        // Code pairing needs the window open; with it closed the confirm is rejected.
        _host.PairingWindowOpen = true;
        var requested = new TaskCompletionSource<PairingRequest>();
        _host.PairingRequested += r => requested.TrySetResult(r);
        using var phone = Phone("phone");

        // This session is closed before the reconnect below, which shows the pin persists across
        // links.
        await using (var s = await Connect(phone))
        {
            Assert.False(s.Paired);
            var req = await requested.Task.WaitAsync(_cts.Token);
            // Both sides derive the same code from the two certificates and nonces.
            Assert.Equal(s.ComputeSas(phone), req.Code);
            Assert.Equal(phone.Fingerprint, req.Fingerprint);
            // A code that does not match must not approve the request.
            Assert.False(req.Approve(req.Fingerprint, "wrong"));
            Assert.True(req.Approve(phone.Fingerprint, req.Code));
            // The PC-side approval alone is not enough; the phone sends its own confirm before
            // pair.ok.
            await s.Connection.SendJsonAsync(new { type = "pair.confirm" }, ct: _cts.Token);
            Assert.Equal("pair.ok", LinkConnection.TypeOf(await PairReply(s)));
            Assert.Equal(_host.Identity.Fingerprint, s.PcFingerprint);
        }
        // PairingFinished is raised after the pin is stored, so the IsPinned check below cannot
        // race it.
        Assert.Equal(PairingOutcome.Paired, (await _finished.Task.WaitAsync(_cts.Token)).Outcome);
        Assert.True(_host.Pins.IsPinned(phone.Fingerprint));

        await using var again = await Connect(phone);
        // Once pinned, the PC's hello reports paired and no new pairing is needed.
        Assert.True(again.Paired);
    }

    [Fact]
    public async Task Invite_token_pairs_once_and_then_is_refused()
    {
        // The pairing window is never opened in this test, so token pairing does not depend on it.
        var invite = _host.CurrentInvite!;
        Assert.Equal(_host.Port, invite.Port);
        Assert.Contains("fp=" + _host.Identity.Fingerprint, invite.Uri);
        using var first = Phone("first");
        using var second = Phone("second");

        await using (var s = await Connect(first))
        {
            await s.Connection.SendJsonAsync(new { type = "pair.token", token = invite.Token }, ct: _cts.Token);
            Assert.Equal("pair.ok", LinkConnection.TypeOf(await PairReply(s)));
        }
        await _finished.Task.WaitAsync(_cts.Token);
        Assert.True(_host.Pins.IsPinned(first.Fingerprint));
        // A used token is replaced at once.
        Assert.NotEqual(invite.Token, _host.CurrentInvite!.Token);

        // A second phone presenting the spent token is refused with reason "token" and is not
        // pinned.
        await using var reused = await Connect(second);
        await reused.Connection.SendJsonAsync(new { type = "pair.token", token = invite.Token }, ct: _cts.Token);
        var fail = await PairReply(reused);
        Assert.Equal("pair.fail", LinkConnection.TypeOf(fail));
        Assert.Equal("token", fail.GetProperty("reason").GetString());
        Assert.False(_host.Pins.IsPinned(second.Fingerprint));
    }

    [Fact]
    public async Task Confirm_with_the_pairing_window_closed_is_rejected()
    {
        using var phone = Phone("phone");
        await using var s = await Connect(phone);

        await s.Connection.SendJsonAsync(new { type = "pair.confirm" }, ct: _cts.Token);
        var fail = await PairReply(s);
        Assert.Equal("rejected", fail.GetProperty("reason").GetString());
        // A refusal also raises PairingFinished, with outcome Rejected.
        Assert.Equal(PairingOutcome.Rejected, (await _finished.Task.WaitAsync(_cts.Token)).Outcome);
        Assert.False(_host.Pins.IsPinned(phone.Fingerprint));
    }

    [Fact]
    public async Task Data_channels_reach_the_module_only_for_pinned_phones()
    {
        using var phone = Phone("phone");
        // An unpinned phone's channel is closed; ReadAsync gives null rather than throwing.
        await using (var refused = await PhoneLinkClient.OpenChannelAsync("127.0.0.1", _host.Port, phone, "probe.data", "", _cts.Token))
            Assert.Null(await refused.ReadAsync(_cts.Token));   // closed without a module call

        // The phone is pinned directly, skipping pairing.
        _host.Pins.Pin(new PinnedDevice { Fingerprint = phone.Fingerprint, Name = "Test phone" });
        await using var control = await Connect(phone);
        Assert.True(control.Paired);
        await using var ch = await PhoneLinkClient.OpenChannelAsync("127.0.0.1", _host.Port, phone, "probe.data", "", _cts.Token);
        await ch.SendAsync(2, 40, new byte[] { 1, 2, 3 }, _cts.Token);

        var (name, frame) = await _module.Received.Task.WaitAsync(_cts.Token);
        Assert.Equal("probe.data", name);
        Assert.Equal(40, frame.Type);
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Payload.ToArray());
        // Exactly 1 shows the refused channel above never reached the module.
        Assert.Equal(1, _module.Channels);
    }

    [Fact]
    public async Task Unpair_drops_the_pin_and_closes_the_link()
    {
        using var phone = Phone("phone");
        _host.Pins.Pin(new PinnedDevice { Fingerprint = phone.Fingerprint, Name = "Test phone" });
        var connected = new TaskCompletionSource();
        // The test waits for the peer to be connected so that Unpair acts on a live link rather
        // than racing the handshake.
        _host.PeerConnected += _ => connected.TrySetResult();
        await using var s = await Connect(phone);
        await connected.Task.WaitAsync(_cts.Token);

        _host.Unpair(phone.Fingerprint);
        Assert.False(_host.Pins.IsPinned(phone.Fingerprint));
        // Unpair closes the link, so the next read fails with IOException.
        await Assert.ThrowsAsync<IOException>(() => PhoneLinkClient.WaitForAsync(s.Connection, _ => true, _cts.Token));
    }

    [Fact]
    public async Task A_taken_port_moves_the_host_to_the_next_one()
    {
        // A listener on port 0 holds a free port, so the new host finds its base port taken. For
        // example, if 50000 is held, PortCount 2 lets the host move to 50001.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        int port = ((IPEndPoint)taken.LocalEndpoint).Port;
        // This host shares _host's identity and pins; disposing it leaves them for DisposeAsync.
        await using var next = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = _host.Identity, Pins = _host.Pins,
            BasePort = port, PortCount = 2, LoopbackOnly = true, AdvertiseMdns = false,
        });
        await next.StartAsync();
        Assert.Equal(port + 1, next.Port);
        taken.Stop();
    }

    [Fact]
    public void Pins_and_identity_survive_a_reload()
    {
        var path = Path.Combine(_dir, "pins2.json");
        new PinStore(path).Pin(new PinnedDevice { Fingerprint = "ab12", Name = "Old name", Model = "M" });
        // Each new PinStore reads the file again, so these checks go through what was saved to
        // disk.
        var store = new PinStore(path);
        store.Touch("ab12", "New name");
        var pin = Assert.Single(new PinStore(path).All);
        Assert.Equal("New name", pin.Name);
        // PairedAt is set when the pin is made, so it falls within the last minute.
        Assert.True(pin.PairedAt > DateTimeOffset.UtcNow.AddMinutes(-1));

        using var a = DeviceIdentity.LoadOrCreate(Path.Combine(_dir, "id"), "Me");
        // The same folder gives back the same identity, so the fingerprint is unchanged.
        using var b = DeviceIdentity.LoadOrCreate(Path.Combine(_dir, "id"), "Me");
        Assert.Equal(a.Fingerprint, b.Fingerprint);
        Assert.Equal(64, a.Fingerprint.Length);
    }

    /// <summary>A module that records the first frame of each channel it is handed.</summary>
    sealed class ProbeModule : IPhoneLinkModule
    {
        /// <summary>
        /// Only the first frame of the first channel is recorded; TrySetResult ignores any later
        /// ones.
        /// </summary>
        public readonly TaskCompletionSource<(string, Frame)> Received = new();
        public int Channels;
        public string CapabilityId => "probe";
        public int ProtocolVersion => 1;
        public Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct) => Task.CompletedTask;
        public void OnPeerDisconnected(PeerContext peer) { }
        public async Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct)
        {
            // Interlocked because channels may be handled on several threads at once.
            Interlocked.Increment(ref Channels);
            if (await channel.ReadAsync(ct) is { } f) Received.TrySetResult((channel.Name, f));
        }
    }
}
