// Stand-in for the Windows PC (WindowsPc, SendInputSink) and its on-screen UI (the app's IPcUi):
// the PC's state kept in memory, each action printed, so the console shows what the phone did.
using Torrolix.Remote;

namespace StandIn;

public sealed class StandInPc(TextWriter? output = null, TimeProvider? time = null) : IPc, IInputSink, IPcUi
{
    // The stand-in screen: what Screenshot reports and encodes.
    public const int ScreenWidth = 1280, ScreenHeight = 720;

    readonly TextWriter _out = TextWriter.Synchronized(output ?? Console.Out);
    readonly TimeProvider _time = time ?? TimeProvider.System;
    readonly object _gate = new();
    int _volume = 50, _brightness = 70;
    bool _muted, _micMuted;
    int _windowCount = 2;
    string _clip = "";
    readonly List<string> _clipHistory = [];                        // newest first
    readonly List<RecentEntry> _recent = [];                        // newest first
    NowPlayingInfo _np = new("Stand-in song", "Stand-in artist", "Stand-in player", false);
    readonly List<AppEntry> _apps = [new("notepad.exe", "Notepad"), new("calc.exe", "Calculator"), new("browser.exe", "Web browser")];
    readonly List<WindowEntry> _windows = [new("w1", "notes.txt - Notepad", "Notepad"), new("w2", "Calculator", "Calculator")];
    string _front = "w1";
    readonly List<AudioAppEntry> _audioApps = [new("browser.exe", "Web browser", 80, false), new("player.exe", "Stand-in player", 60, false)];
    readonly List<AudioOutputEntry> _outputs = [new("speakers", "Speakers", true), new("headphones", "Headphones", false)];
    (long Busy, long Total) _cpu;

    void Say(string line) => _out.WriteLine(line);

    // ---- IPc ----

    public bool BrightnessSupported => true;

    public (int Level, bool Muted) GetVolume() { lock (_gate) return (_volume, _muted); }

    public void SetVolume(int? level, bool? mute)
    {
        string now;
        lock (_gate) { _volume = Math.Clamp(level ?? _volume, 0, 100); _muted = mute ?? _muted; now = $"{_volume}%{(_muted ? " muted" : "")}"; }
        Say("PC: volume " + now);
    }

    public void Power(PowerAction action) => Say($"PC: power {action}");

    public Task<NowPlayingInfo> NowPlayingAsync() { lock (_gate) return Task.FromResult(_np); }

    public event Action<NowPlayingInfo>? NowPlayingChanged;

    public IReadOnlyList<AppEntry> Apps() { lock (_gate) return [.. _apps]; }

    // An opened app gets a window, in front.
    public void OpenApp(string id)
    {
        var app = _apps.First(a => a.Id == id);
        lock (_gate) { _front = "w" + ++_windowCount; _windows.Add(new(_front, app.Name, app.Name)); }
        Say($"PC: open app {app.Name}");
    }

    public IReadOnlyList<RecentEntry> Recent() { lock (_gate) return [.. _recent]; }

    public void OpenRecent(string id) => OpenFile(id);

    public void SetClipboard(string text)
    {
        lock (_gate) { _clip = text; _clipHistory.Insert(0, text); }
        Say($"PC: clipboard \"{text}\"");
    }

    public string GetClipboard() { lock (_gate) return _clip; }

    public Task<IReadOnlyList<string>> ClipboardHistoryAsync() { lock (_gate) return Task.FromResult<IReadOnlyList<string>>([.. _clipHistory]); }

    public IReadOnlyList<WindowEntry> Windows() { lock (_gate) return [.. _windows]; }

    // "front" and "minimize" as named; anything else closes, as the activity log reads it.
    public void WindowAction(string id, string action)
    {
        WindowEntry w;
        lock (_gate)
        {
            w = _windows.First(x => x.Id == id);
            if (action == "front") _front = id;
            else if (action != "minimize") { _windows.Remove(w); if (_front == id) _front = _windows.FirstOrDefault()?.Id ?? ""; }
        }
        Say($"PC: window {action} \"{w.Title}\"");
    }

