/*
 * Defines the string key for each remote capability and gathers them in one array. RemoteSettings
 * uses that array to seed its Allow map and, on load, to add any key missing from an older file.
 */
namespace Torrolix.Remote;

/// <summary>Capability keys advertised over the wire (mirrored by the Android app).</summary>
public static class Feature
{
    public const string Input = "input";
    public const string Power = "power";
    public const string Notice = "notice";
    public const string Timer = "timer";
    public const string Apps = "apps";
    public const string Windows = "windows";
    public const string Recent = "recent";
    public const string Folders = "folders";
    public const string Links = "links";
    public const string ClipSend = "clipSend";
    public const string ClipGet = "clipGet";
    public const string Screenshot = "screenshot";
    public const string Laser = "laser";
    public const string Brightness = "brightness";
    public const string Sound = "sound";
    public const string Mic = "mic";
    public const string Ring = "ring";

    /// <summary>
    /// A constant left out of this array gets no default Allow entry, though IsAllowed still treats
    /// an absent key as allowed.
    /// </summary>
    public static readonly string[] All =
    [
        Input, Power, Notice, Timer, Apps, Windows, Recent, Folders, Links,
        ClipSend, ClipGet, Screenshot, Laser, Brightness, Sound, Mic, Ring,
    ];
}
