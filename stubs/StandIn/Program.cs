// The example that does the desktop app's part here: `host` wires the real link and remote the way
// 003_TorrolixApp's Host does, minus WPF, with StandInPc as the PC and console lines for its
// buttons; `phone` runs StandInPhone. Loopback only.
using PhoneLink.Core;
using Torrolix.Remote;

namespace StandIn;

static class Program
{
    const string Usage = """
        usage: StandIn host --data DIR [--port N]
               StandIn phone --data DIR [--uri URI] [--host H] [--port N] [--name NAME]
        """;
    const string Lines = "Lines: approve CODE | pause | resume | ring | remove | quit";

    static async Task<int> Main(string[] args)
    {
        var opt = new Dictionary<string, string>();
        for (int i = 1; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
        if (args.Length == 0 || args[0] is not ("host" or "phone") || !opt.TryGetValue("data", out var data))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        data = Path.GetFullPath(data);
        PhoneLinkLog.Init("StandIn", data);
        int? port = opt.TryGetValue("port", out var p) ? int.Parse(p) : null;
        return args[0] == "host"
            ? await HostAsync(data, port)
            : await StandInPhone.RunAsync(data, opt.GetValueOrDefault("uri"), opt.GetValueOrDefault("host") ?? "127.0.0.1",
                port, opt.GetValueOrDefault("name") ?? "Test phone", Console.In, Console.Out);
    }

    static async Task<int> HostAsync(string dir, int? port)
    {
        string settingsPath = Path.Combine(dir, "settings.json");
        var settings = RemoteSettings.Load(settingsPath);
        void SaveSettings() { try { settings.Save(settingsPath); } catch (IOException e) { PhoneLinkLog.Error("settings save", e); } }
        var identity = DeviceIdentity.LoadOrCreate(dir, Environment.MachineName);
        var pc = new StandInPc();
        var module = new RemoteModule(pc, pc, pc, () => settings, SaveSettings, new ActivityStore(Path.Combine(dir, "activity")));
        var link = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = identity,
            Pins = new PinStore(Path.Combine(dir, "pins.json")),
            Modules = [module],
            PcName = Environment.MachineName,
            BasePort = port ?? 47600,
            AdvertiseMdns = false,
            LoopbackOnly = true,
        });

        PairingRequest? request = null;
        string shown = "";
        // Each invite once, with its end: it rotates when used or expired, as the app's QR code does.
        void ShowInvite(PairingInvite i)
        {
            if (Interlocked.Exchange(ref shown, i.Token) != i.Token)
                Console.WriteLine($"Invite (until {i.Expires.ToLocalTime():HH:mm:ss}): {i.Uri}");
        }
        link.PairingRequested += r =>
        {
            request = r;
            Console.WriteLine($"Pairing request from {r.DeviceName} ({r.Model}), code {r.DisplayCode}: approve CODE if the phone shows the same");
        };
        link.PairingFinished += r => Console.WriteLine($"Pairing {r.Outcome}: {r.DeviceName}");
        link.InviteChanged += ShowInvite;
        link.PeerConnected += peer => Console.WriteLine($"Phone connected: {peer}");
        link.PeerDisconnected += peer => Console.WriteLine($"Phone disconnected: {peer}");

        await link.StartAsync();
        link.PairingWindowOpen = true;
        Console.WriteLine($"Listening on 127.0.0.1:{link.Port}");
        Console.WriteLine(Lines);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var i = link.CurrentInvite!;
                ShowInvite(i);
                await Task.Delay(i.Expires - DateTimeOffset.UtcNow + TimeSpan.FromSeconds(1));
            }
        });

        while (Console.ReadLine()?.Trim() is { } line && line != "quit")
        {
            var a = line.Split(' ', 2);
            // ring and remove act on the phone that connected last.
            var phone = module.Connected.MaxBy(c => c.ConnectedAt);
            switch (a[0])
            {
                case "approve":
                    var r = request;
                    bool ok = r is not null && r.Approve(r.Fingerprint, a.Length > 1 ? a[1].Replace(" ", "") : "");
                    Console.WriteLine(ok ? $"Approved {r!.DeviceName}" : "No pairing request with that code");
                    break;
                case "pause" or "resume":
                    module.SetPaused(a[0] == "pause");
                    Console.WriteLine(module.Paused ? "Paused" : "Resumed");
                    break;
                case "ring" when phone is not null:
                    Console.WriteLine(await module.RingAsync(phone.Fingerprint) ? $"Ringing {phone.Name}" : "Ring failed");
                    break;
                case "remove" when phone is not null:
                    link.Unpair(phone.Fingerprint);
                    module.Remove(phone.Fingerprint);
                    Console.WriteLine($"Removed {phone.Name}");
                    break;
                case "ring" or "remove":
                    Console.WriteLine("No phone connected");
                    break;
                default:
                    Console.WriteLine(Lines);
                    break;
            }
        }

        module.Dispose();
        await link.DisposeAsync();
        identity.Dispose();
        return 0;
    }
}
