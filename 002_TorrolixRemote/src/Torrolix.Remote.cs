using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Torrolix.Remote;

public enum ActivityResult { Done, Cancelled, Refused, Failed, Info }
public enum ActivityKind { Other, Power, FilesApps }
/// <summary>
/// Receives input already decoded from frames. Every Button or Key call with down set to true needs
/// a later call with false, or the PC is left with that button or key held.
/// </summary>
public interface IInputSink
{
    /// <summary>
    /// Deltas are relative to the current pointer position, so zero on both axes means no movement.
    /// </summary>
    void Move(int dx, int dy);
    void Button(MouseButton b, bool down);
    void Wheel(int vertical, int horizontal);
    /// <summary>
    /// The extended flag travels with the virtual-key code because some keys share a code and
    /// differ only by that flag.
    /// </summary>
    void Key(ushort vk, bool down, bool extended);
    void Text(string text);
}
public static class InputFrame
{
    /// <summary>
    /// Distinct byte tags that mark each input frame's type. ReleaseAll and Laser have no matching
    /// IInputSink method, so whatever reads the frames must handle those two itself.
    /// </summary>
    public const byte Move = 32, Button = 33, Wheel = 34, Key = 35, Text = 36, ReleaseAll = 37, Laser = 38;
}
/// <summary>
/// Byte-sized so a button fits in one frame byte. Numbering starts at 1, which leaves 0 as no named
/// button.
/// </summary>
public enum MouseButton : byte { Left = 1, Right = 2, Middle = 3 }
public enum CommandKind { Program, Script, Folder, Website }
public interface IPc
{
    /// <summary>Whether this machine can set the internal-panel backlight.</summary>
    bool BrightnessSupported { get; }
    (int Level, bool Muted) GetVolume();
    void SetVolume(int? level, bool? mute);
    void Power(PowerAction action);
    /// <summary>The session Play/Pause acts on.</summary>
    Task<NowPlayingInfo> NowPlayingAsync();
    /// <summary>
    /// Pushes changes as they happen, so callers need not poll NowPlayingAsync.
    /// </summary>
    event Action<NowPlayingInfo> NowPlayingChanged;
    IReadOnlyList<AppEntry> Apps();
    void OpenApp(string id);
    IReadOnlyList<RecentEntry> Recent();
    void OpenRecent(string id);
    void SetClipboard(string text);
    string GetClipboard();
    /// <summary>
    /// The PC's clipboard history, newest first.
    /// </summary>
    Task<IReadOnlyList<string>> ClipboardHistoryAsync();
    IReadOnlyList<WindowEntry> Windows();
    void WindowAction(string id, string action);
    (string Id, string Label)? Foreground();
    void OpenLink(Uri url);
    SlidesInfo Slides();
    IReadOnlyList<AudioAppEntry> AudioApps();
    /// <summary>Null any item to leave that aspect alone.</summary>
    void SetAudioApp(string id, int? level, bool? mute);
    IReadOnlyList<AudioOutputEntry> AudioOutputs();
    void SetAudioOutput(string id);
    /// <summary>The internal panel's brightness, 0..100.</summary>
    int GetBrightness();
    /// <summary>Sets the internal panel's brightness (0..100).</summary>
    void SetBrightness(int level);
    void Run(PcCommand command);
    void SetAwake(bool on);
    IReadOnlyList<FolderEntry> Browse(string path);
    void OpenFile(string path);
    bool GetMicMute();
    void SetMicMute(bool mute);
    PcStatus Status();
    Screenshot Screenshot();
    NetInfo Net();
}
/// <summary>PC-side UI the protocol triggers.</summary>
public interface IPcUi
{
    /// <summary>
    /// Shows the shutdown/restart warning and resolves true after <paramref name="seconds"/>, false if
    /// anything dismisses it first.
    /// </summary>
    Task<bool> PowerNoticeAsync(string phone, PowerAction action, int seconds, CancellationToken ct);
    /// <summary>Starts, re-centers, or cancels the sleep timer's clock.</summary>
    void Timer(SleepTimer timer);
    /// <summary>Starts the laser overlay.</summary>
    void LaserStart(string phone, bool pen);
    /// <summary>One point of the current laser session.</summary>
    void LaserPoint(byte op, double x, double y);
    /// <summary>Ends the laser session.</summary>
    void LaserStop();
    /// <summary>Drops a notice on the PC, by kind.</summary>
    void Notice(NoticeKind kind, string phone, string detail = null);
}
/// <summary>The PC's dark/light/system setting.</summary>
public enum ThemeChoice { Light, Dark, System }
public enum NoticeKind { Connected, Screenshot, AutoLocked }
public enum PowerAction { Lock, Sleep, ScreenOff, SignOut, Restart, Shutdown }