    public (string Id, string Label)? Foreground()
    {
        lock (_gate)
            return _windows.FirstOrDefault(w => w.Id == _front) is { } w
                ? (w.App, _apps.FirstOrDefault(a => a.Name == w.App)?.Id ?? "") : null;
    }

    public void OpenLink(Uri url) => Say($"PC: would open {url}");

    public SlidesInfo Slides() => throw new UnsupportedException("No slide show runs here");

    public IReadOnlyList<AudioAppEntry> AudioApps() { lock (_gate) return [.. _audioApps]; }

    public void SetAudioApp(string id, int? level, bool? mute)
    {
        AudioAppEntry a;
        lock (_gate)
        {
            int i = _audioApps.FindIndex(x => x.Id == id);
            if (i < 0) throw new ArgumentException("Unknown app");
            a = _audioApps[i] = _audioApps[i] with { Level = Math.Clamp(level ?? _audioApps[i].Level, 0, 100), Mute = mute ?? _audioApps[i].Mute };
        }
        Say($"PC: sound of {a.Name} {a.Level}%{(a.Mute ? " muted" : "")}");
    }

    public IReadOnlyList<AudioOutputEntry> AudioOutputs() { lock (_gate) return [.. _outputs]; }

    public void SetAudioOutput(string id)
    {
        lock (_gate)
            for (int i = 0; i < _outputs.Count; i++) _outputs[i] = _outputs[i] with { Default = _outputs[i].Id == id };
        Say($"PC: sound output {id}");
    }

    public int GetBrightness() { lock (_gate) return _brightness; }

    public void SetBrightness(int level)
    {
        level = Math.Clamp(level, 0, 100);
        lock (_gate) _brightness = level;
        Say($"PC: brightness {level}%");
    }

    public void Run(PcCommand command) => Say($"PC: would run {command.Kind} {command.Target} ({command.Name})");

    /// <summary>What the last SetAwake asked for.</summary>
    public bool Awake { get; private set; }

    public void SetAwake(bool on)
    {
        Awake = on;
        Say($"PC: keep awake {(on ? "on" : "off")}");
    }

    // A real folder of this machine, listed as the Windows PC lists it.
    public IReadOnlyList<FolderEntry> Browse(string path)
    {
        Say($"PC: browse {path}");
        return WindowsPc.ListFolder(path);
    }

    // Opening records the file, so it shows first in Recent.
    public void OpenFile(string path)
    {
        lock (_gate)
        {
            _recent.RemoveAll(r => r.Id == path);
            _recent.Insert(0, new RecentEntry(path, Path.GetFileName(path), _time.GetUtcNow()));
        }
        Say($"PC: would open {path}");
    }

    public bool GetMicMute() { lock (_gate) return _micMuted; }

    public void SetMicMute(bool mute)
    {
        lock (_gate) _micMuted = mute;
        Say($"PC: microphone {(mute ? "muted" : "on")}");
    }

