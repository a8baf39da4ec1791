using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System;
using System.Collections.Generic;

namespace PhoneLink.Core;

/// <summary>
/// Invite the phone uses to reach and pair with the PC.
/// </summary>
public sealed record PairingInvite(
	string Host,
	int Port,
	string Fingerprint,     // PC certificate fingerprint
	string Token,           // pairing token
	string PcName,
	DateTimeOffset Expires)
{
	/// <summary>
	/// Host and PcName are escaped, but Fingerprint and Token go in unescaped, so they must already
	/// be URI-safe.
	/// </summary>
	public string Uri =>
		$"phonelink://pair?h={System.Uri.EscapeDataString(Host)}&p={Port}&fp={Fingerprint}&t={Token}&n={System.Uri.EscapeDataString(PcName)}";

	/// <summary>
	/// Returns the highest-scoring IPv4 address, or null when none qualifies. Ties keep interface
	/// enumeration order.
	/// </summary>
	public static IPAddress? BestLocalAddress()
	{
		var candidates = new List<(IPAddress ip, int score)>();
		foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (nic.OperationalStatus != OperationalStatus.Up) continue;
			if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
			var props = nic.GetIPProperties();
			// A gateway counts only if it is IPv4 and not 0.0.0.0.
			var hasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
			var name = (nic.Description + " " + nic.Name).ToLowerInvariant();
			var virt = name.Contains("virtual") || name.Contains("vethernet") || name.Contains("hyper-v") || name.Contains("vmware") || name.Contains("wsl") || name.Contains("vpn") || name.Contains("tailscale");
			foreach (var u in props.UnicastAddresses)
			{
				if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
				var b = u.Address.GetAddressBytes();
				if (b[0] == 169 && b[1] == 254) continue; // APIPA
				var isPrivate = b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
				var score = (hasGateway ? 4 : 0) + (isPrivate ? 2 : 0) + (virt ? -8 : 0) + (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 0);
				candidates.Add((u.Address, score));
			}
		}
		return candidates.OrderByDescending(c => c.score).Select(c => c.ip).FirstOrDefault();
	}
}
