using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Linq;
using System.Windows.Threading;
using Torrolix.Remote;

namespace Torrolix.App;

/// The companion tool's home in the notification area. Tooltip mirrors the status:
/// phone name when connected, otherwise why nothing is showing.
public sealed class Tray : IDisposable
{
    private readonly Host _host;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _open, _pause, _ring, _cancel, _quit;
    private TrayFlyout? _flyout;
    private IntPtr _hIcon;

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr h);
    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    private string _state = "";
    private string _flyoutState = "";
    // The single-left-click flyout is deferred by SystemInformation.DoubleClickTime
    // (clamped) so a double click (Open) cannot pop the flyout open first.
    private readonly DispatcherTimer _clickDelay;

    public Tray(Host host)
    {
        _host = host;
        _clickDelay = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(
                Math.Clamp(SystemInformation.DoubleClickTime, 150, 500)),
        };
        // Stops first so the flyout toggles once per single click, not once per interval.
        _clickDelay.Tick += (_, _) => { _clickDelay.Stop(); ToggleFlyout(); };
        _open = new ToolStripMenuItem(Loc.Tr("Open Torrolix"), null, (_, _) => Ui(() => _host.OpenMain()));
        // Flips the setting as read when clicked, not as shown when the menu opened.
        _pause = new ToolStripMenuItem("", null, (_, _) => Ui(() => _host.SetPaused(!_host.Settings.Paused)));
        _ring = new ToolStripMenuItem(Loc.Tr("Ring phone"), null, (_, _) => Ui(() =>
        {
            // Rings only the first connected phone; with none connected the click does nothing.
            if (_host.Module.Connected.FirstOrDefault() is { } c) _host.Ring(c.Fingerprint);
        }));
        _cancel = new ToolStripMenuItem(Loc.Tr("Cancel shut down"), null, (_, _) => Ui(_host.Module.CancelPower));
        _quit = new ToolStripMenuItem(Loc.Tr("Quit Torrolix"), null, (_, _) => Ui(_host.Quit));

        var menu = new ContextMenuStrip
        {
            RightToLeft = Loc.Arabic ? RightToLeft.Yes : RightToLeft.No,
        };
        menu.Items.AddRange([_open, _pause, _ring, _cancel, new ToolStripSeparator(), _quit]);
        // The menu is refreshed on each opening, so its labels and visibility never go stale
        // between clicks.
        menu.Opening += (_, _) => RefreshMenu();
        _icon = new NotifyIcon
        {
            ContextMenuStrip = menu,
            Visible = true,
            Text = "Torrolix",
        };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Ui(() =>
        {
            // Restarting the timer means clicks that follow each other quickly keep pushing the
            // flyout back.
            _clickDelay.Stop(); _clickDelay.Start();   // defer, so a double click can deny it
        }); };
        _icon.MouseDoubleClick += (_, e) => { if (e.Button == MouseButtons.Left) Ui(() =>
        {
            // A double click also raises MouseClick first; stopping the armed timer here is what
            // keeps the flyout closed.
            _clickDelay.Stop(); _host.OpenMain();       // and supersede one already armed
        }); };

        _host.Changed += Refresh;
        Overlays.Changed += Refresh;
        Refresh();
    }

    /// <summary>
    /// Callbacks from Windows Forms are queued onto the WPF dispatcher rather than run inline.
    /// </summary>
    private static void Ui(Action a) => System.Windows.Application.Current.Dispatcher.BeginInvoke(a);

    private void RefreshMenu()
    {
        _pause.Text = Loc.Tr(_host.Settings.Paused ? "Resume all phones" : "Pause all phones");
        _ring.Enabled = _host.Module.Connected.Count > 0;
        _ring.Visible = _host.Settings.IsAllowed("ring");
        _cancel.Visible = Overlays.PowerShowing;
    }

    public void Refresh()
    {
        var connected = _host.Module.Connected;
        // Paused wins over connected; "reconnecting" needs both a pin and a recent loss, otherwise
        // the state falls to "nobody".
        var state = _host.Settings.Paused ? "paused"
            : connected.Count > 0 ? "connected"
            : _host.Pins.All.Count > 0 && _host.RecentlyLost ? "reconnecting"
            : "nobody";
        var tip = state switch
        {
            "connected" => Loc.Tr($"{connected[0].Name} connected"),
            "paused" => Loc.Tr("Torrolix: phones paused"),
            "reconnecting" => Loc.Tr("Torrolix: reconnecting"),
            _ => Loc.Tr("Torrolix: no phone connected"),
        };
        // A live countdown reads in the same glance as the status.
        if (Overlays.Timer is { } t)
            tip += " · " + Loc.Tr((t.Action == Torrolix.Remote.PowerAction.Shutdown ? "Shut down in " : "Sleep in ")
                + Pages.Renew(t.EndsAt - DateTimeOffset.UtcNow));
        // Truncation can cut the countdown suffix, since the phone name comes first.
        _icon.Text = tip.Length > 127 ? tip[..127] : tip;   // NotifyIcon.Text caps at 127
        // The icon is re-rendered only when the state or any theme input changes; a countdown tick
        // alone leaves it as is.
        var key = state + Theme.IsDark + Theme.IsHighContrast + TaskbarDark;
        if (key != _state) { _state = key; SetIcon(state); }
        // Rebuild an open flyout only when something it shows changed.
        var fstate = $"{_host.Settings.Paused}|{connected.FirstOrDefault()?.Fingerprint}|{connected.FirstOrDefault()?.Link}|{Overlays.PowerShowing}|{_host.Settings.IsAllowed("ring")}";
        // A closed flyout still records fstate, so the next open does not trigger a needless
        // rebuild.
        if (_flyout is { IsVisible: true } && fstate != _flyoutState)
        {
            _flyoutState = fstate;
            // Clearing _flyout before Close makes ToggleFlyout open a new flyout instead of
            // closing it.
            var old = _flyout; _flyout = null; old.Close();
            ToggleFlyout();
        }
        else _flyoutState = fstate;
    }

    /// The Windows taskbar theme the tray icon must contrast against: the
    /// `SystemUsesLightTheme` DWORD; anything but 1, unset or unreadable reads as dark.
    private static bool TaskbarDark
    {
        get
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // Only a stored 1 means a light taskbar; everything else, including failure, reads
                // as dark.
                return key?.GetValue("SystemUsesLightTheme") is not int v || v != 1;
            }
            catch (Exception) { return true; }
        }
    }

    private void ToggleFlyout()
    {
        // A second toggle closes the open flyout.
        if (_flyout is not null) { _flyout.Close(); _flyout = null; return; }
        var scenario = _host.Build(0, 0);
        _flyout = new TrayFlyout(scenario, _host.Module.CancelPower, Overlays.PowerShowing);
        _flyout.Closed += (_, _) => _flyout = null;
        _flyout.Show();
        _flyout.Activate();
    }

    /// Renders the state glyph into a tray icon, contrasted against the taskbar theme.
    private void SetIcon(string state)
    {
        // The tray slot lives at the system DPI, not at DIP 16.
        double sys;
        try { sys = GetDpiForSystem(); }
        // The export is absent before Windows 10 1607; standard 96-DPI size.
        catch (EntryPointNotFoundException) { sys = 96; }
        // For example 144 DPI gives 16 × 144 / 96 = 24 pixels, and 120 DPI gives 20.
        int pixels = (int)Math.Round(16.0 * sys / 96.0);
        // The contrast the glyph wears is the taskbar's actual theme, not the app's.
        var contrast = TaskbarDark
            ? System.Windows.Media.Color.FromRgb(0xee, 0xee, 0xee)
            : System.Windows.Media.Color.FromRgb(0x1c, 0x1c, 0x1c);
        // The glyph is laid out at 16 DIPs, and the bitmap's DPI scales it to fill the pixel size.
        var glyph = Pages.TrayIcon(16, state, contrast, Theme.IsHighContrast);
        glyph.Measure(new System.Windows.Size(16, 16));
        glyph.Arrange(new System.Windows.Rect(0, 0, 16, 16));
        glyph.UpdateLayout();
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            pixels, pixels, sys, sys, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(glyph);
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using (var ms = new System.IO.MemoryStream())
        {
            png.Save(ms);
            ms.Position = 0;
            using var bitmap = new Bitmap(ms);
            // GetHicon creates a handle that Icon.FromHandle does not own, so this class must
            // destroy it itself.
            var handle = bitmap.GetHicon();
            var old = _icon.Icon;
            var oldHandle = _hIcon;
            _icon.Icon = Icon.FromHandle(handle);
            _hIcon = handle;
            // The new icon is in place before the old one is released, so the tray never holds a
            // dead handle.
            old?.Dispose();
            // The displaced handle is retired here, not at the next swap.
            if (oldHandle != IntPtr.Zero) DestroyIcon(oldHandle);
        }
    }

    public void ShowHint(string title, string body)
    {
        _icon.BalloonTipTitle = Loc.Tr(title);
        _icon.BalloonTipText = Loc.Tr(body);
        _icon.ShowBalloonTip(4000);
    }

    public void Dispose()
    {
        _host.Changed -= Refresh;
        Overlays.Changed -= Refresh;
        _flyout?.Close();
        _icon.Visible = false;
        _icon.Dispose();
        // Releases the last handle that SetIcon created, because disposing the NotifyIcon does not
        // free it.
        if (_hIcon != IntPtr.Zero) DestroyIcon(_hIcon);
    }
}
