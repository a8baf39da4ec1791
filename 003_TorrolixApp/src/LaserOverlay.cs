/*
 * Draws a laser dot or pen strokes, driven by remote points, in a topmost window over the whole
 * virtual desktop that lets clicks through and never takes focus. The constructor builds a canvas
 * holding the dot and its core, plus a hint pill that collapses after three seconds. Once the
 * handle exists, extended styles are added and a low-level keyboard hook is installed; Closed
 * removes the hook. Point receives normalized coordinates and an op code, scales them by the
 * window's actual size, and either moves the dot or grows polylines that sit beneath it. Esc is
 * caught by the hook and raised as EscPressed through the dispatcher.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using Shape = System.Windows.Shapes.Shape;

namespace Torrolix.App;

/// <summary>Laser or pen overlay while remote input is on: a topmost, transparent,
/// click-through window spanning every monitor, with an Esc hint.</summary>
public sealed class LaserOverlay : Window
{
    /// <summary>
    /// Glow is 22 units wide, so Point offsets it by 11 to centre it on the pointer.
    /// </summary>
    readonly Ellipse _dot;
    /// <summary>
    /// Solid core is 9 units wide, centred with the 4.5 offsets in Point; it is added after the
    /// glow so it draws on top.
    /// </summary>
    readonly Ellipse _core;
    /// <summary>
    /// Stroke currently receiving points, set by op 2 and cleared by ops 4 and 5; while null, op 3
    /// adds nothing.
    /// </summary>
    Polyline? _stroke;
    readonly Border _hint;
    readonly Canvas _canvas = new();
    readonly System.Windows.Threading.DispatcherTimer _hintTimer;
    /// <summary>
    /// Keeps the hook delegate reachable for the window's lifetime; the native hook holds only a
    /// function pointer, so a collected delegate would break the callbacks.
    /// </summary>
    readonly LowLevelKeyboardProc _kbProc;
    /// <summary>
    /// Zero until SourceInitialized installs the hook, and reset to zero on Closed so unhooking
    /// happens only once.
    /// </summary>
    nint _kbHook;

    public event Action? EscPressed;

    public LaserOverlay(string phone, bool pen)
    {
        // Transparent, topmost and never activated; click-through is set once the
        // window handle exists.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        Title = "Torrolix laser and pen";

        // Cover the whole virtual desktop.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Left, Top and size below are provisional; once loaded, the window is refitted with a
        // real DPI transform.
        Loaded += (_, _) => FitVirtualScreen();
        // The virtual desktop can start at negative coordinates when a monitor sits left of or
        // above the primary, which FitVirtualScreen corrects.
        Left = 0;
        Top = 0;
        // Math.Max keeps the window size at least 1 even if the system reports zero.
        Width = Math.Max(1, SystemParameters.VirtualScreenWidth);
        Height = Math.Max(1, SystemParameters.VirtualScreenHeight);

        // Laser dot: a soft red glow with a solid core.
        const double size = 22;
        _dot = new Ellipse
        {
            Width = size, Height = size,
            Fill = new RadialGradientBrush(Color.FromRgb(0xFF, 0x3B, 0x30), Color.FromArgb(0, 0xFF, 0x3B, 0x30)),
            Visibility = Visibility.Hidden, IsHitTestVisible = false
        };
        _core = new Ellipse
        {
            Width = 9, Height = 9,
            Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x20, 0x20)),
            Visibility = Visibility.Hidden, IsHitTestVisible = false
        };
        _canvas.Children.Add(_dot);
        _canvas.Children.Add(_core);

        var root = new Grid();
        // Pins left-to-right so the canvas positions set by Point are not mirrored by an inherited
        // direction; only the hint is flipped for Arabic further down.
        root.FlowDirection = FlowDirection.LeftToRight;
        root.Children.Add(_canvas);

        _hint = new Border
        {
            CornerRadius = new CornerRadius(16), Padding = new Thickness(14, 6, 14, 6),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x15, 0x18, 0x1C)),
            Child = Ui.Row(
                new TextBlock
                {
                    Text = pen ? "\uE76D" : "\uE7C9",
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"),
                    Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    Text = Loc.Tr(pen ? "Pen from " + phone + " · Esc to stop · Clear on the phone"
                                      : "Laser from " + phone + " · Esc to stop"),
                    Foreground = Brushes.White, Margin = new Thickness(8, 0, 0, 0),
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("UiFont"), FontSize = 13
                })
        };
        if (Theme.IsHighContrast)
        {
            // High contrast: theme colours instead of the translucent dark pill.
            _hint.SetResourceReference(Border.BackgroundProperty, "BgBrush");
            _hint.SetResourceReference(Border.BorderBrushProperty, "InkBrush");
            _hint.BorderThickness = new Thickness(2);
            _hint.SetResourceReference(Border.CornerRadiusProperty, "CardRadius");
            // The hint's child is the StackPanel from Ui.Row; both of its TextBlocks switch to the
            // theme ink.
            foreach (var tb in ((StackPanel)_hint.Child).Children.OfType<TextBlock>())
                tb.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
        }
        if (Loc.Arabic) _hint.FlowDirection = FlowDirection.RightToLeft;
        root.Children.Add(_hint);
        Content = root;
        // The hint stays up three seconds, then goes.
        _hintTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Stopping first makes the timer fire only once, so the hint is collapsed a single time.
        _hintTimer.Tick += (_, _) => { _hintTimer.Stop(); _hint.Visibility = Visibility.Collapsed; };
        _hintTimer.Start();

        _kbProc = KeyboardHook;
        // The window handle exists only from SourceInitialized onward, so the style change and the
        // hook wait for it.
        SourceInitialized += (_, _) =>
        {
            const int gwlExStyle = -20;
            nint h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // ORs the new bits into the existing extended style instead of replacing it.
            SetWindowLongPtr(h, gwlExStyle, (nint)(GetWindowLongPtr(h, gwlExStyle).ToInt64()
                                                   | 0x20L            // WS_EX_TRANSPARENT (clicks pass through)
                                                   | 0x80000L         // WS_EX_LAYERED
                                                   | 0x08000000L      // WS_EX_NOACTIVATE
                                                   | 0x80L));         // WS_EX_TOOLWINDOW
            // Thread id 0 makes the hook global; low-level hooks call back on this installing
            // thread, which the WPF dispatcher keeps pumping.
            _kbHook = SetWindowsHookEx(13 /* WH_KEYBOARD_LL */, _kbProc, GetModuleHandle(null), 0);
        };
        // Stops the hint timer and removes the hook so no callbacks arrive after the window is
        // gone.
        Closed += (_, _) => { _hintTimer.Stop(); if (_kbHook != nint.Zero) { UnhookWindowsHookEx(_kbHook); _kbHook = nint.Zero; } };
    }

    // Places the window on the physical rectangle of the virtual desktop, converted
    // from device pixels, so the overlay reaches every monitor.
    void FitVirtualScreen()
    {
        // TransformFromDevice maps device pixels to WPF units, falling back to identity without a
        // presentation source. At 150% scaling, pixels (-1920,0) to (1920,1080) become Left -1280,
        // Width 2560, Height 720.
        var basis = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
                    ?? Matrix.Identity;
        var v = System.Windows.Forms.SystemInformation.VirtualScreen; // physical pixels
        var tl = basis.Transform(new Point(v.Left, v.Top));
        var br = basis.Transform(new Point(v.Right, v.Bottom));
        Left = tl.X;
        Top = tl.Y;
        Width = Math.Max(1, br.X - tl.X);
        Height = Math.Max(1, br.Y - tl.Y);
    }

    // The window never has focus, so a low-level hook watches for Esc; the key is
    // still passed on to the foreground app.
    nint KeyboardHook(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode must be passed on untouched. Only key-downs count, so holding Esc can
        // raise the event again as the key repeats.
        if (nCode >= 0 && (wParam == 0x0100 || wParam == 0x0104)) // WM_KEYDOWN / WM_SYSKEYDOWN
        {
            // The low-level keyboard struct starts with the virtual-key code, so its first int is
            // read.
            int vk = Marshal.ReadInt32(lParam);
            // BeginInvoke queues the event so the hook returns quickly and handlers run on the
            // window's dispatcher.
            if (vk == 0x1B) // VK_ESCAPE
                Dispatcher.BeginInvoke(new Action(() => EscPressed?.Invoke()));
        }
        return CallNextHookEx(_kbHook, nCode, wParam, lParam);
    }

    /// <summary>op: 0 hide, 1 move, 2 stroke-start, 3 stroke-move, 4 stroke-end,
    /// 5 stroke-clear. x/y are normalized over the virtual desktop measured in WPF
    /// coordinates, which this window spans one-to-one.</summary>
    public void Point(byte op, double x, double y)
    {
        // Scales the normalized input to canvas units; for example, x 0.5 on a 2560-wide window
        // gives 1280. An op outside 0 to 5 matches no case and changes nothing.
        double px = x * ActualWidth, py = y * ActualHeight;
        switch (op)
        {
            case 0:
                _dot.Visibility = _core.Visibility = Visibility.Hidden;
                break;
            case 1:
                _dot.Visibility = _core.Visibility = Visibility.Visible;
                // Subtracting half of each ellipse's size centres both on the point.
                Canvas.SetLeft(_dot, px - 11);
                Canvas.SetTop(_dot, py - 11);
                Canvas.SetLeft(_core, px - 4.5);
                Canvas.SetTop(_core, py - 4.5);
                break;
            case 2:
                _stroke = new Polyline
                {
                    Stroke = new SolidColorBrush(Color.FromRgb(0xE5, 0x2B, 0x2B)), StrokeThickness = 5,
                    StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false
                };
                _stroke.Points.Add(new Point(px, py));
                // Inserting at index 0 keeps strokes beneath the dot and core, which stay last in
                // the children.
                _canvas.Children.Insert(0, _stroke);
                break;
            case 3:
                _stroke?.Points.Add(new Point(px, py));
                break;
            case 4:
                // The finished stroke stays on the canvas; only the reference is dropped, so
                // further op 3 points are ignored.
                _stroke = null;
                break;
            case 5:
                // ToList snapshots the children, since removing during enumeration would throw.
                // Only polylines go; the two ellipses remain.
                foreach (var s in _canvas.Children.OfType<Polyline>().ToList())
                    _canvas.Children.Remove(s);
                _stroke = null;
                break;
        }
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint h, int i, nint v);

    delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")]
    static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string? lpModuleName);
}
