/*
 * Builds the main window as a two-column grid: a navigation sidebar on the left and a content host
 * on the right, whose page is rebuilt from the current Scenario on each Render. When a Host is
 * given, its Changed event, the window's visibility and minimise state, and a one-second timer
 * drive Refresh and the pairing surface. Closing only hides the window unless the app is quitting
 * or ForceClose was called. Refresh rebuilds S from the host and keeps the selected phone by id,
 * then calls Render with keepState so that scroll offsets and focus survive the rebuild. Go
 * switches pages, resetting pairing when leaving Add and re-checking when entering Fix.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Size = System.Windows.Size;

namespace Torrolix.App;

/// <summary>The main Torrolix window: sidebar + content. Keeps
/// running in the tray when closed (close button hides it).</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Checked for null throughout; without a host the window only renders S and skips refreshing,
    /// the timer and the tray handling.
    /// </summary>
    private readonly Host? _host;
    private readonly ContentControl _pageHost = new();
    private readonly StackPanel _nav = new();
    private readonly Grid _root = new();
    /// <summary>
    /// Render switches this sidebar column between 232 (full) and 64 (compact, icons only).
    /// </summary>
    private readonly ColumnDefinition _navCol = new() { Width = new GridLength(232) };
    private bool _compact;
    /// <summary>
    /// The id keeps the selected phone across rebuilds of S, because the index alone can point at a
    /// different phone once the list changes.
    /// </summary>
    private string _selectedId = "";
    /// <summary>
    /// _filter is passed to Build on every Refresh, so the chosen filter outlives each rebuilt
    /// Scenario.
    /// </summary>
    private int _selected, _filter;
    /// <summary>
    /// Set by ForceClose so that the Closing handler lets the close through instead of hiding the
    /// window to the tray.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Runs only while the pairing surface is shown (see UpdatePairingWindow); each tick calls
    /// TickRenew.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    public MainWindow(Host host, Scenario? sample = null)
    {
        _host = host;
        // Without a sample, the first scenario comes from the host with a zero filter, the same
        // second argument that Refresh passes from _filter.
        S = sample ?? host.Build(0, 0);
        Title = "Torrolix";
        Width = 1180; Height = 760; MinWidth = 640; MinHeight = 520;
        // Resource references rather than fixed brushes, so a theme change recolours the window in
        // place.
        SetResourceReference(BackgroundProperty, "BgBrush");
        FontFamily = (System.Windows.Media.FontFamily)FindResource("UiFont");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

        _root.ColumnDefinitions.Add(_navCol);
        _root.ColumnDefinitions.Add(new ColumnDefinition());
        var sidebar = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        sidebar.SetResourceReference(Border.BackgroundProperty, "NavBrush");
        sidebar.SetResourceReference(Border.BorderBrushProperty,
            Torrolix.App.Theme.Current.NavFilled ? "NavBrush" : "SoftLineBrush");
        _root.Children.Add(sidebar);
        _nav.Margin = new Thickness(10, 14, 10, 10);
        // The sidebar border and this dock both sit in column 0; the dock is added after the
        // border, so the nav items draw over its background.
        var dock = new DockPanel();
        dock.Children.Add(_nav);
        _root.Children.Add(dock);
        // The 28 + 28 horizontal padding is the 56 that Render subtracts to get contentWidth.
        var content = new Border { Padding = new Thickness(28, 24, 28, 24), Child = _pageHost };
        Grid.SetColumn(content, 1);
        _root.Children.Add(content);
        _root.SetResourceReference(Panel.BackgroundProperty, "BgBrush");
        // Display text size: scale the whole UI (text + icons) together.
        if (Theme.TextScale > 1)
            _root.LayoutTransform = new ScaleTransform(Theme.TextScale, Theme.TextScale);
        Content = _root;
        SizeChanged += (_, e) =>
        {
            // The threshold is in unscaled units: at TextScale 1.25 a 1000-pixel-wide window
            // counts as 800, so it goes compact.
            bool c = e.NewSize.Width / Theme.TextScale < 900;
            // Renders again when compact mode flips or the width changes by more than 1, so
            // content widths follow resizing; scroll position and focus are kept.
            if (c != _compact || Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1)
            { _compact = c; Render(keepState: true); }
        };
        KeyDown += OnKey;
        if (_host is not null)
        {
            _host.Changed += Refresh;
            _tick.Tick += (_, _) => TickRenew();
            IsVisibleChanged += (_, _) => { UpdatePairingWindow(); if (IsVisible) Refresh(); };
            StateChanged += (_, _) => UpdatePairingWindow();
            Closing += (_, e) =>
            {
                // Quitting or ForceClose lets the window really close; otherwise the close is
                // cancelled and the window goes to the tray.
                if (App.Current.Quitting || _forceClose) return;
                e.Cancel = true; Hide(); App.Current.ClosedToTray();
            };
            // Once the window is gone, this turns the pairing surface off, stops the timer and
            // detaches Refresh so the host no longer calls into a closed window.
            Closed += (_, _) => { _host.SetPairingWindow(false); _host.Changed -= Refresh; _tick.Stop(); };
        }
        Render();
    }

    /// <summary>Close really exits (used by Quit Torrolix).</summary>
    public void ForceClose() { _forceClose = true; Close(); }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Ctrl+1 to Ctrl+5 map in order onto the five pages; for example Ctrl+3 gives index 2,
        // "allow". F5 refreshes with or without Ctrl.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            var pages = new[] { "phones", "add", "allow", "fix", "settings" };
            if (e.Key is >= Key.D1 and <= Key.D5) { Go(pages[(int)e.Key - (int)Key.D1]); e.Handled = true; }
        }
        if (e.Key == Key.F5) Refresh();
    }

    public Scenario S { get; private set; }

    /// <summary>Rebuilds from real state, preserving selection/filter and scroll.</summary>
    public void Refresh()
    {
        // A hidden window skips the rebuild; the IsVisibleChanged handler calls Refresh again when
        // the window is shown.
        if (_host is null || !IsVisible) return;
        _ = _host.Pins.All; // ensure pin list is loaded before display
        var paired = _host.NewlyPaired;
        // A freshly paired phone becomes the selection only off the Add page; while Add is open,
        // NewlyPaired stays set until the user leaves.
        if (paired is not null && Page != "add") { _selectedId = paired; _host.NewlyPaired = null; }
        S = _host.Build(0, _filter);
        // The selection is looked up by id first; if that id is gone, the old index is clamped
        // into range: index 4 with 3 phones becomes 2, and with none it becomes 0.
        int idx = Array.FindIndex(S.AllPhones, p => p.Id == _selectedId);
        _selected = idx >= 0 ? idx : Math.Clamp(_selected, 0, Math.Max(0, S.AllPhones.Length - 1));
        S.Selected = _selected;
        // Stores the id of whatever is now current so the next Refresh can find it again; the id
        // is empty when there is no phone.
        _selectedId = S.Current?.Id ?? "";
        Render(keepState: true);
    }

    public string Page { get; private set; } = "phones";

    public void Go(string page)
    {
        // "remove" and "addcmd" open dialogs and leave Page unchanged.
        if (page is "remove" or "addcmd") { Dialog(page); return; }
        // Pairing is reset before Page changes, so only a real departure from Add triggers it.
        if (Page == "add" && page != "add") _host?.ResetPairing();
        Page = page;
        if (page == "fix" && _host is not null) _host.Recheck();
        UpdatePairingWindow();
        // With a host, Refresh rebuilds S and renders; without one, the existing S is rendered as
        // is.
        if (_host is not null) Refresh(); else Render();
    }

    /// <summary>Pairing QR is a surface, not a destination: it must go away the moment the
    /// Add page is left or the window is minimised or hidden.</summary>
    private void UpdatePairingWindow()
    {
        if (_host is null) return;
        bool show = IsVisible && WindowState != WindowState.Minimized && Page == "add";
        _host.SetPairingWindow(show);
        if (show) _tick.Start(); else _tick.Stop();
    }

    /// <summary>Once a second, only on the Add page: renews an expired code, otherwise updates the
    /// "code renews in" hint.</summary>
    private void TickRenew()
    {
        if (Page != "add" || _host is null) return;
        // Under a second left counts as expired; a new code is made here, and its InviteChanged has
        // the host rebuild the page with it.
        if (_host.Link.IsListening && _host.Link.CurrentInvite.Expires - DateTimeOffset.UtcNow
           < TimeSpan.FromSeconds(1)) { _host.Link.RenewInvite(); return; }
        // The hint is changed in place by finding the element named RenewText, so the page is not
        // rebuilt every second.
        if (FindName(_root, "RenewText") is TextBlock rt && _host.Link.IsListening)
            rt.Text = Loc.Tr("Waiting for a phone… code renews in "
                    + Pages.Renew(_host.Link.CurrentInvite.Expires - DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first FrameworkElement whose Name
    /// matches, or null.
    /// </summary>
    private static FrameworkElement? FindName(DependencyObject root, string name)
    {
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe && fe.Name == name) return fe;
            var found = FindName(child, name);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// "remove" confirms removal of the current phone; afterwards the selection is cleared so the
    /// next Refresh clamps to index 0. Any other value opens the add-command dialog, where a null
    /// result adds nothing.
    /// </summary>
    public void Dialog(string which)
    {
        if (which == "remove")
        {
            var p = S.Current;
            if (p is null) return;
            if (Dialogs.Remove(p, this)) { S.Do.RemovePhone(p.Id); _selectedId = ""; _selected = 0; }
        }
        else
        {
            var cmd = Dialogs.AddCommand(this);
            if (cmd is not null) S.Do.AddCommand(cmd);
        }
    }

    public void Render(bool keepState = false)
    {
        // Keep scroll offset across refreshes; don't restore on user navigation so each page
        // starts at the top.
        var offsets = keepState ? Scrolls(_pageHost).Select(sv => sv.VerticalOffset).ToList() : new List<double>();
        // Restore keyboard focus after re-render (lists must not lose focus while refreshing).
        string? focus = keepState && Keyboard.FocusedElement is FrameworkElement f
                        && IsAncestorOf(f) ? AutomationProperties.GetName(f) : null;
        // Width in unscaled units; before the first layout ActualWidth is 0, so the requested
        // Width is used.
        double width = (ActualWidth > 0 ? ActualWidth : Width) / Theme.TextScale;
        _compact = width < 900;
        _navCol.Width = new GridLength(_compact ? 64 : 232);
        BuildNav();
        // For example, a 1180-wide window at scale 1 is not compact, so 1180 - 232 - 56 = 892.
        double contentWidth = width - _navCol.Width.Value - 56;
        // Phones gets two callbacks: picking a row stores its index and id, and picking a filter
        // stores it for the next Refresh; both re-render with state kept.
        _pageHost.Content = Page switch
        {
            "add" => Pages.AddPhone(S, contentWidth, Go),
            "allow" => Pages.Allowed(S, contentWidth, Go),
            "fix" => Pages.Fix(S, contentWidth),
            "settings" => Pages.Settings(S),
            _ => Pages.Phones(S, contentWidth, Go,
                i => { _selected = i; _selectedId = S.AllPhones.ElementAtOrDefault(i)?.Id ?? ""; S.Selected = i; Render(keepState: true); },
                i => { _filter = i; S.Filter = i; Render(keepState: true); }),
        };
        // Navigation renders without kept state, so there is nothing to restore.
        if (!keepState) return;
        // Content was just rebuilt, so defer the restore until after layout.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            var scrolls = Scrolls(_pageHost).ToList();
            // Offsets are matched to ScrollViewers by their position in tree order; if the number
            // of viewers changes, only the first Min(count) are restored.
            for (int i = 0; i < Math.Min(scrolls.Count, offsets.Count); i++)
                scrolls[i].ScrollToVerticalOffset(offsets[i]);
            // Focus is found again by the automation name captured before the rebuild; an element
            // without a name is not refocused.
            if (focus is not null && focus.Length > 0)
            {
                var el = FindByName(_pageHost, focus);
                if (el is not null) el.Focus();
            }
        });
    }

    /// <summary>
    /// Lazy depth-first walk that yields every ScrollViewer, nested ones included, in tree order.
    /// </summary>
    private static IEnumerable<ScrollViewer> Scrolls(DependencyObject root)
    {
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (ch is ScrollViewer sv) yield return sv;
            foreach (var s in Scrolls(ch)) yield return s;
        }
    }

    /// <summary>
    /// Only focusable Controls can match, so the result is the first focusable control whose
    /// automation name equals the saved one.
    /// </summary>
    private static Control? FindByName(DependencyObject root, string name)
    {
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (ch is Control c && c.Focusable && AutomationProperties.GetName(c) == name) return c;
            var r = FindByName(ch, name);
            if (r is not null) return r;
        }
        return null;
    }

    private void BuildNav()
    {
        // The nav is rebuilt from scratch on every Render, so compact mode and the checked page
        // follow the current state.
        _nav.Children.Clear();
        var items = new[]
        {
            ("phones", "\uE8EA", "Phones"),
            ("add", "\uE710", "Add a phone"),
            ("allow", "\uE72E", "What phones can do"),
            ("fix", "\uE90F", "Fix connection"),
            ("settings", "\uE713", "Settings"),
        };
        // In compact mode the name text is dropped and only the logo shows.
        var brand = Ui.Row(Pages.Logo(26), _compact ? (UIElement)new FrameworkElement() : Ui.M(Ui.T("Torrolix", "Body", 17, FontWeights.Bold), 10, 0, 0, 0));
        brand.Margin = new Thickness(_compact ? 9 : 8, 0, 0, 18);
        // The brand row always reads left to right; for Arabic it is aligned right instead of
        // left.
        brand.FlowDirection = System.Windows.FlowDirection.LeftToRight;
        brand.HorizontalAlignment = Loc.Arabic ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
        _nav.Children.Add(brand);
        foreach (var (page, icon, label) in items)
        {
            var item = new RadioButton
            {
                Style = Ui.S("NavItem"), GroupName = "nav",
                IsChecked = Page == page,
                Content = Ui.Row(Ui.Icon(icon, 16), _compact ? (UIElement)new FrameworkElement() : Ui.M(Ui.T(label), 12, 0, 0, 0)),
            };
            AutomationProperties.SetName(item, Loc.Tr(label));
            if (_compact) item.ToolTip = Loc.Tr(label);
            // Go runs only when a different page is picked, so checking the current item again
            // does nothing.
            item.Checked += (_, _) => { if (Page != page) Go(page); };
            _nav.Children.Add(item);
        }
        // The status card is shown only while a phone is live; compact mode shows just the LED,
        // with the name and state in the tooltip.
        if (S.Live is { } live)
        {
            string n = live.Name;
            var quick = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 18, 0, 0),
                Child = _compact ? Ui.Led(S.Paused ? "Warn" : "Ok", 9) : Ui.Row(Ui.Led(S.Paused ? "Warn" : "Ok", 9),
                    Ui.M(Ui.Col(0, Ui.T(n, "Body", 13, FontWeights.SemiBold),
                        Ui.T(S.Paused ? "Control paused" : "Connected", "Muted", 12)), 10, 0, 0, 0)),
            };
            quick.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            string nameText = Loc.Tr(S.Paused ? n + ", control paused" : n + " connected");
            AutomationProperties.SetName(quick, nameText);
            if (_compact) quick.ToolTip = nameText;
            _nav.Children.Add(quick);
        }
    }

    public void ShowAndActivate(string? page = null)
    {
        if (page is not null) Go(page);
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost on and then off brings the window to the front without leaving it always
        // on top.
        Topmost = true; Topmost = false;
        Focus();
    }
}
