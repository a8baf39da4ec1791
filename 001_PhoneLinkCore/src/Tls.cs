using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace PhoneLink.Core;

/// <summary>
/// Mutual TLS for the link. Both ends present their own self-signed certificate and accept the
/// other's: trust comes from the pin store and the pairing code, not from a CA.
/// </summary>
public static class Tls
{
	public static async Task<LinkConnection> ConnectAsync(string host, int port, DeviceIdentity identity, CancellationToken ct = default)
	{
		var tcp = new TcpClient();
		try
		{
			await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
			var ssl = new SslStream(tcp.GetStream(), false);
			await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
			{
				TargetHost = "phonelink",
				ClientCertificates = new X509CertificateCollection { identity.Certificate },
				// The PC asks for no particular issuer, so our own certificate is always offered.
				LocalCertificateSelectionCallback = (_, _, _, _, _) => identity.Certificate,
				RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null,
			}, ct).ConfigureAwait(false);
			return Wrap(ssl, tcp);
		}
		catch
		{
			tcp.Dispose();
			throw;
		}
	}

	public static async Task<LinkConnection> AcceptAsync(TcpClient tcp, DeviceIdentity identity, CancellationToken ct = default)
	{
		try
		{
			var ssl = new SslStream(tcp.GetStream(), false);
			await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
			{
				ServerCertificate = identity.Certificate,
				ClientCertificateRequired = true,
				RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null,
			}, ct).ConfigureAwait(false);
			return Wrap(ssl, tcp);
		}
		catch
		{
			tcp.Dispose();
			throw;
		}
	}

	private static LinkConnection Wrap(SslStream ssl, TcpClient tcp) =>
		new(ssl, ssl.RemoteCertificate!.GetRawCertData(), tcp.Client.RemoteEndPoint as IPEndPoint, tcp);
}
