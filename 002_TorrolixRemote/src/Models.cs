/*
 * Declares sealed records that carry remote-control data as immutable values compared field by
 * field, plus one exception for unsupported operations.
 */
namespace Torrolix.Remote;

// ---------- Models ----------

public sealed record NowPlayingInfo(string Title, string Artist, string App, bool Playing);

public sealed record AppEntry(string Id, string Name);

public sealed record RecentEntry(string Id, string Name, DateTimeOffset When);

public sealed record WindowEntry(string Id, string Title, string App);

public sealed record AudioAppEntry(string Id, string Name, int Level, bool Mute);

public sealed record AudioOutputEntry(string Id, string Name, bool Default);

public sealed record FolderEntry(string Name, bool Dir, long Size);

/// <summary>
/// Battery is the only nullable member, so a status can be built with no battery reading at all.
/// </summary>
public sealed record PcStatus(int? Battery, bool Charging, int Cpu, int Memory);

public sealed record SlidesInfo(int Slide, int Total, string Notes, string NextJpegBase64);

public sealed record Screenshot(string JpegBase64, int Width, int Height);

public sealed record NetInfo(string Mac, bool WolLikely);

public sealed class UnsupportedException : Exception
{
    /// <summary>
    /// Only the message reaches the base Exception; no inner exception can be supplied.
    /// </summary>
    public UnsupportedException(string message) : base(message) { }
}
