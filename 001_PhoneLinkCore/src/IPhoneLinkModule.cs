using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>
/// A capability the PC offers to phones, such as "remote". Modules are called for phones that
/// declared the capability, and get the data channels whose name starts with it.
/// </summary>
public interface IPhoneLinkModule
{
	string CapabilityId { get; }
	int ProtocolVersion { get; }
	Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct);
	void OnPeerDisconnected(PeerContext peer);
	Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct);
}

/// <summary>A module that also takes the control messages whose type starts with its id.</summary>
public interface IPhoneLinkMessageHandler
{
	Task OnMessageAsync(PeerContext peer, string type, JsonElement msg, CancellationToken ct);
}
