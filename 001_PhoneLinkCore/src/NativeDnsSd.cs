using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace PhoneLink.Core;

/// <summary>
/// Windows' own DNS-SD (dnsapi.dll, Windows 10 and later): the system's responder answers for the
/// PC, so nothing of ours competes for port 5353. Start returns false where it is missing.
/// </summary>
public sealed class NativeDnsSd : IDisposable
{
	private const uint DnsRequestPending = 9506;

	/// <summary>DNS_SERVICE_REGISTER_REQUEST.</summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct RegisterRequest
	{
		public uint Version;
		public uint InterfaceIndex;
		public IntPtr ServiceInstance;
		public IntPtr CompletionCallback;
		public IntPtr QueryContext;
		public IntPtr Credentials;
		public int UnicastEnabled;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	private delegate void RegisterComplete(uint status, IntPtr context, IntPtr instance);

	[DllImport("dnsapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern IntPtr DnsServiceConstructInstance(string serviceName, string hostName, uint[]? ip4, IntPtr ip6,
		ushort port, ushort priority, ushort weight, uint propertiesCount,
		[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
		[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] values);
	[DllImport("dnsapi.dll", ExactSpelling = true)]
	private static extern uint DnsServiceRegister(IntPtr request, IntPtr cancel);
	[DllImport("dnsapi.dll", ExactSpelling = true)]
	private static extern uint DnsServiceDeRegister(IntPtr request, IntPtr cancel);
	[DllImport("dnsapi.dll", ExactSpelling = true)]
	private static extern void DnsServiceFreeInstance(IntPtr instance);

	/// <summary>
	/// Called after registering and again after deregistering, maybe once this object is gone, so
	/// the delegate is static and lives as long as the process.
	/// </summary>
	private static readonly RegisterComplete Completed = OnCompleted;

	private readonly object _gate = new();
	/// <summary>The native request and its instance, both kept until deregistered.</summary>
	private IntPtr _request, _instance;

	public bool IsRunning { get { lock (_gate) return _request != IntPtr.Zero; } }

	/// <summary>
	/// Registers "name.serviceType.local" on host "machine.local"; a second Start replaces the
	/// first. False when the API is missing or refuses.
	/// </summary>
	public bool Start(string name, string serviceType, int port, Dictionary<string, string> txt, IPAddress? address)
	{
		lock (_gate)
		{
			StopLocked();
			if (!OperatingSystem.IsWindowsVersionAtLeast(10)) return false;
			try
			{
				var host = MakeDnsLabel(Environment.MachineName);
				// IP4_ADDRESS is in network order, which is just the address bytes read in place.
				uint[]? ip4 = address?.AddressFamily == AddressFamily.InterNetwork ? [BitConverter.ToUInt32(address.GetAddressBytes())] : null;
				var instance = DnsServiceConstructInstance($"{name}.{serviceType}.local", (host.Length > 0 ? host : name) + ".local",
					ip4, IntPtr.Zero, (ushort)port, 0, 0, (uint)txt.Count, txt.Keys.ToArray(), txt.Values.ToArray());
				if (instance == IntPtr.Zero) return false;
				var request = Marshal.AllocHGlobal(Marshal.SizeOf<RegisterRequest>());
				Marshal.StructureToPtr(new RegisterRequest
				{
					Version = 1, // DNS_QUERY_REQUEST_VERSION1
					ServiceInstance = instance,
					CompletionCallback = Marshal.GetFunctionPointerForDelegate(Completed),
				}, request, false);
				if (DnsServiceRegister(request, IntPtr.Zero) != DnsRequestPending)
				{
					Marshal.FreeHGlobal(request);
					DnsServiceFreeInstance(instance);
					return false;
				}
				(_request, _instance) = (request, instance);
				return true;
			}
			catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { return false; }
		}
	}

	public void Dispose() { lock (_gate) StopLocked(); }

	private void StopLocked()
	{
		if (_request == IntPtr.Zero) return;
		// The system keeps its own copy of the instance, so ours can go once deregistering is under way.
		try { DnsServiceDeRegister(_request, IntPtr.Zero); } catch { }
		try { DnsServiceFreeInstance(_instance); } catch { }
		Marshal.FreeHGlobal(_request);
		(_request, _instance) = (IntPtr.Zero, IntPtr.Zero);
	}

	private static void OnCompleted(uint status, IntPtr context, IntPtr instance)
	{
		if (status != 0) PhoneLinkLog.Warn($"DNS-SD registration status {status}");
		if (instance != IntPtr.Zero) DnsServiceFreeInstance(instance);
	}

	/// <summary>
	/// A DNS label from a machine name: ASCII letters and digits kept, separators and spaces turned
	/// into one hyphen, anything else dropped, no hyphen at either end.
	/// </summary>
	public static string MakeDnsLabel(string name)
	{
		var sb = new StringBuilder(name.Length);
		foreach (var c in name)
		{
			if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
			else if ((c is '-' or '_' or '.' || char.IsWhiteSpace(c)) && sb.Length > 0 && sb[^1] != '-') sb.Append('-');
		}
		return sb.ToString().TrimEnd('-');
	}
}
