using System.Text.Json;
using System.Text.Json.Serialization;
using PhoneLink.Core;

namespace Torrolix.Remote;

/// <summary>One line of a phone's activity on this PC.</summary>
public sealed record ActivityEntry(
    DateTimeOffset At, string Glyph, string What, string Detail,
    ActivityResult Result, string ResultText, ActivityKind Kind);

/// <summary>
/// Per-phone activity logs, one JSON file per phone under the folder, named by its fingerprint.
/// Link threads add while the window thread reads, so every access goes through one lock.
/// </summary>
public sealed class ActivityStore(string dir)
{
    /// <summary>Older entries fall off, so a busy phone's file stays small.</summary>
    const int Cap = 500;

    /// <summary>Result and Kind are written as names, like the settings file.</summary>
    static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    readonly object _gate = new();
    readonly Dictionary<string, List<ActivityEntry>> _logs = new(StringComparer.Ordinal);   // newest first

    /// <summary>Fires with the phone's fingerprint after its log changed.</summary>
    public event Action<string>? Changed;

    public void Add(string fp, ActivityEntry entry)
    {
        lock (_gate)
        {
            var log = Log(fp);
            log.Insert(0, entry);
            if (log.Count > Cap) log.RemoveRange(Cap, log.Count - Cap);
            Save(fp, log);
        }
        Changed?.Invoke(fp);
    }

    /// <summary>Newest first.</summary>
    public IReadOnlyList<ActivityEntry> Get(string fp)
    {
        lock (_gate) return [.. Log(fp)];
    }

    /// <summary>Empties the log; the phone stays.</summary>
    public void Clear(string fp)
    {
        lock (_gate)
        {
            var log = Log(fp);
            log.Clear();
            Save(fp, log);
        }
        Changed?.Invoke(fp);
    }

    /// <summary>Drops the phone's log and its file, for a removed phone.</summary>
    public void Delete(string fp)
    {
        lock (_gate)
        {
            _logs.Remove(fp);
            try { File.Delete(PathOf(fp)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { PhoneLinkLog.Error("activity delete", e); }
        }
        Changed?.Invoke(fp);
    }

    string PathOf(string fp) => Path.Combine(dir, fp + ".json");

    // Loaded from disk the first time the phone is asked about. Caller holds _gate.
    List<ActivityEntry> Log(string fp)
    {
        if (_logs.TryGetValue(fp, out var log)) return log;
        log = [];
        try
        {
            string path = PathOf(fp);
            if (File.Exists(path))
                log = JsonSerializer.Deserialize<List<ActivityEntry>>(File.ReadAllText(path), Json) ?? [];
        }
        // A missing, unreadable or malformed file gives an empty log; the failure is only logged.
        catch (Exception e) { PhoneLinkLog.Error("activity load", e); log = []; }
        _logs[fp] = log;
        return log;
    }

    // Stage + swap, like the settings file. A failed write keeps the entry in memory and the
    // command that logged it still succeeds. Caller holds _gate.
    void Save(string fp, List<ActivityEntry> log)
    {
        try
        {
            Directory.CreateDirectory(dir);
            string path = PathOf(fp), tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(log, Json));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { PhoneLinkLog.Error("activity save", e); }
    }
}
