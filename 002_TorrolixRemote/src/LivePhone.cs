namespace Torrolix.Remote;

/// <summary>One phone with an open channel, the host's view of it.</summary>
public sealed record LivePhone(
    string Fingerprint, string Name, string Model, string Link, string AppVersion,
    bool Pro, DateTimeOffset ConnectedAt);
