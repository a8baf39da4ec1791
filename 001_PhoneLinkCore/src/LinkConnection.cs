using System.Buffers.Binary;
using System.Net;
using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>
/// Frames over one TLS stream. Each frame on the wire is
///   length (4 bytes, big-endian, payload bytes only) | channel (1 byte) | type (1 byte) | payload
/// JSON messages are UTF-8 on channel 0 with type <see cref="FrameType.Json"/>; ping frames keep a
/// quiet link checked and are dropped by <see cref="ReadAsync"/>.
/// </summary>
public sealed class LinkConnection : IAsyncDisposable
{
	/// <summary>A larger length can only be a broken or hostile peer.</summary>
	public const int MaxPayload = 16 * 1024 * 1024;

	private readonly Stream _stream;
	private readonly IDisposable? _socket;
	private readonly SemaphoreSlim _writeGate = new(1, 1);
	private readonly byte[] _header = new byte[6];
	private int _disposed;

	public LinkConnection(Stream stream, byte[] remoteCertDer, IPEndPoint? remoteEndPoint, IDisposable? socket = null)
	{
		_stream = stream;
		_socket = socket;
		RemoteCertDer = remoteCertDer;
		RemoteFingerprint = DeviceIdentity.FingerprintOf(remoteCertDer);
		RemoteEndPoint = remoteEndPoint;
	}

	public string RemoteFingerprint { get; }
	public byte[] RemoteCertDer { get; }
	public IPEndPoint? RemoteEndPoint { get; }

	/// <summary>
	/// The next frame, or null once the peer has closed or the link broke. Only one reader at a
	/// time.
	/// </summary>
	public async ValueTask<Frame?> ReadAsync(CancellationToken ct = default)
	{
		try
		{
			while (true)
			{
				if (!await FillAsync(_header, ct).ConfigureAwait(false)) return null;
				int length = BinaryPrimitives.ReadInt32BigEndian(_header);
				if (length is < 0 or > MaxPayload) throw new InvalidDataException($"Frame of {length} bytes");
				var payload = new byte[length];
				if (length > 0 && !await FillAsync(payload, ct).ConfigureAwait(false)) return null;
				if (_header[5] == FrameType.Ping) continue;
				return new Frame(_header[4], _header[5], payload);
			}
		}
		catch (IOException) { return null; }
		catch (ObjectDisposedException) { return null; }
	}

	private async ValueTask<bool> FillAsync(byte[] buffer, CancellationToken ct) =>
		await _stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false) == buffer.Length;

	/// <summary>
	/// Writes one whole frame. Senders on several threads take turns, so frames never interleave.
	/// A closed link throws IOException.
	/// </summary>
	public async Task SendAsync(byte channel, byte type, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
	{
		var frame = new byte[6 + payload.Length];
		BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
		frame[4] = channel;
		frame[5] = type;
		payload.CopyTo(frame.AsMemory(6));
		await _writeGate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
			await _stream.FlushAsync(ct).ConfigureAwait(false);
		}
		catch (ObjectDisposedException e) { throw new IOException("Link closed", e); }
		finally { _writeGate.Release(); }
	}

	public Task SendJsonAsync(object message, byte channel = 0, CancellationToken ct = default) =>
		SendAsync(channel, FrameType.Json, JsonSerializer.SerializeToUtf8Bytes(message, message.GetType()), ct);

	/// <summary>
	/// Pings every 15 s until ct ends. A ping that can't be written means the link is dead, so the
	/// connection is closed and the reader sees the end.
	/// </summary>
	public async Task RunKeepAliveAsync(CancellationToken ct)
	{
		try
		{
			while (true)
			{
				await Task.Delay(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
				await SendAsync(0, FrameType.Ping, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException) { }
		catch (Exception e)
		{
			PhoneLinkLog.Debug("keep-alive: " + e.Message);
			await DisposeAsync().ConfigureAwait(false);
		}
	}

	public async ValueTask DisposeAsync()
	{
		if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
		try { await _stream.DisposeAsync().ConfigureAwait(false); } catch (Exception) { }
		_socket?.Dispose();
	}

	/// <summary>Parses a JSON frame; the element stays valid after the document is gone.</summary>
	public static JsonElement ParseJson(ReadOnlyMemory<byte> payload)
	{
		using var doc = JsonDocument.Parse(payload);
		return doc.RootElement.Clone();
	}

	/// <summary>The message type: the PC writes "t", the phone side writes "type".</summary>
	public static string? TypeOf(JsonElement msg)
	{
		if (msg.ValueKind != JsonValueKind.Object) return null;
		if (msg.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.String) return t.GetString();
		return msg.TryGetProperty("type", out var t2) && t2.ValueKind == JsonValueKind.String ? t2.GetString() : null;
	}
}
