using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using Makaretu.Dns;

namespace PhoneLink.Core;

/// <summary>
/// Identity and Pins are required at construction. Every other option has a default.
/// </summary>
public sealed class PhoneLinkHostOptions
{
	public required DeviceIdentity Identity { get; init; }
	public required PinStore Pins { get; init; }
	/// <summary>
	/// Empty rather than null when no modules are given.
	/// </summary>
	public IReadOnlyList<IPhoneLinkModule> Modules { get; init; } = Array.Empty<IPhoneLinkModule>();
	public string PcName { get; init; } = Environment.MachineName;
	public int BasePort { get; init; } = 47600;
	public int PortCount { get; init; } = 10;
	public bool AdvertiseMdns { get; init; } = true;
	public TimeSpan PairingTimeout { get; init; } = TimeSpan.FromMinutes(2);
	public TimeSpan InviteLifetime { get; init; } = TimeSpan.FromMinutes(10);
	public bool LoopbackOnly { get; init; }
}
