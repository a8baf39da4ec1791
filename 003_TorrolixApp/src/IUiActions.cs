using Torrolix.Remote;

namespace Torrolix.App;

/// <summary>
/// The only things the UI is allowed to ask the service to do. Pages and dialogs never hold the
/// service object itself, so there is exactly one place where a click turns into state on the
/// PC, and one place that can be stubbed for a screenshot or a test.
/// </summary>
public interface IUiActions
{
    /// <summary>
    /// Every member is a request from the UI; state on the PC changes only through the
    /// implementation.
    /// </summary>
    void SetPaused(bool paused);
    void Ring(string phoneId);
    void RemovePhone(string phoneId);
    void ClearActivity(string phoneId);
    void SetAllow(string feature, bool on);
    void AddFolder();
    void RemoveFolder(string path);
    void AddCommand(PcCommand c);
    void RemoveCommand(string id);
    void SetAutoLock(int minutes);
    void SetStartWithWindows(bool on);
    void SetConnectNotice(bool on);
    void SetTheme(ThemeChoice t);
    void SetLanguage(string lang);

    /// <summary>Open pairing on the PC.</summary>
    void AllowPairing(string fingerprint, string code);
    void CancelPairing();

    /// <summary>Walk one failing setup item toward fixed.</summary>
    void Fix(string key);
    void Recheck();

    void OpenLicences();

    void OpenPhoneApp();

    /// <summary>Raise the main window, optionally on one of its pages.</summary>
    void OpenMain(string page = null);

    void Quit();
}