    // No battery here; CPU and memory as Linux tells them for the whole machine (0 where there is
    // no /proc). CPU is the busy share since the previous call (the first: since boot).
    public PcStatus Status()
    {
        int cpu = 0, memory = 0;
        if (File.Exists("/proc/stat"))
        {
            long[] f = [.. File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse)];
            (long Busy, long Total) now = (f.Sum() - f[3] - f[4], f.Sum());   // idle and iowait aren't busy
            lock (_gate)
            {
                if (now.Total > _cpu.Total) cpu = (int)(100 * (now.Busy - _cpu.Busy) / (now.Total - _cpu.Total));
                _cpu = now;
            }
        }
        if (File.Exists("/proc/meminfo"))
        {
            var kb = File.ReadLines("/proc/meminfo").Select(l => l.Split(':', 2))
                .ToDictionary(kv => kv[0], kv => long.Parse(kv[1].Trim().Split(' ')[0]));
            memory = (int)(100 - 100 * kb["MemAvailable"] / kb["MemTotal"]);
        }
        return new PcStatus(null, false, cpu, memory);
    }

    public Screenshot Screenshot()
    {
        Say("PC: screenshot");
        return new Screenshot(Convert.ToBase64String(GreyJpeg(ScreenWidth, ScreenHeight)), ScreenWidth, ScreenHeight);
    }

    // The smallest baseline JPEG of a mid-grey picture: one grey component, every 8x8 block all
    // zero after the level shift, so each block is the DC code "0" then the end-of-block code "0".
    static byte[] GreyJpeg(int w, int h)
    {
        var j = new List<byte> { 0xFF, 0xD8, 0xFF, 0xDB, 0, 67, 0 };                        // SOI, DQT
        j.AddRange(Enumerable.Repeat((byte)1, 64));
        j.AddRange([0xFF, 0xC0, 0, 11, 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 1, 1, 0x11, 0]);   // SOF0
        foreach (byte table in new byte[] { 0x00, 0x10 })                                  // DHT: one code each
            j.AddRange([0xFF, 0xC4, 0, 20, table, 1, .. new byte[15], 0]);
        j.AddRange([0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 63, 0]);                                  // SOS
        long bits = 2L * ((w + 7) / 8) * ((h + 7) / 8);
        j.AddRange(new byte[bits / 8]);
        if (bits % 8 != 0) j.Add((byte)(0xFF >> (int)(bits % 8)));                          // padded with ones
        j.AddRange([0xFF, 0xD9]);                                                           // EOI
        return [.. j];
    }

    // This machine's adapter, found as the Windows PC finds it.
    public NetInfo Net() => WindowsPc.LocalNet();

    // ---- IInputSink ----

    public void Move(int dx, int dy) => Say($"PC input: move {dx},{dy}");

    public void Button(MouseButton b, bool down) => Say($"PC input: {b} {(down ? "down" : "up")}");

    public void Wheel(int vertical, int horizontal) => Say($"PC input: wheel {vertical},{horizontal}");

    // The play/pause media key plays or pauses the stand-in player.
    public void Key(ushort vk, bool down, bool extended)
    {
        Say($"PC input: key 0x{vk:X2} {(down ? "down" : "up")}{(extended ? " extended" : "")}");
        if (vk != 0xB3 || !down) return;
        NowPlayingInfo np;
        lock (_gate) np = _np = _np with { Playing = !_np.Playing };
        NowPlayingChanged?.Invoke(np);
    }

    public void Text(string text) => Say($"PC input: text \"{text}\"");

    // ---- IPcUi ----

    public async Task<bool> PowerNoticeAsync(string phone, PowerAction action, int seconds, CancellationToken ct)
    {
        Say($"PC notice: {action} in {seconds} s, asked by {phone}");
        try { await Task.Delay(TimeSpan.FromSeconds(seconds), _time, ct); }
        catch (OperationCanceledException) { Say($"PC notice: {action} cancelled"); return false; }
        return true;
    }

    public void Timer(SleepTimer? timer) =>
        Say(timer is null ? "PC timer: off" : $"PC timer: {timer.Action} at {timer.EndsAt.ToLocalTime():HH:mm:ss}, set by {timer.Phone}");

    public void LaserStart(string phone, bool pen) => Say($"PC laser: {(pen ? "pen" : "laser")} of {phone}");

    public void LaserPoint(byte op, double x, double y) => Say($"PC laser: op {op} at {x:0.###},{y:0.###}");

    public void LaserStop() => Say("PC laser: stop");

    public void Notice(NoticeKind kind, string phone, string? detail = null) =>
        Say($"PC notice: {kind} {phone}{(detail is null ? "" : " · " + detail)}");
}
