using System.Net;
using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>
/// One connected phone as the modules see it: who it is, as its hello says, and a token that ends
/// when it disconnects.
/// </summary>
public sealed class PeerContext
{
	private readonly LinkConnection _conn;
	private readonly CancellationTokenSource _cts;
	private readonly List<LinkChannel> _channels = new();

	public PeerContext(LinkConnection conn, JsonElement hello, CancellationToken token)
	{
		_conn = conn;
		_cts = CancellationTokenSource.CreateLinkedTokenSource(token);
		Token = _cts.Token;
		Hello = hello;
		Id = conn.RemoteFingerprint;
		var device = hello.TryGetProperty("device", out var d) && d.ValueKind == JsonValueKind.Object ? d : default;
		Name = Str(device, "name");
		Model = Str(device, "model");
		App = Str(hello, "app");
		AppVersion = Str(hello, "liVersion");
		Transport = string.Equals(Str(hello, "transport"), "usb", StringComparison.OrdinalIgnoreCase) ? LinkTransport.Usb : LinkTransport.Wifi;
		RemoteEndPoint = conn.RemoteEndPoint;
	}

	/// <summary>The phone's certificate fingerprint.</summary>
	public string Id { get; }
	public string Name { get; }
	public string Model { get; }
	public string App { get; }
	public string AppVersion { get; }
	public LinkTransport Transport { get; }
	public IPEndPoint? RemoteEndPoint { get; }
	public DateTimeOffset ConnectedAt { get; } = DateTimeOffset.UtcNow;
	public JsonElement Hello { get; }
	/// <summary>Ends on <see cref="Disconnect"/> or when the link ends.</summary>
	public CancellationToken Token { get; }

	/// <summary>Every message of the control connection, before it is routed to its module.</summary>
	public event Action<string, JsonElement>? MessageReceived;

	/// <summary>Whether the phone declared this capability in its hello's "modules".</summary>
	public bool HasCap(string id) =>
		Hello.TryGetProperty("modules", out var m) && m.ValueKind == JsonValueKind.Object && m.TryGetProperty(id, out _);

	public void RaiseMessage(string type, JsonElement msg) => MessageReceived?.Invoke(type, msg);

	public void Disconnect()
	{
		try { _cts.Cancel(); } catch (ObjectDisposedException) { }
		LinkChannel[] open;
		lock (_channels) open = _channels.ToArray();
		foreach (var c in open) c.Close();
	}

	public void AddChannel(LinkChannel channel) { lock (_channels) _channels.Add(channel); }
	public void RemoveChannel(LinkChannel channel) { lock (_channels) _channels.Remove(channel); }

	/// <summary>Throws IOException once the phone is gone.</summary>
	public Task SendJsonAsync(object message, CancellationToken ct = default) => _conn.SendJsonAsync(message, ct: ct);

	public override string ToString() => $"{Name} ({Model}, {Id[..Math.Min(8, Id.Length)]})";

	private static string Str(JsonElement e, string name) =>
		e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}

/// <summary>A data channel a pinned phone opened: its own connection, owned by one module.</summary>
public sealed class LinkChannel
{
	private readonly LinkConnection _conn;

	public LinkChannel(PeerContext peer, LinkConnection conn, string name, string? session, byte id)
	{
		Peer = peer;
		_conn = conn;
		Name = name;
		Session = session;
		Id = id;
	}

	public PeerContext Peer { get; }
	public string Name { get; }
	public string? Session { get; }
	public byte Id { get; }

	public ValueTask<Frame?> ReadAsync(CancellationToken ct = default) => _conn.ReadAsync(ct);

	/// <summary>Closes the channel's connection; a pending read then ends with null.</summary>
	public void Close() => _ = _conn.DisposeAsync().AsTask();
}
