using System.Text.Json;
using System.Text.Json.Serialization;
using PhoneLink.Core;

namespace Torrolix.Remote;

/// <summary>
/// A user-defined quick action shown as its own button on the phone.
/// Target depends on Kind: the exe path or file/folder path to open
/// (DeclaredApp), or the URL itself (WebLink).
/// </summary>
public sealed record PcCommand(string Id, string Name, CommandKind Kind, string Target);

public sealed class RemoteSettings
{
    /// <summary>
    /// Enums such as Theme are written as names rather than numbers, so reordering enum members
    /// keeps old files readable, while renaming a member makes them fail to load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Absent key = allowed; false = hidden from the phone.</summary>
    public Dictionary<string, bool> Allow { get; set; } =
        Feature.All.ToDictionary(f => f, _ => true);

    /// <summary>PC stays unlocked for N minutes after a remote connect; 0 = never lock.</summary>
    public int AutoLockMinutes { get; set; }

    /// <summary>"På PC-en" folders, pushed to the phone.</summary>
    public List<string> Folders { get; set; } = [];

    /// <summary>Toast when the phone connects.</summary>
    public bool ConnectNotice { get; set; } = true;

    /// <summary>
    /// Unknown keys count as allowed; only an explicit false denies.
    /// </summary>
    public bool IsAllowed(string feature) => !Allow.TryGetValue(feature, out var a) || a;

    /// <summary>Seconds for remote toasts/screenshots; 0 if Notice is switched off.</summary>
    public int NoticeSeconds => IsAllowed(Feature.Notice) ? 10 : 0;

    /// <summary>Pause the whole remote (sleep) — closes the endpoint, restart resumes.</summary>
    public bool Paused { get; set; }

    /// <summary>Launch automatically when you sign in.</summary>
    public bool StartWithWindows { get; set; }

    public ThemeChoice Theme { get; set; }

    /// <summary>Empty string = system language.</summary>
    public string Language { get; set; } = "";

    /// <summary>User-defined quick actions, shown as buttons on the phone. Empty by default —
    /// the fixed buttons always are there.</summary>
    public List<PcCommand> Commands { get; set; } = [];

    /// <summary>The one-time "still in the tray" hint was shown.</summary>
    public bool CloseHintShown { get; set; }

    public static RemoteSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // A file holding the JSON literal null yields defaults instead of a null result.
                var s = JsonSerializer.Deserialize<RemoteSettings>(File.ReadAllText(path), Json) ?? new();
                // New sections may have appeared since the file was written.
                foreach (var f in Feature.All) s.Allow.TryAdd(f, true);
                return s;
            }
        }
        catch (Exception e) { PhoneLinkLog.Error("settings load", e); }
        // A missing, unreadable or malformed file gives defaults; the failure is only logged.
        return new();
    }

    public void Save(string path)
    {
        // The ! assumes path has a directory part; a bare root path would pass null here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Stage + swap — a settings load after a crash must not see a half-written file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        // overwrite: true replaces the old file in one step and leaves no stale .tmp behind.
        File.Move(tmp, path, overwrite: true);
    }
}
