using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace PhoneLink.Core;

/// <summary>Managed mDNS: announces the PC as _phonelink._tcp where Windows' own DNS-SD is missing.</summary>
public sealed class MdnsAdvertiser : IDisposable
{
	private readonly object _gate = new();
	private ServiceDiscovery? _sd;
	private ServiceProfile? _profile;
	private Task _announce = Task.CompletedTask;

	public bool IsRunning { get { lock (_gate) return _sd is not null; } }

	/// <summary>A second Start replaces the first, so a new name or port is announced afresh.</summary>
	public void Start(string instanceName, int port, Dictionary<string, string> txt)
	{
		lock (_gate)
		{
			StopLocked();
			var profile = new ServiceProfile(instanceName, "_phonelink._tcp", (ushort)port);
			// Only the caller's pairs are published; the library puts "txtvers=1" in on its own.
			profile.Resources.OfType<TXTRecord>().Single().Strings.Clear();
			foreach (var (k, v) in txt) profile.AddProperty(k, v);
			// This constructor starts its own MulticastService and disposes it with itself.
			var sd = new ServiceDiscovery();
			try { sd.Advertise(profile); }
			catch { sd.Dispose(); throw; }
			(_sd, _profile) = (sd, profile);
			// Announce sends twice, a second apart, blocking in between, so it runs off the caller's thread.
			_announce = Task.Run(() =>
			{
				try { sd.Announce(profile); }
				catch (Exception e) { PhoneLinkLog.Debug("mDNS announce: " + e.Message); }
			});
		}
	}

	/// <summary>Says goodbye, so phones drop the PC at once rather than when its records expire.</summary>
	public void Stop() { lock (_gate) StopLocked(); }

	public void Dispose() => Stop();

	private void StopLocked()
	{
		if (_sd is null) return;
		// A running announce is waited out, so it cannot repeat the records after the goodbye.
		try { _announce.Wait(); } catch { }
		try { _sd.Unadvertise(_profile!); } catch { }
		try { _sd.Dispose(); } catch { }
		(_sd, _profile) = (null, null);
	}
}
