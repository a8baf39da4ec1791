/*
 * Builds a borderless, topmost, content-sized flyout that shows the live phone, an optional
 * cancel-shutdown button, a pause switch, Ring and Open buttons, and a Quit link, each wired to
 * actions on the given Scenario. It is placed near the right edge of the work area (the left edge
 * for Arabic) and snaps back to the bottom whenever its size changes. It closes on Escape, before
 * or after each button action, or when it loses activation unless NoAutoClose is set.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Torrolix.App;

/// <summary>Quick menu from the tray (taskbar shows the full app). Closes on outside click.</summary>
public sealed class TrayFlyout : Window
{
    /// <summary>
    /// When true, losing activation does not close the flyout.
    /// </summary>
    public bool NoAutoClose;
    public TrayFlyout(Scenario s, Action? cancelPower = null, bool powerNotice = false)
    {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false; Topmost = true; Width = 340; SizeToContent = SizeToContent.Height;
        Title = "Torrolix";
        var wa = SystemParameters.WorkArea;
        // The flyout sits 12 units in from the right edge, or from the left edge for Arabic; Top
        // is a first guess that Snap replaces once the real height is known.
        Left = Loc.Arabic ? wa.Left + 12 : wa.Right - Width - 12;
        Top = wa.Bottom - 330;
        // late size refinement (arabic text etc): anchor near the work-area BOTTOM CORNER so
        // it always opens inside the visible screen when the tray icon sits at the bottom-right.
        void Snap() => Top = SystemParameters.WorkArea.Bottom - ActualHeight - 2;   // tuck just above the taskbar
        // SizeToContent sets the height after layout, which fires SizeChanged and anchors the
        // bottom edge 2 units above the work area's bottom.
        SizeChanged += (_, _) => Snap();
        var panel = new StackPanel();
        var brand = Ui.Row(Pages.Logo(22), Ui.M(Ui.T("Torrolix", "Strong"), 10, 0, 0, 0));
        panel.Children.Add(Ui.M(brand, 0, 0, 0, 12));
        var live = s.Live;
        var conn = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10),
            Child = live is null ? Ui.T("No phone connected", "Muted")
                : Ui.Row(Ui.Icon(live.IsTablet ? "\uE70A" : "\uE8EA", 20, "Muted"),
                    Ui.M(Ui.Col(0, Ui.Row(Ui.T(live.Name, "Strong"), Ui.M(Ui.Led(s.Paused ? "Warn" : "Ok", 8), 8, 0, 0, 0)),
                        Ui.T(s.Paused ? "Control paused" : $"Connected · {live.Link}", "Muted")), 12, 0, 0, 0)),
        };
        conn.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        panel.Children.Add(conn);
        // The cancel button appears only when a power notice is requested and a cancel action
        // exists; it runs the action and then closes the flyout.
        if (powerNotice && cancelPower is not null)
            panel.Children.Add(Ui.M(Ui.Btn("Cancel shut down", "Primary", null,
                () => { cancelPower(); Close(); }), 0, 10, 0, 0));
        var pauseRow = new Grid { Margin = new Thickness(0, 12, 0, 4) };
        pauseRow.ColumnDefinitions.Add(new ColumnDefinition());
        pauseRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pauseRow.Children.Add(Ui.Col(0, Ui.T("Pause all phones", "Strong"), Ui.T("They stay paired; commands are refused", "Muted")));
        var pause = new System.Windows.Controls.CheckBox
        {
            Style = Ui.S("Switch"), IsChecked = s.Paused, Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        AutomationProperties.SetName(pause, Loc.Tr("Pause all phones"));
        Grid.SetColumn(pause, 1);
        pauseRow.Children.Add(pause);
        // IsChecked is set in the initializer before these handlers attach, so opening the flyout
        // does not call SetPaused.
        pause.Checked += (_, _) => s.Do.SetPaused(true);
        pause.Unchecked += (_, _) => s.Do.SetPaused(false);
        panel.Children.Add(pauseRow);
        var actions = new UniformGrid { Columns = 2, Margin = new Thickness(0, 10, 0, 0) };
        // Ring uses the live phone captured at construction; it is disabled when no phone is live
        // and hidden when the "ring" permission is off.
        var ring = Ui.Btn("Ring phone", "Btn", "\uEA8F", () => { if (live is not null) s.Do.Ring(live.Id); });
        ring.Margin = new Thickness(0, 0, 4, 0);
        ring.IsEnabled = live is not null;
        ring.Visibility = s.Settings.IsAllowed("ring") ? Visibility.Visible : Visibility.Collapsed;
        // The flyout closes before the main window is opened.
        var open = Ui.Btn("Open Torrolix", "Primary", null, () => { Close(); s.Do.OpenMain(); });
        open.Margin = new Thickness(4, 0, 0, 0);
        // With Ring hidden, Open fills a single-column grid with no side margin.
        if (ring.Visibility == Visibility.Collapsed) { actions.Columns = 1; open.Margin = new Thickness(0); }
        actions.Children.Add(ring); actions.Children.Add(open);
        panel.Children.Add(actions);
        var quit = Ui.M(Ui.Btn("Quit Torrolix", "Link", null, () => { Close(); s.Do.Quit(); }), -6, 10, 0, 0);
        quit.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
        panel.Children.Add(quit);
        ((FrameworkElement)panel.Children[^1]).HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        var host = new Border
        {
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(16), Margin = new Thickness(10),
            Child = panel,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.25 },
        };
        host.SetResourceReference(Border.BackgroundProperty, "RaisedBrush");
        host.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Content = host;
        FontFamily = (System.Windows.Media.FontFamily)FindResource("UiFont");
        // A flyout already closing (still visible while it closes) is not closed a second time
        // when it loses focus.
        bool closing = false;
        Closing += (_, _) => closing = true;
        // The visibility check skips deactivation while the flyout is hidden.
        Deactivated += (_, _) => { if (IsVisible && !closing && !NoAutoClose) Close(); };
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
    }
}
