namespace PhoneLink.Core;

/// <summary>One frame of the link: which channel it belongs to, what it carries, and the bytes.</summary>
public readonly record struct Frame(byte Channel, byte Type, ReadOnlyMemory<byte> Payload);

/// <summary>
/// Frame types of the link itself. Modules use their own values above these on data channels (the
/// remote's input frames are 32 and up).
/// </summary>
public static class FrameType
{
	/// <summary>A UTF-8 JSON message.</summary>
	public const byte Json = 1;
	/// <summary>Keep-alive with no payload; readers never see it.</summary>
	public const byte Ping = 2;
}

/// <summary>How the phone reached the PC, as its hello says.</summary>
public enum LinkTransport { Wifi, Usb }

/// <summary>How a pairing request ended.</summary>
public enum PairingOutcome { Paired, Rejected, TokenRejected, CancelledOnPc, CancelledByPhone, Disconnected, TimedOut }
