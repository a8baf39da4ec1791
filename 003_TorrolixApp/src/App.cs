/*
 * Starts the PC-side process as a single instance or, when "--shots" is passed, runs Shots with
 * the argument after it and then shuts down. On a normal launch, Start builds the Host, logs
 * unhandled exceptions and applies theme, language and text scale. It then creates the tray and
 * waits on a named event so later launches can raise the main window. Host events open the window
 * or quit, system look changes rebuild window and tray through ApplyLook, and QuitAsync releases
 * input, closes overlays, tray and window, disposes the host, clears toasts and calls Shutdown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PhoneLink.Core;
using Torrolix.Remote;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;

namespace Torrolix.App;

/// <summary>The whole PC side lives in this one process: the host, the tray and the main window
/// run together, and a second launch only brings the running one forward.
/// </summary>
public sealed class App : Application
{
    Host? _host;
    Tray? _tray;
    MainWindow? _main;
    /// <summary>
    /// Held in a static field so the owned mutex stays referenced for the whole run.
    /// </summary>
    static Mutex? _single;

    public bool Quitting { get; private set; }
    public static new App Current => (App)Application.Current;

    [STAThread]
    public static void Main(string[] args)
    {
        // Index is -1 when absent, and shot runs skip the mutex, so they do not compete with a
        // running copy.
        var shot = Array.IndexOf(args, "--shots");
        if (shot < 0)
        {
            // The mutex is requested as initially owned; owner comes back false when another
            // process already created it.
            _single = new Mutex(true, @"Local\Torrolix.Host.Single", out bool owner);
            if (!owner)
            {
                // Wakes the running copy's show thread; if that copy has not created the event
                // yet, the exception is swallowed and this launch just exits.
                try { using var e = EventWaitHandle.OpenExisting(@"Local\Torrolix.Host.Show"); e.Set(); }
                catch (WaitHandleCannotBeOpenedException) { }
                return;
            }
        }

        // Closing the main window does not end the process; only the explicit Shutdown calls after
        // shots or in QuitAsync do.
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary
            { Source = new Uri("pack://application:,,,/Torrolix;component/Themes/Styles.xaml") });

        if (shot >= 0)
        {
            Shots.Prepare(args);
            app.Startup += async (_, _) =>
            {
                await Shots.Run(args[shot + 1], args);
                app.Shutdown();
            };
            app.Run();
        }
        else
        {
            app.Startup += (_, _) => app.Start(args.Contains("--hidden"));
            app.Run();
        }
    }

    void Start(bool hidden)
    {
        PhoneLinkLog.Init("Torrolix", null);
        PhoneLinkLog.Info($"Torrolix {Pages.AppVersion} starting{(hidden ? " (with Windows)" : "")}");

        _host = new Host(Dispatcher) { StartedWithWindows = hidden };
        // Input is released first so keys held by the phone are not left down, and marking the
        // exception handled keeps the UI running.
        DispatcherUnhandledException += (_, e) =>
        {
            _host?.Module.ReleaseAllInput();
            PhoneLinkLog.Error("UI", e.Exception);
            e.Handled = true;
        };
        // Exceptions from other threads cannot be marked handled here, so this only releases input
        // and logs.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            _host?.Module.ReleaseAllInput();
            PhoneLinkLog.Error("fatal", e.ExceptionObject as Exception);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            PhoneLinkLog.Error("task", e.Exception);
            e.SetObserved();
        };

        // Runs after the host exists, because ApplyLookCore reads _host.Settings, and before the
        // tray and window are built so they pick up theme and language.
        ApplyLookCore();
        if (hidden || _host.Settings.StartWithWindows) _host.ApplyStartup();

        _host.OpenRequested += page => ShowMain(page);
        _host.QuitRequested += () => QuitAsync();
        Notices.Hook(_host);
        _tray = new Tray(_host);

        // Look changes are queued on the dispatcher rather than rebuilt inside the system event
        // handler.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category is UserPreferenceCategory.General
                or UserPreferenceCategory.Color or UserPreferenceCategory.Accessibility)
                Dispatcher.BeginInvoke(ApplyLook);
        };
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.HighContrast)) Dispatcher.BeginInvoke(ApplyLook);
        };

        // A second launch opens this one rather than starting another
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Torrolix.Host.Show");
        // Background thread, so it never keeps the process alive; with AutoReset each Set wakes
        // one wait and shows the window once.
        new Thread(() =>
        {
            while (show.WaitOne())
                Dispatcher.BeginInvoke(() => ShowMain(null));
        }) { IsBackground = true, Name = "Torrolix show" }.Start();

        _host.StartAsync();
        // With no pins saved yet, the window opens on the "add" page.
        if (!hidden) ShowMain(_host.Pins.All.Count == 0 ? "add" : null);
    }

    void ShowMain(string? page)
    {
        if (_host == null) return;
        // The window is created once and reused while it exists.
        _main ??= new MainWindow(_host);
        MainWindow = _main;
        _main.ShowAndActivate(page);
    }

    /// <summary>The themed window chrome is built in code, so a theme change has to rebuild it — while
    /// keeping where the window is and which page it shows.</summary>
    public void ApplyLook()
    {
        // Page, visibility, bounds and state are read before the old window is closed so the new
        // one can restore them.
        string? page = _main?.Page;
        bool wasOpen = _main?.IsVisible == true;
        Rect? bounds = wasOpen ? new Rect(_main!.Left, _main.Top, _main.Width, _main.Height) : null;
        WindowState state = _main?.WindowState ?? WindowState.Normal;

        ApplyLookCore();
        if (_main != null) { var old = _main; _main = null; old.ForceClose(); }
        if (wasOpen)
        {
            _main = new MainWindow(_host!);
            if (bounds is { } b)
            {
                _main.WindowStartupLocation = WindowStartupLocation.Manual;
                _main.Left = b.X; _main.Top = b.Y; _main.Width = b.Width; _main.Height = b.Height;
            }
            _main.WindowState = state;
            MainWindow = _main;
            _main.ShowAndActivate(page);
        }
        // The tray is rebuilt as well so it follows the new look.
        _tray?.Dispose();
        _tray = _host != null ? new Tray(_host) : null;
    }

    void ApplyLookCore()
    {
        var s = _host!.Settings;
        Loc.Load(Path.Combine(AppContext.BaseDirectory, "localization", "ar.json"), s.Language);
        if (SystemParameters.HighContrast) Theme.ApplyHighContrast();
        else Theme.Apply(s.Theme == ThemeChoice.Dark || (s.Theme == ThemeChoice.System && Theme.WindowsIsDark));
        // Windows' text size (Accessibility > Text size) is a percentage; unset means 100.
        Theme.TextScale = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Accessibility", "TextScaleFactor", 100) is int pct ? pct / 100.0 : 1.0;

        // The class handler covers every Window, so it is registered only once; registering it
        // again on each look change would stack duplicate handlers.
        if (!_rtlHooked)
        {
            _rtlHooked = true;
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, (RoutedEventHandler)((o, _) =>
            {
                if (o is LaserOverlay) return;
                ((Window)o).FlowDirection = Loc.Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            }));
        }
    }
    bool _rtlHooked;

    /// <summary>The close button hides rather than quitting — a tray app — so say so once, out loud.</summary>
    public void ClosedToTray()
    {
        // The flag is set even if saving fails with IOException, so the hint still shows only once
        // in this run.
        if (_host == null || _host.Settings.CloseHintShown) return;
        _host.Settings.CloseHintShown = true;
        try { _host.Settings.Save(Path.Combine(Host.DataDir, "settings.json")); } catch (IOException) { }
        Notices.Text("Torrolix keeps running in the tray", "Phones can still connect. Quit from the tray icon when you want it to stop.");
    }

    /// <summary>Quit releases every key the phone is holding and clears our toasts off the Action
    /// Center before the process goes.</summary>
    public async Task QuitAsync()
    {
        // Guards against a second quit, for example from the tray and a host request together.
        if (Quitting) return;
        Quitting = true;
        PhoneLinkLog.Info("Quit");
        _host?.Module.ReleaseAllInput();
        Overlays.CloseAll();                       // close the overlays rather than leave orphans
        _tray?.Dispose();
        _main?.Close();
        // Disposal is awaited before toasts are cleared and Shutdown runs; any failure while
        // clearing toast history is ignored.
        if (_host != null) await _host.DisposeAsync();
        try { ToastNotificationManagerCompat.History.Clear(); } catch (Exception) { }
        Shutdown();
    }
}
