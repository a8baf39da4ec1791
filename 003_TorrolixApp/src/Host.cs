using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Win32;
using Torrolix.Remote;
using PhoneLink.Core;

namespace Torrolix.App;

public sealed class Host : IUiActions, IPcUi, IAsyncDisposable
{
    private readonly Dispatcher _ui;

    // What the fixed PC owns. Only ever changed on the window thread; the link's own
    // threads come in through BeginInvoke.
    public RemoteSettings Settings { get; }
    public DeviceIdentity Identity { get; }
    public PinStore Pins { get; }
    public RemoteModule Module { get; }
    public PhoneLinkHost Link { get; }

    private readonly WindowsPc _pc = new();
    private readonly NativeDnsSd _nativeMdns = new();
    private readonly MdnsAdvertiser _mdns = new();

    public DateTimeOffset StartedAt { get; } = DateTimeOffset.Now;

    private readonly object _pairGate = new();
    private readonly Queue<PairingRequest> _pairQueue = new();
    private PairingRequest? _pairing;             // the one we're showing right now
    private string _pairedName = "";              // so "Paired" can survive the request
    private bool _pairPcApproved;                 // Confirm pressed, Approve not yet settled
    private string _pairFp = "", _pairCodeRaw = "";
    private PairStep _pairStep;
    private Check[] _checks = Array.Empty<Check>();
    private bool _checking;
    private DateTime _lostAt = DateTime.MinValue;   // for the "recently lost" notice

    public bool StartedWithWindows { get; init; }

    public event Action? Changed;
    private int _raisePending;
    public event Action<string?>? OpenRequested;    // a page to show within the main window
    public event Action? QuitRequested;

    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torrolix");
    private static string SettingsPath => Path.Combine(DataDir, "settings.json");

