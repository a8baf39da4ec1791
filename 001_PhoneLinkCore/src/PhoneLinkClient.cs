using System;
using System.Net.Security;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>Phone-side: connect over TLS, exchange hello, and expose the paired session.</summary>
public static class PhoneLinkClient
{
	/// <param name="transport">Transport advertised to the PC in the hello, e.g. "wifi".</param>
	/// <param name="app">Application key. Defaults to "camdock".</param>
	public static async Task<PhoneLinkClientSession> ConnectAsync(string host, int port, DeviceIdentity phone,
		string deviceName, string model, string transport = "wifi", string app = "camdock", CancellationToken ct = default)
	{
		var conn = await Tls.ConnectAsync(host, port, phone, ct).ConfigureAwait(false);
		// Any failure before the session is returned disposes the connection. On success the
		// session owns it.
		try
		{
			// A fresh nonce on each connect, together with the PC's nonce, makes the SAS differ on
			// every attempt.
			var nonce = PhoneLinkCrypto.NewNonce();
			await conn.SendJsonAsync(new
			{
				type = "hello", proto = 1, app, liVersion = "1.0.0",
				modules = new Dictionary<string, int> { ["webcam"] = 1 },
				device = new { name = deviceName, model },
				transport,
				nonce = Base64Url.Encode(nonce),
			}, ct: ct).ConfigureAwait(false);

			// Waits at most 10 seconds for the PC's hello and still honours the caller's token.
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
			timeout.CancelAfter(TimeSpan.FromSeconds(10));
			var f = await conn.ReadAsync(timeout.Token).ConfigureAwait(false) ?? throw new IOException("PC closed before hello");
			var hello = LinkConnection.ParseJson(f.Payload);
			if (LinkConnection.TypeOf(hello) != "hello") throw new IOException("Expected hello");
			// A hello without a nonce throws here, and the connection is disposed below.
			var pcNonce = Base64Url.Decode(hello.GetProperty("nonce").GetString()!);
			return new PhoneLinkClientSession(conn, hello, nonce, pcNonce);
		}
		catch
		{
			await conn.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	/// <summary>
	/// No reply is read. The caller owns the returned connection and must dispose it; if the open
	/// message fails to send, the connection is disposed here.
	/// </summary>
	public static async Task<LinkConnection> OpenChannelAsync(string host, int port, DeviceIdentity phone, string ch, string session, CancellationToken ct = default)
	{
		var conn = await Tls.ConnectAsync(host, port, phone, ct).ConfigureAwait(false);
		try { await conn.SendJsonAsync(new { type = "open", ch, session }, ct: ct).ConfigureAwait(false); }
		catch { await conn.DisposeAsync().ConfigureAwait(false); throw; }
		return conn;
	}

	/// <summary>
	/// Skips frames that are not JSON and messages whose type fails the match. Throws IOException
	/// if the link closes, and waits with no limit other than ct.
	/// </summary>
	public static async Task<JsonElement> WaitForAsync(LinkConnection conn, System.Func<string, bool> match, CancellationToken ct)
	{
		while (true)
		{
			var f = await conn.ReadAsync(ct).ConfigureAwait(false) ?? throw new IOException("Link closed");
			if (f.Type != FrameType.Json) continue;
			var j = LinkConnection.ParseJson(f.Payload);
			var t = LinkConnection.TypeOf(j);
			if (t is not null && match(t)) return j;
		}
	}
}

public sealed class PhoneLinkClientSession : System.IAsyncDisposable
{
	internal PhoneLinkClientSession(LinkConnection conn, JsonElement pcHello, byte[] phoneNonce, byte[] pcNonce)
	{
		Connection = conn;
		PcHello = pcHello;
		PhoneNonce = phoneNonce;
		PcNonce = pcNonce;
	}

	public LinkConnection Connection { get; }
	public JsonElement PcHello { get; }
	public byte[] PhoneNonce { get; }
	public byte[] PcNonce { get; }
	/// <summary>
	/// Counts as paired only when "paired" is the JSON literal true. A missing value or any other
	/// value means not paired.
	/// </summary>
	public bool Paired => PcHello.TryGetProperty("paired", out var p) && p.ValueKind == JsonValueKind.True;
	public string? PcFingerprint => Connection.RemoteFingerprint;

	/// <summary>
	/// Argument order is PC certificate, phone certificate, PC nonce, then phone nonce. Both sides
	/// must use the same order to show the same code.
	/// </summary>
	public string ComputeSas(DeviceIdentity phone) =>
		PhoneLinkCrypto.ComputeSas(Connection.RemoteCertDer, phone.CertDer, PcNonce, PhoneNonce);

	public ValueTask DisposeAsync() => Connection.DisposeAsync();
}
