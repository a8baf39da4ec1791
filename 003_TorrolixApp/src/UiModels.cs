/*
 * Plain records carry each phone, its activity log and its health checks to the interface, and
 * NoActions answers every interface request by doing nothing.
 */
using System;
using Torrolix.Remote;

namespace Torrolix.App;

/// <summary>
/// Id is the only optional member and defaults to an empty string, so phones created without one
/// all share the same empty Id.
/// </summary>
public sealed record Phone(string Name, string Model, bool Connected,
 string Link, string LastSeen, bool Pro, string Paired,
 string AppVersion, string Fingerprint, Activity[] Log,
 string Id = "")
{
 /// <summary>
 /// The "SM-T" test is case-sensitive and the "Tab" test ignores case, so "Galaxy Tab A7 Lite"
 /// matches through "Tab".
 /// </summary>
 public bool IsTablet => Model.Contains("SM-T") || Model.Contains("Tab", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Entries created without a Kind count as ActivityKind.Other.
/// </summary>
public sealed record Activity(string Time, string Glyph, string What,
 string Detail, Result Result, string ResultText,
 ActivityKind Kind = ActivityKind.Other);

/// <summary>
/// Fix and FixKey stay null unless a value is passed.
/// </summary>
public sealed record Check(bool Ok, bool Warn, string Title, string Sub,
 string? Fix = null, string? FixKey = null);

/// <summary>
/// Actions that do nothing, for use where no connection is behind the interface.
/// </summary>
public sealed class NoActions : IUiActions
{
 public void SetPaused(bool paused) { }
 public void Ring(string phoneId) { }
 public void RemovePhone(string phoneId) { }
 public void ClearActivity(string phoneId) { }
 public void SetAllow(string feature, bool on) { }
 public void AddFolder() { }
 public void RemoveFolder(string path) { }
 public void AddCommand(PcCommand c) { }
 public void RemoveCommand(string id) { }
 public void SetAutoLock(int minutes) { }
 public void SetStartWithWindows(bool on) { }
 public void SetConnectNotice(bool on) { }
 public void SetTheme(ThemeChoice t) { }
 public void SetLanguage(string lang) { }
 public void AllowPairing(string fingerprint, string code) { }
 public void CancelPairing() { }
 public void Fix(string key) { }
 public void Recheck() { }
 public void OpenLicences() { }
 public void OpenPhoneApp() { }
 public void OpenMain(string? page = null) { }
 public void Quit() { }
}
