namespace Torrolix.Remote;

/// <summary>One armed sleep timer: at <see cref="EndsAt"/> the host runs
/// <see cref="Action"/> against the machine on behalf of <see cref="Phone"/>.</summary>
public sealed record SleepTimer(string Phone, PowerAction Action, DateTimeOffset EndsAt);
