using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Time.Testing;
using PhoneLink.Core;
using StandIn;
using Torrolix.Remote;

namespace Tests.Remote;

/// <summary>
/// RemoteModule joined to a PhoneLinkHost on loopback as the app's Host joins them, with the
/// stand-in PC behind it, a fake clock, and phones that speak the link over real TLS.
/// </summary>
public sealed class RemoteRig : IAsyncDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("remote").FullName;
    /// <summary>
    /// Module timers run on this clock, which starts at the real time and moves only when a test
    /// advances it.
    /// </summary>
    public readonly FakeTimeProvider Time = new(DateTimeOffset.UtcNow);
    readonly StringWriter _out = new();
    public readonly StandInPc Pc;
    public readonly RecordingSink Sink = new();
    public readonly RemoteSettings Settings = new();
    public readonly RemoteModule Module;
    public readonly PhoneLinkHost Host;

    public RemoteRig()
    {
        Pc = new StandInPc(TextWriter.Synchronized(_out), Time);
        // Settings is passed as a getter, so a test can change Settings and the module reads the
        // new values; saves go to Dir/settings.json.
        Module = new RemoteModule(Pc, Sink, Pc, () => Settings, () => Settings.Save(Path.Combine(Dir, "settings.json")),
            new ActivityStore(Path.Combine(Dir, "activity")), Time);
        Host = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = DeviceIdentity.LoadOrCreate(Path.Combine(Dir, "pc"), "PC"),
            Pins = new PinStore(Path.Combine(Dir, "pins.json")),
            Modules = [Module],
            BasePort = 0, PortCount = 1, LoopbackOnly = true, AdvertiseMdns = false,
        });
        // A constructor cannot await, so the start is waited for synchronously.
        Host.StartAsync().Wait();
    }

    /// <summary>What the stand-in PC printed so far.</summary>
    public string Out => _out.ToString();

    /// <summary>
    /// Polls every 20 ms for up to 15 real seconds and runs step on each round.
    /// </summary>
    public static async Task Until(Func<bool> done, Action? step = null)
    {
        // The deadline uses the real clock, so advancing the fake clock never ends the wait early.
        for (var end = DateTime.UtcNow.AddSeconds(15); !done(); await Task.Delay(20))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            step?.Invoke();
        }
    }

    /// <summary>Waits while the fake clock runs on, so timers created on other threads still fire.</summary>
    public Task Advance(Func<bool> done) => Until(done, () => Time.Advance(TimeSpan.FromSeconds(20)));

    /// <summary>A pinned phone with "remote" in its hello, connected.</summary>
    public async Task<TestPhone> Phone(string name = "phone")
    {
        var id = DeviceIdentity.LoadOrCreate(Path.Combine(Dir, name), name);
        // The phone is pinned directly, without pairing; the check lets the same name reconnect.
        if (!Host.Pins.IsPinned(id.Fingerprint)) Host.Pins.Pin(new PinnedDevice { Fingerprint = id.Fingerprint, Name = name });
        // This is a raw TLS link, so the hello below is written by hand and lists the "remote"
        // module.
        var phone = new TestPhone(this, id, await Tls.ConnectAsync("127.0.0.1", Host.Port, id));
        await phone.Conn.SendJsonAsync(new
        {
            type = "hello", proto = 1, app = "torrolix", liVersion = "1.0",
            modules = new Dictionary<string, int> { ["remote"] = 1 },
            device = new { name, model = "Model X" }, transport = "wifi",
            nonce = Base64Url.Encode(PhoneLinkCrypto.NewNonce()),
        });
        // The phone is returned only after the module has sent remote.state for it.
        await phone.WaitFor(m => LinkConnection.TypeOf(m) == "remote.state");
        return phone;
    }

    public async ValueTask DisposeAsync()
    {
        Module.Dispose();
        await Host.DisposeAsync();
        Host.Identity.Dispose();
    }
}

public sealed class TestPhone(RemoteRig rig, DeviceIdentity id, LinkConnection conn) : IAsyncDisposable
{
    public readonly LinkConnection Conn = conn;
    public string Fingerprint => id.Fingerprint;
    /// <summary>
    /// Messages are never removed, so a later WaitFor can match a message that arrived before it
    /// was called.
    /// </summary>
    readonly ConcurrentQueue<JsonElement> _seen = new();
    long _seq;
    Task? _reader;

    public async Task<JsonElement> WaitFor(Func<JsonElement, bool> match)
    {
        // A single reader, started on first use, so that no two loops read the same connection.
        _reader ??= Task.Run(async () =>
        {
            while (await Conn.ReadAsync() is { } f) _seen.Enqueue(LinkConnection.ParseJson(f.Payload));
        });
        JsonElement found = default;
        // Any stops at the first match, so found holds the matching message.
        await RemoteRig.Until(() => _seen.Any(m => match(found = m)));
        return found;
    }

    /// <summary>Sends remote.cmd and returns its remote.result once it arrives.</summary>
    public Task<JsonElement> Cmd(string cmd, params (string Key, object Value)[] args)
    {
        // Each command gets its own seq, even when several are sent at once, and its result is
        // matched on it.
        long seq = Interlocked.Increment(ref _seq);
        var msg = new Dictionary<string, object> { ["type"] = "remote.cmd", ["seq"] = seq, ["cmd"] = cmd };
        foreach (var (k, v) in args) msg[k] = v;
        // The wait for the result starts only after the send has completed.
        return Conn.SendJsonAsync(msg).ContinueWith(_ => WaitFor(m =>
            LinkConnection.TypeOf(m) == "remote.result" && m.GetProperty("seq").GetInt64() == seq)).Unwrap();
    }

    /// <summary>The "remote.input" data channel.</summary>
    public Task<LinkConnection> Input() => PhoneLinkClient.OpenChannelAsync("127.0.0.1", rig.Host.Port, id, "remote.input", "");

    public async ValueTask DisposeAsync()
    {
        await Conn.DisposeAsync();
        id.Dispose();
    }
}

/// <summary>Records what reaches the input sink; text "blocked" is refused as Windows would.</summary>
public sealed class RecordingSink : IInputSink
{
    public readonly ConcurrentQueue<string> Calls = new();
    public void Move(int dx, int dy) => Calls.Enqueue($"move {dx},{dy}");
    public void Button(MouseButton b, bool down) => Calls.Enqueue($"{b} {(down ? "down" : "up")}");
    public void Wheel(int vertical, int horizontal) => Calls.Enqueue($"wheel {vertical},{horizontal}");
    public void Key(ushort vk, bool down, bool extended) => Calls.Enqueue($"key {vk} {(down ? "down" : "up")}");
    public void Text(string text)
    {
        if (text == "blocked") throw new InputBlockedException();
        Calls.Enqueue("text " + text);
    }
}
