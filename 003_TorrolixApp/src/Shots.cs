/*
 * Renders the app's windows to PNG files off screen, once in the light theme and once in the dark.
 * Prepare reads command-line options for theme, text scale, string collection and Arabic; it must
 * run before any window is built. Run then drives one main window through its pages and states
 * with Shot, and after that creates each small window in turn. Every capture waits on Settle, then
 * Save renders the content at 120 DPI and writes it to disk. File names join the screen name with
 * a theme suffix.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Torrolix.Remote;

namespace Torrolix.App;

/// <summary>Screenshot generation of the app's windows.</summary>
static public class Shots
{
    /// <summary>
    /// In Arabic mode a class handler sets right-to-left flow on every Window except LaserOverlay
    /// as it loads. "--scale" reads the next argument as an invariant-culture number, so "--scale
    /// 1.5" sets TextScale to 1.5.
    /// </summary>
    static public void Prepare(string[] args)
    {
        Theme.Apply(args.Contains("--dark"));
        var sc = Array.IndexOf(args, "--scale");
        if (sc >= 0) Theme.TextScale = double.Parse(args[sc + 1], System.Globalization.CultureInfo.InvariantCulture);
        Loc.Collect = args.Contains("--collect");
        Loc.Load(Path.Combine(AppContext.BaseDirectory, "localization", "ar.json"), args.Contains("--ar") ? "ar" : "en");
        if (Loc.Arabic)
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((o, _) => { if (o is not LaserOverlay) ((Window)o).FlowDirection = FlowDirection.RightToLeft; }));
    }

    /// <summary>
    /// Each empty operation queued at ApplicationIdle runs only after the dispatcher has cleared
    /// higher-priority work such as layout and render. Four rounds plus a 120 ms delay let pending
    /// updates finish before a capture.
    /// </summary>
    static async Task Settle()
    {
        for (int i = 0; i < 4; i++)
            await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        await Task.Delay(120);
    }

    /// <summary>
    /// When desk is true, a backdrop colour is painted behind the element so that transparent
    /// windows get a solid background.
    /// </summary>
    static void Save(FrameworkElement el, string path, bool desk = false)
    {
        el.UpdateLayout();
        // A window's direct content with a margin is rehosted in a padded border,
        // so the margin is part of the shot.
        if (desk && el.Parent is Window win && win.Content == el && el.Margin != default)
        {
            var m = el.Margin;
            win.Content = null;
            el.Margin = default;
            var holder = new Border { Padding = m, Child = el, Background = Brushes.Transparent };
            win.Content = holder;
            holder.FlowDirection = win.FlowDirection;
            win.UpdateLayout();
            // The recursive call ends because the element is no longer the window's content, and
            // the holder's own margin is zero.
            Save(holder, path, desk);
            return;
        }
        const double dpi = 120;
        // Pixel size is DIPs scaled from 96 to 120 DPI, so a 1180-wide element gives ceil(1180 ×
        // 120 / 96) = 1475 pixels.
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(el.ActualWidth * dpi / 96), (int)Math.Ceiling(el.ActualHeight * dpi / 96), dpi, dpi, PixelFormats.Pbgra32);
        if (desk)
        {
            // Backdrop behind a transparent window.
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
                dc.DrawRectangle(new SolidColorBrush(Theme.IsDark ? Color.FromRgb(35, 42, 54) : Color.FromRgb(159, 180, 201)), null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            bmp.Render(v);
        }
        // ActualWidth does not include the layout scale, so the bitmap is rebuilt at the scaled
        // size. For example, 300 × 1.25 × 1.25 gives 469 pixels. This replaces the bitmap that
        // already held the backdrop, which is why the backdrop is drawn again below.
        if (el.LayoutTransform is ScaleTransform sc && sc.ScaleX > 1)
        {
            bmp = new RenderTargetBitmap((int)Math.Ceiling(el.ActualWidth * sc.ScaleX * dpi / 96), (int)Math.Ceiling(el.ActualHeight * sc.ScaleY * dpi / 96), dpi, dpi, PixelFormats.Pbgra32);
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                var rc = new Rect(0, 0, el.ActualWidth * sc.ScaleX, el.ActualHeight * sc.ScaleY);
                if (desk) dc.DrawRectangle(new SolidColorBrush(Theme.IsDark ? Color.FromRgb(35, 42, 54) : Color.FromRgb(159, 180, 201)), null, rc);
                // The brush sees the element unscaled, so its own box is stretched over the scaled one.
                dc.DrawRectangle(new VisualBrush(el) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, el.ActualWidth, el.ActualHeight) }, null, rc);
            }
            bmp.Render(v);
        }
        else
        {
            bmp.Render(el);
        }
        // Right-to-left content is flipped horizontally so that the image matches the
        // right-to-left layout seen on screen.
        BitmapSource img = el.FlowDirection != FlowDirection.RightToLeft ? bmp : new TransformedBitmap(bmp, new ScaleTransform(-1, 1));
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(img));
        using var f = File.Create(path);
        enc.Save(f);
        Console.WriteLine(path);
    }

    /// <summary>
    /// The window is placed far outside the desktop, not activated and kept off the taskbar, so it
    /// can be shown and rendered without appearing.
    /// </summary>
    static void OffScreen(Window w)
    {
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = -20000; w.Top = -20000;
        w.ShowActivated = false; w.ShowInTaskbar = false;
    }

    static public async Task Run(string dir, string[] args)
    {
        Directory.CreateDirectory(dir);
        var wa = SystemParameters.WorkArea;
        foreach (var dark in new[] { false, true })
        {
        Theme.Apply(dark);
        // The suffix is built as, for example, "dark-ar-large" for dark Arabic large text.
        var th = (dark ? "dark" : "light") + (Loc.Arabic ? "-ar" : "") + (Theme.TextScale > 1 ? "-large" : "");
        var w = new MainWindow(null, Scenario.Sample(false, false, PairStep.Waiting));
        OffScreen(w);
        w.Show();

        // Setting MaxWidth and MaxHeight with Width and Height makes the window exactly the
        // requested size. Render(false) rebuilds the view after setup changes state, and only the
        // window's content is captured, not its frame.
        async Task Shot(string name, double width, double height, Action setup = null)
        {
            w.MaxWidth = width; w.MaxHeight = height;
            w.Width = width; w.Height = height;
            setup?.Invoke();
            w.Render(false);
            await Settle();
            Save(w.Content as FrameworkElement, Path.Combine(dir, name + "-" + th + ".png"));
        }

        await Shot("w1-phones-ordinary", 1180, 760);
        // Height is the work-area height less 31.
        await Shot("w1-phones-maximized", wa.Width, wa.Height - 31);
        await Shot("w1-phones-narrow", 760, 720);
        await Shot("w1-phones-other-selected", 1180, 760, () => w.S.Selected = 1);
        // Each changed state is put back after its shot so that later shots start from the sample
        // defaults.
        w.S.Selected = 0;
        await Shot("w1-phones-paused", 1180, 760, () => w.S.Paused = true);
        w.S.Paused = false;
        var phones = w.S.AllPhones;
        await Shot("w1-phones-empty", 1180, 760, () => w.S.AllPhones = Array.Empty<Phone>());
        w.S.AllPhones = phones;
        await Shot("w2-add-waiting", 1180, 760, () => w.Go("add"));
        await Shot("w2-add-code", 1180, 760, () => w.S.Pair = PairStep.Code);
        await Shot("w2-add-done", 1180, 760, () => w.S.Pair = PairStep.Done);
        await Shot("w2-add-narrow", 760, 900, () => w.S.Pair = PairStep.Waiting);
        await Shot("w3-allowed-ordinary", 1180, 1400, () => w.Go("allow"));
        await Shot("w4-fix-problem", 1180, 760, () => w.Go("fix"));
        await Shot("w4-fix-ok", 1180, 760, () => w.S.Checks = Scenario.SampleChecks(false, w.S.Address));
        // The checks are set back to the first sample kind so the settings shot does not carry the
        // fix-ok state.
        w.S.Checks = Scenario.SampleChecks(true, w.S.Address);
        await Shot("w5-settings", 1180, 900, () => { w.S.Settings.Theme = dark ? ThemeChoice.Dark : ThemeChoice.Light; w.Go("settings"); });

        w.Close();

        // Each factory builds a new window every theme pass, so it picks up the theme just
        // applied.
        foreach (var (name, make) in new (string, Func<Window>)[]
        {
            ("t2-flyout", () => new TrayFlyout(Scenario.Sample(false, false, PairStep.Waiting), null, false) { NoAutoClose = true }),
            ("t2-flyout-paused", () => new TrayFlyout(Scenario.Sample(false, true, PairStep.Waiting), null, false) { NoAutoClose = true }),
            ("o1-power-notice", () => new PowerNotice("Galaxy A52s", PowerAction.Sleep, 10, 8)),
            ("o2-sleep-timer", () => new TimerChip(new SleepTimer("Galaxy A52s", PowerAction.Shutdown, DateTimeOffset.UtcNow + TimeSpan.FromSeconds(1694.6)), () => { })),
        })
        {
        var fly = make();
        OffScreen(fly);
        // Large-text shots scale the content itself.
        if (Theme.TextScale > 1)
        {
            ((FrameworkElement)((ContentControl)fly).Content).LayoutTransform = new ScaleTransform(Theme.TextScale, Theme.TextScale);
            // A NaN width means the window sizes to its content, so only a fixed width is widened.
            if (!double.IsNaN(fly.Width)) fly.Width *= Theme.TextScale;
        }
        fly.Show();
        await Settle();
        // AllowsTransparency selects the desk backdrop, and the window is closed after its
        // capture.
        Save((FrameworkElement)((ContentControl)fly).Content, Path.Combine(dir, name + "-" + th + ".png"), fly.AllowsTransparency);
        fly.Close();
        }
        }
        // A --collect run writes the collected strings.
        if (Loc.Collect) { Loc.Save(Path.Combine(dir, "strings-seen.json"), Loc.Seen); Loc.Save(Path.Combine(dir, "strings-missing.json"), Loc.Missing); }
    }
}