    public Host(Dispatcher ui)
    {
        _ui = ui;
        Directory.CreateDirectory(DataDir);

        Settings = RemoteSettings.Load(SettingsPath);
        Identity = DeviceIdentity.LoadOrCreate(DataDir, Environment.MachineName);
        Pins = new PinStore(Path.Combine(DataDir, "pins.json"));

        Module = new RemoteModule(_pc, new SendInputSink(), this,
            () => Settings, SaveSettings,
            new ActivityStore(Path.Combine(DataDir, "activity")));

        Link = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = Identity,
            Pins = Pins,
            Modules = new[] { Module },
            PcName = Environment.MachineName,
            // Advertising is done here, by Advertise(), not by the link itself.
            AdvertiseMdns = false,
        });

        Link.PairingRequested += OnPairingRequested;
        Link.PairingFinished += OnPairingFinished;
        Link.InviteChanged += _ => Raise();
        Link.PeerConnected += _ => Raise();
        Link.PeerDisconnected += lost =>
        {
            _lostAt = DateTime.UtcNow;
            Raise();
            // When the 60 s window closes, put the banner away even though nothing else changed.
            _ = Task.Delay(TimeSpan.FromSeconds(61)).ContinueWith(_ => Raise(), TaskScheduler.Default);
        };
        Pins.Changed += Raise;
        Module.Changed += Raise;
        Module.Activity.Changed += _ => Raise();

        // Leaving the desk should never leave a key held down.
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerMode;
    }

    public bool RecentlyLost => Module.Connected.Count == 0 && DateTime.UtcNow - _lostAt < TimeSpan.FromSeconds(60);

    public string? NewlyPaired { get; set; }

    // Listen before publishing — phones find what they're told.
    public async Task StartAsync()
    {
        // Advertise only runs after the listener is up; if listening fails, the checks below still
        // run so the failure shows as a status row.
        try { await Link.StartAsync(); Advertise(); }
        catch (IOException ex) { PhoneLinkLog.Error("listen", ex); }
        _ = RecheckAsync();
    }

    // ---------------------------------------------------------- finding the PC
    // Announce over mDNS so the phone never has to know an IP. Native Win32 DNS-SD
    // when present; .NET's own advertiser otherwise. We never run both.
    private void Advertise()
    {
        // Advertising a port nobody listens on would send phones to a dead end, so nothing is
        // published until the link is listening.
        if (!Link.IsListening) return;

        var human = NativeDnsSd.MakeDnsLabel(Environment.MachineName);
        // The advertised name is the label plus "-Torrolix" (9 characters); capping the label at
        // 54 keeps the whole name within the 63-character DNS label limit. Trimming '-' avoids a
        // label that ends in a hyphen after the cut.
        if (human.Length > 54) human = human[..54].TrimEnd('-');
        // A machine name with no usable characters still needs a non-empty label, otherwise the
        // instance name would start with '-'.
        if (human.Length == 0) human = "PC";
        var name = human + "-Torrolix";
        var txt = new Dictionary<string, string>
        {
            ["id"] = Identity.ShortId,
            ["name"] = Environment.MachineName,
            ["v"] = "1",
            ["caps"] = Link.CapsCsv,
        };

        try
        {
            // Native DNS-SD wins when it starts; the managed advertiser is stopped so the PC is
            // never announced twice. If native returns false or throws, the managed one takes
            // over.
            if (_nativeMdns.Start(name, "_phonelink._tcp", Link.Port, txt, PairingInvite.BestLocalAddress()))
            { _mdns.Stop(); return; }
        }
        catch (Exception ex) { PhoneLinkLog.Debug("native mDNS: " + ex.Message); }

        try { _mdns.Start(name, Link.Port, txt); }
        catch (Exception ex) { PhoneLinkLog.Error("mDNS", ex); }
    }

    // Keys left held on a signed-out session are stuck until someone signs in again.
    private void OnSessionSwitch(object? s, SessionSwitchEventArgs e)
    {
        if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.SessionLogoff
            or SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect)
            Module.ReleaseAllInput();
    }

    // Sleep: every held key/button up before the PC suspends, so nothing stays down.
    // Resume: the address may have changed — readvertise and re-probe so the PC shows up again.
    private void OnPowerMode(object? s, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend) Module.ReleaseAllInput();
        else if (e.Mode == PowerModes.Resume) { Advertise(); _ = RecheckAsync(); }
    }

    private void Raise()
    {
        // Coalesces bursts of change signals into one UI refresh: only the first caller after a
        // refresh queues a dispatch, and the flag is cleared on the window thread just before
        // handlers run, so a change arriving during Changed queues another pass rather than being
        // lost.
        if (Interlocked.Exchange(ref _raisePending, 1) == 1) return;
        // Background priority lets input and rendering go first, so a flood of activity or
        // connection events cannot starve the window.
        _ui.BeginInvoke(DispatcherPriority.Background, () => { _raisePending = 0; Changed?.Invoke(); });
    }

    // ---------------------------------------------------------------- pairing

    public bool PairingWindowOpen
    {
        get => Link.PairingWindowOpen;
        set => SetPairingWindow(value);
    }

    public void SetPairingWindow(bool open)
    {
        Link.PairingWindowOpen = open;
        if (!open)
        {
            Link.ExpireInvite();
            List<PairingRequest> cancel = new();
            lock (_pairGate)
            {
                // The second code must disappear when the window does, not when someone
                // finally taps Cancel on it.
                if (_pairing is not null && !_pairPcApproved) { cancel.Add(_pairing); _pairing = null; _pairFp = ""; _pairCodeRaw = ""; }
                while (_pairQueue.TryDequeue(out var q)) cancel.Add(q); // no silent queue
                // Nothing is left on screen once the request above has been cancelled.
                if (_pairStep == PairStep.Code && _pairing is null) _pairStep = PairStep.Waiting;
            }
            foreach (var c in cancel) c.Cancel();
            Raise();
        }
        else { _ = Link.CurrentInvite; }
    }

    private void OnPairingRequested(PairingRequest r)
    {
        // A request that arrives after the window shut is not shown.
        if (!Link.PairingWindowOpen) return;

        lock (_pairGate)
        {
            // Only one request is shown at a time; later ones wait in the queue in arrival order.
            if (_pairing is null) { _pairing = r; _pairStep = PairStep.Code; _pairFp = r.Fingerprint; _pairCodeRaw = r.Code; _pairPcApproved = false; }
            else _pairQueue.Enqueue(r);
        }
        Raise();
    }

    private void OnPairingFinished(PairingRequest r)
    {
        lock (_pairGate)
        {
            // Outcomes of queued or already replaced requests are ignored; only the one on screen
            // moves the pairing step.
            if (!ReferenceEquals(_pairing, r)) return;
            _pairing = null; _pairFp = ""; _pairCodeRaw = ""; _pairPcApproved = false;
            if (r.Outcome == PairingOutcome.Paired) { _pairStep = PairStep.Done; _pairedName = r.DeviceName; NewlyPaired = r.Fingerprint; }
            // A request queued behind this one is shown next, whatever this one's outcome; with none
            // left, a paired phone keeps the Done screen.
            {
                // Skip anything that was settled or cancelled while we waited, and only show the
                // next one while the window is still open.
                PairingRequest? next = null;
                // Queued requests may have been settled or cancelled by the phone while waiting;
                // those are dropped rather than shown.
                while (_pairQueue.TryDequeue(out var q)) { if (q.Outcome is not null || q.IsCanceled) continue; next = q; break; }
                // If the window has closed, the dequeued request is neither shown nor cancelled
                // here, and the step falls back to Waiting, or stays on Done.
                if (next is not null && Link.PairingWindowOpen) { _pairing = next; _pairStep = PairStep.Code; _pairFp = next.Fingerprint; _pairCodeRaw = next.Code; _pairPcApproved = false; }
                else if (r.Outcome != PairingOutcome.Paired) _pairStep = PairStep.Waiting;
            }
        }
        Raise();
    }

    /// <summary>
    /// Only the Done screen is cleared; a code being shown stays until it is settled.
    /// </summary>
    public void ResetPairing() { lock (_pairGate) { if (_pairStep == PairStep.Done) _pairStep = PairStep.Waiting; } }

    // ------------------------------------------------------------- the scene

    public Scenario Build(int selected, int filter)
    {
        // ToDictionary throws on a duplicate key, so this assumes no fingerprint is connected
        // twice at once.
        var live = Module.Connected.ToDictionary(p => p.Fingerprint);
        // Connected phones come first, then the rest by most recent LastSeen.
        var phones = Pins.All
            .OrderByDescending(p => live.ContainsKey(p.Fingerprint))
            .ThenByDescending(p => p.LastSeen)
            .Select(p =>
            {
                live.TryGetValue(p.Fingerprint, out var l);
                return new Phone(
                    Name: p.Name,
                    Model: l?.Model is { Length: > 0 } m ? m : p.Model,
                    Connected: l is not null,
                    Link: l?.Link ?? "Wi‑Fi",
                    LastSeen: l is not null ? "Now" : When(p.LastSeen),
                    Pro: l?.Pro ?? false,
                    Paired: "Paired " + p.PairedAt.ToLocalTime().ToString("d MMM yyyy", Loc.Culture),
                    AppVersion: l is { AppVersion.Length: > 0 } a ? "Torrolix " + a.AppVersion : "Torrolix",
                    Fingerprint: ShortKey(p.Fingerprint),
                    Log: Module.Activity.Get(p.Fingerprint).Select(ToRow).ToArray(),
                    Id: p.Fingerprint);
            })
            .ToArray();

        var invite = Link.IsListening ? Link.CurrentInvite : null;

        PairStep step;
        string pairName, pairCode, pairRaw, pairFp;
        bool confirmed;
        lock (_pairGate)
        {
            step = _pairStep;
            // After success the request is gone, so the name saved at completion is used for the
            // Done screen.
            pairName = step == PairStep.Done ? _pairedName : _pairing?.DeviceName ?? "";
            pairCode = _pairing?.DisplayCode ?? "";
            pairRaw = _pairCodeRaw;
            pairFp = _pairFp;
            confirmed = _pairPcApproved;
        }

        return new Scenario
        {
            Do = this,
            AllPhones = phones,
            Paused = Settings.Paused,
            Selected = selected,
            Filter = filter,

            Pair = step,
            PairPhone = pairName,
            PairCode = pairCode,
            PairCodeRaw = pairRaw,
            PairFingerprint = pairFp,
            PairPcApproved = confirmed,
            PairUri = invite?.Uri ?? "",
            PairRenewsIn = invite is null ? TimeSpan.Zero : invite.Expires - DateTimeOffset.UtcNow,

            PcName = Environment.MachineName,
            Address = PairingInvite.BestLocalAddress()?.ToString() ?? "—",
            Port = Link.Port,
            Listening = Link.IsListening,

            Settings = Settings,
            Checks = _checks,
            Checking = _checking,
        };
    }

    private static string ShortKey(string fp)
    {
        // Only enough of the fingerprint to tell two phones apart: the first sixteen
        // characters, in groups of four.
        var bytes = Math.Min(16, fp.Length - fp.Length % 4);
        // A fingerprint shorter than four characters is shown whole.
        if (bytes <= 0) return fp.ToUpperInvariant();
        return string.Join(' ', Enumerable.Range(0, bytes / 4).Select(i => fp.Substring(i * 4, 4)))
            .ToUpperInvariant();
    }

    private static string When(DateTimeOffset t)
    {
        var local = t.ToLocalTime();
        var today = DateTime.Today;
        if (local.Date == today) return local.ToString("HH:mm", Loc.Culture);
        // Matches by local calendar date, so 23:50 yesterday reads "Yesterday 23:50" even minutes
        // later.
        if (local.Date == today.AddDays(-1)) return Loc.Tr("Yesterday") + " " + local.ToString("HH:mm", Loc.Culture);
        return local.ToString("d MMM", Loc.Culture);
    }

    private static Activity ToRow(ActivityEntry e)
    {
        var local = e.At.ToLocalTime();
        return new Activity(
            Time: local.Date == DateTime.Today ? local.ToString("HH:mm", Loc.Culture) : local.ToString("d MMM", Loc.Culture),
            Glyph: e.Glyph,
            What: e.What,
            Detail: e.Detail,
            Result: (Result)e.Result,
            ResultText: e.ResultText,
            Kind: e.Kind);
    }

    // ---------------------------------------------------------------- status

    public async Task RecheckAsync()
    {
        // _checks and _checking are plain fields written from whatever thread runs this; Raise
        // only schedules the redraw on the window thread.
        _checking = true; Raise();
        // Checks run off the calling thread, since they make COM calls and query the firewall. A
        // failure keeps the previous results.
        try { _checks = await Task.Run(ComputeChecksAsync); }
        catch (Exception ex) { PhoneLinkLog.Error("checks", ex); }
        _checking = false; Raise();
    }

    private async Task<Check[]> ComputeChecksAsync()
    {
        List<Check> list = new();

        var begun = StartedAt.ToString("HH:mm", Loc.Culture);
        list.Add(new Check(true, false, "Torrolix is running",
            StartedWithWindows ? $"Started with Windows at {begun}." : $"Started at {begun}.",
            null, null));

        if (Link.IsListening)
        {
            var who = "Phones find it by themselves.";
            // 47600 is the first port tried; any other port means it was taken and a later one in
            // 47600–47609 was used.
            if (Link.Port != 47600)
                who = Process.GetProcessesByName("CamDock").Length > 0
                    ? "Port 47600 is used by CamDock, so Torrolix took the next one. " + who
                    : "Port 47600 is used by another app, so Torrolix took the next one. " + who;
            list.Add(new Check(true, false, $"Ready for phones on port {Link.Port}", who, null, null));
        }
        else list.Add(new Check(false, false, "Torrolix can't listen for phones",
            "Ports 47600 to 47609 are all in use by other apps.", "Try again", "listen"));

        // The network's name and category, read from Windows (Network List Manager).
        // Null when there's no network at all.
        var (network, isPrivate) = NetworkCategory();
        var netKnown = network is not null;
        if (!netKnown)
            list.Add(new Check(false, false, "This PC is not on a network",
                "Connect to the same Wi‑Fi as the phone.", "Open network settings", "network"));
        else if (!isPrivate)
            list.Add(new Check(false, false, $"Your Wi‑Fi \"{network}\" is set to Public",
                "Windows hides this PC from phones on Public networks. Set it to Private if this is your home or office Wi‑Fi.",
                "Open network settings", "network"));
        else
            list.Add(new Check(true, false, $"Your Wi‑Fi \"{network}\" is Private",
                "Phones on this Wi‑Fi can find this PC.", null, null));

        // Firewall rule read off Windows, not a guess.
        var fw = await Task.Run(() => FirewallCheck.Check(Environment.ProcessPath));
        list.Add(fw.Private
            ? new Check(true, false, "Windows Firewall lets Torrolix in",
                fw.Public ? "Allowed on private and public networks." : "Allowed on private networks only.", null, null)
            : new Check(false, false, "Windows Firewall may block phones",
                "Allow Torrolix on private networks. Windows asks for permission.", "Allow in firewall", "firewall"));

        // A hint rather than a test: the PC can't see which network the phone is on.
        var addr = PairingInvite.BestLocalAddress()?.ToString() ?? "—";
        list.Add(new Check(true, true, "Phone and PC on the same network",
            $"This PC is {addr}. The phone must use the same Wi‑Fi (guest Wi‑Fi often blocks this).",
            null, null));

        // "Announcing X" is only true if we really are announcing — don't quote the name as proof.
        bool announcing = Link.IsListening && (_nativeMdns.IsRunning || _mdns.IsRunning) && netKnown && isPrivate;
        list.Add(new Check(announcing, false, "Phones can find this PC",
            announcing ? $"Announcing {Environment.MachineName} on the network." : "Not yet: fix the step above first.",
            null, null));
        return list.ToArray();
    }

    // (name, private) of the network the PC is connected to; a null name when there is none.
    // Read via late-bound COM since dotnet has no projection.
    private static (string? name, bool isPrivate) NetworkCategory()
    {
        object? mgr = null, conns = null;
        (string? name, bool isPrivate)? found = null, virt = null;
        try
        {
            var t = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            mgr = t == null ? null : Activator.CreateInstance(t);
            if (mgr != null)
            {
                // The argument 1 selects connected networks only.
                conns = ((dynamic)mgr).GetNetworks(1); // CONNECTED
                foreach (var c in (System.Collections.IEnumerable)conns!)
                {
                    try
                    {
                        int cat = (int)((dynamic)c).GetCategory();
                        string name = (string?)((dynamic)c).GetName() ?? "";
                        // Category 0 is Public; any other value (Private or Domain) counts as
                        // private.
                        bool priv = cat != 0;
                        if (name.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)
                            || name.Contains("WSL", StringComparison.OrdinalIgnoreCase)
                            || name.Contains("Unidentified", StringComparison.OrdinalIgnoreCase))
                            virt ??= (name, priv);  // virtual adapter — keep as a fallback only
                        else if (priv) return (name, true);   // a real Private/Domain network — done
                        else found ??= (name, false);         // a real Public network — remember it
                    }
                    finally { if (c != null && Marshal.IsComObject(c)) Marshal.FinalReleaseComObject(c); }
                }
                if ((found ?? virt) is { } f) return f;       // some connected, none real and Private
            }
        }
        catch (Exception ex) { PhoneLinkLog.Debug("network category: " + ex.Message); } // fall through to the no-network answer
        finally
        {
            if (conns != null && Marshal.IsComObject(conns)) Marshal.FinalReleaseComObject(conns);
            if (mgr != null && Marshal.IsComObject(mgr)) Marshal.FinalReleaseComObject(mgr);
        }
        // No network connected at all → the "not on a network" row.
        return (NetworkInterface.GetIsNetworkAvailable() ? "" : null, true);
    }

    // ------------------------------------------------------------ the actions

    private void SaveSettings() { try { Settings.Save(SettingsPath); } catch (IOException ex) { PhoneLinkLog.Error("settings save", ex); } }

    public void SetPaused(bool paused) => Module.SetPaused(paused);
    public void Ring(string phoneId) => Module.RingAsync(phoneId);

    public void RemovePhone(string phoneId)
    {
        // Unpair runs before Module.Remove so the link is closed before the module drops its
        // record of the phone.
        Link.Unpair(phoneId); // closes its link, drops its remote state
        Module.Remove(phoneId);
        Raise();
    }
    public void ClearActivity(string phoneId) => Module.Activity.Clear(phoneId);

    public void SetAllow(string feature, bool on) { Settings.Allow[feature] = on; SaveSettings(); Module.SettingsChanged(); }

    public void AddFolder()
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = Loc.Tr("Choose a folder phones may browse"),
            UseDescriptionForTitle = true,
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // Paths are compared without case because Windows paths are case-insensitive; adding the
        // same folder twice is a no-op.
        if (!Settings.Folders.Contains(dlg.SelectedPath, StringComparer.OrdinalIgnoreCase))
        { Settings.Folders.Add(dlg.SelectedPath); SaveSettings(); Module.SettingsChanged(); }
    }

    public void RemoveFolder(string path)
    {
        Settings.Folders.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
        SaveSettings(); Module.SettingsChanged();
    }

    public void AddCommand(PcCommand c) { Settings.Commands.Add(c); SaveSettings(); Module.SettingsChanged(); }
    public void RemoveCommand(string id) { Settings.Commands.RemoveAll(c => c.Id == id); SaveSettings(); Module.SettingsChanged(); }

    public void SetAutoLock(int minutes) { Settings.AutoLockMinutes = minutes; SaveSettings(); }

    public void SetStartWithWindows(bool on) { Settings.StartWithWindows = on; SaveSettings(); ApplyStartup(); Raise(); }

    public void ApplyStartup()
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            // The path is quoted so spaces in it survive; --hidden is passed on sign-in start.
            if (Settings.StartWithWindows) k.SetValue("Torrolix", $"\"{Environment.ProcessPath}\" --hidden");
            else k.DeleteValue("Torrolix", throwOnMissingValue: false);
        }
        catch (Exception ex) { PhoneLinkLog.Error("startup", ex); }
    }

    public void SetConnectNotice(bool on) { Settings.ConnectNotice = on; SaveSettings(); }
    public void SetTheme(ThemeChoice t) { Settings.Theme = t; SaveSettings(); App.Current.ApplyLook(); }

    public void SetLanguage(string lang) { Settings.Language = lang; SaveSettings(); App.Current.ApplyLook(); }

    public void AllowPairing(string fingerprint, string code)
    {
        var validate = false;
        lock (_pairGate)
        {
            // Approval is settled under the lock so the request cannot be swapped by
            // OnPairingFinished between the check and the flag.
            if (_pairing is not null && _pairing.Approve(fingerprint, code))
            {
                _pairPcApproved = true;
                validate = true;
            }
        }
        if (validate) Raise();
    }

    public void CancelPairing()
    {
        PairingRequest? r;
        lock (_pairGate)
        {
            r = _pairing;
            // The request is cancelled outside the lock for the same reason as when the window
            // closes; the finish event clears the rest.
            _pairPcApproved = false;
        }
        r?.Cancel();
    }

    public void Fix(string key)
    {
        switch (key)
        {
            case "network":
                Shell("ms-settings:network-status");
                break;
            case "firewall":
                _ = Task.Run(async () =>
                {
                    try { await FirewallHelper.AddRuleElevatedAsync("Torrolix", Environment.ProcessPath!); }
                    catch (Exception ex) { PhoneLinkLog.Error("firewall", ex); }
                    await RecheckAsync();
                });
                break;
            case "listen":
                _ = Task.Run(async ()  =>
                {
                    try { await Link.StartAsync(); Advertise(); }
                    catch (IOException) { /* still busy; the next check will say so */ }
                    await RecheckAsync();
                });
                break;
        }
    }

    public void Recheck() => _ = RecheckAsync();

    public void OpenLicences() => Shell(Path.Combine(AppContext.BaseDirectory, "licenses"));
    public void OpenPhoneApp() => Shell("https://play.google.com/store/apps/details?id=com.seltaria.torrolix");
    public void OpenMain(string? page = null) => OpenRequested?.Invoke(page);
    public void Quit() => QuitRequested?.Invoke();

    private static void Shell(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { PhoneLinkLog.Error("open " + target, ex); }
    }

    // ---------------------------------------------- events that take a screen

    public Task<bool> PowerNoticeAsync(string phone, PowerAction action, int seconds, CancellationToken ct)
        => _ui.InvokeAsync(() => Overlays.PowerNotice(phone, action, seconds, ct)).Task.Unwrap();

    public void Timer(SleepTimer timer) => _ui.BeginInvoke(() => Overlays.ShowTimer(timer, Module.CancelTimer));

    public void LaserStart(string phone, bool pen)
        => _ui.BeginInvoke(() => Overlays.LaserStart(phone, pen, Module.LaserEndedAtPc));
    public void LaserPoint(byte op, double x, double y)
        => _ui.BeginInvoke(DispatcherPriority.Render, () => Overlays.LaserPoint(op, x, y));
    public void LaserStop()
        => _ui.BeginInvoke(Overlays.LaserStop);

    public void Notice(NoticeKind kind, string phone, string? detail = null)
        => _ui.BeginInvoke(() => Notices.Show(kind, phone, detail, this));

    public async ValueTask DisposeAsync()
    {
        // Static SystemEvents hold this instance alive and would keep calling it after disposal
        // unless unsubscribed first.
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerMode;
        Module.Dispose();
        _nativeMdns.Dispose();
        _mdns.Dispose();
        // The link is awaited after the advertisers stop, so phones stop finding the PC before its
        // listener closes.
        await Link.DisposeAsync();
        _pc.Dispose();
        Identity.Dispose();
    }
}
