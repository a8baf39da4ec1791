using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PhoneLink.Core;

public static class PhoneLinkCrypto
{
	public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(16);

	/// <summary>
	/// The six-digit code both sides show: a SHA-256 of the PC certificate, the phone certificate,
	/// the PC nonce and the phone nonce, in that order, each preceded by its length.
	/// </summary>
	public static string ComputeSas(byte[] pcCert, byte[] phoneCert, byte[] pcNonce, byte[] phoneNonce)
	{
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		var length = new byte[4];
		foreach (var part in new[] { pcCert, phoneCert, pcNonce, phoneNonce })
		{
			BinaryPrimitives.WriteInt32BigEndian(length, part.Length);
			hash.AppendData(length);
			hash.AppendData(part);
		}
		var digest = hash.GetHashAndReset();
		return (BinaryPrimitives.ReadUInt32BigEndian(digest) % 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
	}

	/// <summary>"622100" shows as "622 100".</summary>
	public static string FormatSas(string code) => code.Length == 6 ? code[..3] + " " + code[3..] : code;

	public static bool FixedTimeEquals(string a, string b) =>
		CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}

/// <summary>URL-safe Base64 without padding, as nonces and tokens travel.</summary>
public static class Base64Url
{
	public static string Encode(ReadOnlySpan<byte> data) => System.Buffers.Text.Base64Url.EncodeToString(data);
	/// <summary>Throws FormatException on text that isn't Base64url.</summary>
	public static byte[] Decode(string text) => System.Buffers.Text.Base64Url.DecodeFromChars(text);
}
