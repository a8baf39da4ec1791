using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PhoneLink.Core;

/// <summary>
/// This device's self-signed certificate and key, made once and kept in dir as identity.pfx. The
/// phone pins the PC by its fingerprint and the PC pins the phone by its own.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
	private DeviceIdentity(X509Certificate2 cert)
	{
		Certificate = cert;
		CertDer = cert.RawData;
		Fingerprint = FingerprintOf(CertDer);
	}

	public X509Certificate2 Certificate { get; }
	public byte[] CertDer { get; }
	/// <summary>Lowercase hex SHA-256 of <see cref="CertDer"/>.</summary>
	public string Fingerprint { get; }
	/// <summary>Short and stable: the start of the fingerprint, announced as the mDNS "id".</summary>
	public string ShortId => Fingerprint[..12];

	public static string FingerprintOf(byte[] certDer) => Convert.ToHexStringLower(SHA256.HashData(certDer));

	public static DeviceIdentity LoadOrCreate(string dir, string name)
	{
		Directory.CreateDirectory(dir);
		var path = Path.Combine(dir, "identity.pfx");
		if (File.Exists(path))
		{
			try { return new DeviceIdentity(X509CertificateLoader.LoadPkcs12FromFile(path, null)); }
			catch (CryptographicException e) { PhoneLinkLog.Error("identity load", e); }
		}

		using var rsa = RSA.Create(2048);
		var dn = new X500DistinguishedNameBuilder();
		dn.AddCommonName(name.Length > 0 ? name : "PhoneLink");
		var req = new CertificateRequest(dn.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		// Server and client use, since the same certificate answers as PC and as phone.
		req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
			new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));
		using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
		var pfx = made.Export(X509ContentType.Pfx);
		var tmp = path + ".tmp";
		File.WriteAllBytes(tmp, pfx);
		File.Move(tmp, path, overwrite: true);
		// Loaded back from the PFX rather than used as made: an ephemeral key can't serve as an
		// SslStream server certificate on Windows.
		return new DeviceIdentity(X509CertificateLoader.LoadPkcs12(pfx, null));
	}

	public void Dispose() => Certificate.Dispose();
}
