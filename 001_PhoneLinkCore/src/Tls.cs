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
	public static Task<LinkConnection> ConnectAsync(string host, int port, DeviceIdentity identity, CancellationToken ct = default)
	{
		var tcp = new TcpClient();
		return SecureAsync(tcp, async ssl =>
		{
			await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
			{
				TargetHost = "phonelink",
				ClientCertificates = new X509CertificateCollection { identity.Certificate },
				// The PC asks for no particular issuer, so our own certificate is always offered.
				LocalCertificateSelectionCallback = (_, _, _, _, _) => identity.Certificate,
				RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null,
			}, ct).ConfigureAwait(false);
		}, () => tcp.ConnectAsync(host, port, ct));
	}

	public static Task<LinkConnection> AcceptAsync(TcpClient tcp, DeviceIdentity identity, CancellationToken ct = default) =>
		SecureAsync(tcp, ssl => ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
		{
			ServerCertificate = identity.Certificate,
			ClientCertificateRequired = true,
			RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null,
		}, ct));

	/// <summary>Connects if asked, runs the handshake, and closes the socket when either fails.</summary>
	private static async Task<LinkConnection> SecureAsync(TcpClient tcp, Func<SslStream, Task> handshake, Func<ValueTask>? connect = null)
	{
		try
		{
			if (connect is not null) await connect().ConfigureAwait(false);
			var ssl = new SslStream(tcp.GetStream(), false);
			await handshake(ssl).ConfigureAwait(false);
			return new LinkConnection(ssl, ssl.RemoteCertificate!.GetRawCertData(), tcp.Client.RemoteEndPoint as IPEndPoint, tcp);
		}
		catch
		{
			tcp.Dispose();
			throw;
		}
	}
}
