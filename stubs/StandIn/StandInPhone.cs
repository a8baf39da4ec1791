// Stand-in for the phone app: its side of the link (hello, pairing by code or by invite), then
// remote commands and input frames typed on the console, and everything the PC pushes printed.
// Meant for loopback only: it connects to --host (127.0.0.1 by default), never to an invite's address.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PhoneLink.Core;
using Torrolix.Remote;

namespace StandIn;

public static class StandInPhone
{
    const string Usage = "Lines: cmd NAME key=value ... (a value in \"quotes\" stays text) | move DX DY | click left|right|middle"
        + " | wheel V [H] | key VK | type TEXT | release | point X Y | quit";

    public static async Task<int> RunAsync(string data, string? uri, string host, int? port, string name, TextReader input, TextWriter output)
    {
        output = TextWriter.Synchronized(output);
        // phonelink://pair?h=..&p=..&fp=..&t=..&n=..
        var invite = uri is null ? [] : uri[(uri.IndexOf('?') + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(kv => kv.Split('=', 2)).ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv.Length > 1 ? kv[1] : ""));
        int p = port ?? (invite.TryGetValue("p", out var ps) ? int.Parse(ps, CultureInfo.InvariantCulture) : 47600);
        if (invite.TryGetValue("h", out var h)) output.WriteLine($"Invite of {invite.GetValueOrDefault("n")}: its address {h} is ignored, connecting to {host}:{p}");

        using var identity = DeviceIdentity.LoadOrCreate(data, name);
        await using var conn = await Tls.ConnectAsync(host, p, identity);
        if (invite.TryGetValue("fp", out var fp) && conn.RemoteFingerprint != fp)
        {
            output.WriteLine($"The PC's fingerprint {conn.RemoteFingerprint} is not the invite's {fp}: refused");
            return 1;
        }

        var nonce = PhoneLinkCrypto.NewNonce();
        try
        {
            await conn.SendJsonAsync(new
            {
                type = "hello", proto = 1, app = "torrolix", liVersion = "1.0.0",
                modules = new Dictionary<string, int> { ["remote"] = 1 },
                device = new { name, model = "Stand-in" },
                transport = "wifi", nonce = Base64Url.Encode(nonce),
                remote = new { pro = false },
            });
            var hello = await PhoneLinkClient.WaitForAsync(conn, t => t == "hello", CancellationToken.None);
            output.WriteLine("PC> " + hello.GetRawText());

            if (!(hello.TryGetProperty("paired", out var paired) && paired.ValueKind == JsonValueKind.True))
            {
                if (invite.TryGetValue("t", out var token)) await conn.SendJsonAsync(new { type = "pair.token", token });
                else
                {
                    var pcNonce = Base64Url.Decode(hello.GetProperty("nonce").GetString()!);
                    var code = PhoneLinkCrypto.ComputeSas(conn.RemoteCertDer, identity.CertDer, pcNonce, nonce);
                    output.WriteLine($"Code: {PhoneLinkCrypto.FormatSas(code)} (approve it on the PC if it shows the same)");
                    await conn.SendJsonAsync(new { type = "pair.confirm" });
                }
                var outcome = await PhoneLinkClient.WaitForAsync(conn, t => t is "pair.ok" or "pair.fail", CancellationToken.None);
                output.WriteLine(LinkConnection.TypeOf(outcome) == "pair.ok" ? "pair.ok" : "pair.fail: " + outcome.GetProperty("reason"));
                if (LinkConnection.TypeOf(outcome) != "pair.ok") return 1;
            }
        }
        catch (IOException) { output.WriteLine("The PC closed the link"); return 1; }

        using var stop = new CancellationTokenSource();
        _ = conn.RunKeepAliveAsync(stop.Token);
        var reader = Task.Run(async () =>
        {
            while (await conn.ReadAsync() is { } f)
            {
                if (f.Type != FrameType.Json) continue;
                var text = Encoding.UTF8.GetString(f.Payload.Span);
                output.WriteLine("PC> " + (text.Length > 600 ? $"{text[..600]}… ({text.Length} chars)" : text));
            }
            output.WriteLine("Link closed");
        });
        output.WriteLine(Usage);

        LinkConnection? channel = null;
        long seq = 0;
        try
        {
            while (true)
            {
                var read = Task.Run(input.ReadLine);
                if (await Task.WhenAny(read, reader) == reader) return 0;
                if ((await read)?.Trim() is not { } line || line == "quit") return 0;
                var verb = line.Split(' ', 2);
                string rest = verb.Length > 1 ? verb[1] : "";
                var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (verb[0])
                    {
                        case "cmd":
                            var msg = new Dictionary<string, object> { ["type"] = "remote.cmd", ["seq"] = ++seq, ["cmd"] = a[0] };
                            foreach (Match m in Regex.Matches(rest.TrimStart()[a[0].Length..], "(\\S+?)=(\"[^\"]*\"|\\S*)"))
                                msg[m.Groups[1].Value] = Value(m.Groups[2].Value);
                            await conn.SendJsonAsync(msg);
                            continue;
                        case "move": await FrameAsync(InputFrame.Move, Shorts(Int(a[0]), Int(a[1]))); break;
                        case "click":
                            byte b = a[0] switch { "left" => 1, "right" => 2, "middle" => 3, _ => throw new FormatException("left, right or middle") };
                            await FrameAsync(InputFrame.Button, [b, 1]);
                            await FrameAsync(InputFrame.Button, [b, 0]);
                            break;
                        case "wheel": await FrameAsync(InputFrame.Wheel, Shorts(Int(a[0]), a.Length > 1 ? Int(a[1]) : 0)); break;
                        case "key":
                            var vk = Shorts(Int(a[0]));
                            await FrameAsync(InputFrame.Key, [.. vk, 1, 0]);
                            await FrameAsync(InputFrame.Key, [.. vk, 0, 0]);
                            break;
                        case "type": await FrameAsync(InputFrame.Text, Encoding.UTF8.GetBytes(rest)); break;
                        case "release": await FrameAsync(InputFrame.ReleaseAll, []); break;
                        case "point": await FrameAsync(InputFrame.Laser, [.. Shorts(Unit(a[0]), Unit(a[1])), 1]); break;
                        default: output.WriteLine(Usage); continue;
                    }
                    output.WriteLine("Sent " + line);
                }
                catch (Exception e) when (e is FormatException or IndexOutOfRangeException or OverflowException)
                {
                    output.WriteLine($"Not sent ({e.Message}). {Usage}");
                }
                catch (IOException e)
                {
                    output.WriteLine("Not sent: " + e.Message);
                    if (channel is not null) await channel.DisposeAsync();
                    channel = null;
                }
            }
        }
        finally
        {
            stop.Cancel();
            if (channel is not null) await channel.DisposeAsync();
        }

        // The "remote.input" channel is a second connection, opened on first use.
        async Task FrameAsync(byte type, byte[] payload)
        {
            channel ??= await PhoneLinkClient.OpenChannelAsync(host, p, identity, "remote.input", "");
            await channel.SendAsync(2, type, payload);
        }
    }

    // Numbers and true/false as JSON values, the rest as text.
    static object Value(string s) =>
        s.Length > 1 && s[0] == '"' && s[^1] == '"' ? s[1..^1]
        : bool.TryParse(s, out var b) ? b
        : long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
        : double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d
        : s;

    // Decimal, or hex with 0x.
    static int Int(string s) => s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        ? int.Parse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture) : int.Parse(s, CultureInfo.InvariantCulture);

    // 0..1 over the screen as 0..65535.
    static int Unit(string s) => (int)Math.Round(Math.Clamp(double.Parse(s, CultureInfo.InvariantCulture), 0, 1) * 65535);

    // Big-endian 16-bit values, as InputController reads them.
    static byte[] Shorts(params int[] values)
    {
        var bytes = new byte[values.Length * 2];
        for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(i * 2), unchecked((ushort)values[i]));
        return bytes;
    }
}
