/*
 * Shows a topmost, non-activating card near a bottom corner of the work area announcing a
 * phone-requested power action, with a countdown bar and a cancel button. The caller passes the
 * total and remaining seconds to the constructor, then calls SetLeft on each update. SetLeft
 * rewrites the title, advances the bar and raises a live-region event so screen readers announce
 * the new count. A cancel click only raises CancelClicked; acting on it is up to subscribers.
 * NoActivate is shared with TimerChip and needs an existing window handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Torrolix.Remote;

namespace Torrolix.App;

/// <summary>The short-notice bar for phone-driven shutdown/restart/sign out, with its
/// Cancel button (the tooltip/popup pattern at the bottom edge of the screen, not a
/// modal box). Never takes focus.</summary>
public sealed class PowerNotice : Window
{
    readonly TextBlock _title;
    readonly ProgressBar _bar;
    /// <summary>
    /// Kept so SetLeft can rebuild the title for the same action.
    /// </summary>
    readonly PowerAction _action;

    public event Action? CancelClicked;

    /// <summary>
    /// Any action other than SignOut or Restart gets the shut-down wording, here and in TitleFor
    /// and BodyFor.
    /// </summary>
    public static string CancelLabel(PowerAction a) => a == PowerAction.SignOut
        ? "Cancel sign out"
        : a == PowerAction.Restart ? "Cancel restart" : "Cancel shut down";

    static string TitleFor(PowerAction a, int s) => a == PowerAction.SignOut
        ? $"Signing out in {s} s"
        : a == PowerAction.Restart ? $"Restarting in {s} s" : $"Shutting down in {s} s";

    static string BodyFor(PowerAction a, string phone) => a == PowerAction.SignOut
        ? $"{phone} asked to sign out of this PC. Save your work, or cancel."
        : a == PowerAction.Restart
            ? $"{phone} asked to restart this PC. Save your work, or cancel."
            : $"{phone} asked to shut down this PC. Save your work, or cancel.";

    public PowerNotice(string phone, PowerAction action, int total, int secondsLeft)
    {
        _action = action;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        Title = "Torrolix: " + Loc.Tr(RemoteModule.PowerName(action));

        var wa = SystemParameters.WorkArea;
        // Arabic puts the card 12 units from the left edge; otherwise its right edge sits 12 units
        // from the work area's right.
        Left = Loc.Arabic ? wa.Left + 12 : wa.Right - Width - 12;
        // Provisional top; once SizeToContent gives the real height, SizeChanged moves the card to
        // sit 12 units above the work area's bottom.
        Top = wa.Bottom - 230;
        SizeChanged += (_, _) => Top = SystemParameters.WorkArea.Bottom - ActualHeight - 12;

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        var badge = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
            Child = Ui.Icon("\uE7E8", 18, "Warn"), VerticalAlignment = VerticalAlignment.Top
        };
        ((TextBlock)badge.Child).HorizontalAlignment = HorizontalAlignment.Center;
        badge.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");
        root.Children.Add(badge);

        var body = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
        _title = Ui.T(TitleFor(action, secondsLeft), "Body", 17, FontWeights.Bold);
        _title.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        body.Children.Add(_title);
        var text = Ui.M(Ui.T(BodyFor(action, phone), "Muted"), 0, 2, 0, 10);
        text.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(text);

        // The bar shows elapsed time: with total 30 and 20 seconds left it starts at 10 of 30.
        _bar = new ProgressBar { Height = 4, Minimum = 0, Maximum = total, Value = total - secondsLeft, BorderThickness = new Thickness(0) };
        _bar.SetResourceReference(ForegroundProperty, "WarnBrush");
        _bar.SetResourceReference(BackgroundProperty, "LineBrush");
        AutomationProperties.SetName(_bar, Loc.Tr("Time passed"));
        body.Children.Add(_bar);

        var row = Ui.Row(Ui.Btn(CancelLabel(action), "Primary", null, () => CancelClicked?.Invoke()));
        row.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(row);
        Grid.SetColumn(body, 1);
        root.Children.Add(body);

        var card = new Border
        {
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Padding = new Thickness(18), Margin = new Thickness(10),
            Child = root, Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 18, ShadowDepth = 3, Opacity = 0.28
            }
        };
        card.SetResourceReference(Border.BackgroundProperty, "RaisedBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "WarnBrush");
        if (Theme.IsHighContrast) card.SetResourceReference(Border.CornerRadiusProperty, "CardRadius");
        Content = card;
        FontFamily = (System.Windows.Media.FontFamily)FindResource("UiFont");
        // Assertive makes screen readers interrupt to read title changes, which SetLeft announces.
        AutomationProperties.SetLiveSetting(_title, AutomationLiveSetting.Assertive);

        SourceInitialized += (_, _) => NoActivate(this);
    }

    public void SetLeft(int secondsLeft)
    {
        _title.Text = Loc.Tr(TitleFor(_action, secondsLeft));
        // Uses the bar's Maximum, the total given at construction, so 5 seconds left of 30 shows
        // 25.
        _bar.Value = _bar.Maximum - secondsLeft;
        // The peer can be null when no automation client has created one; the event is then
        // skipped.
        var peer = UIElementAutomationPeer.FromElement(_title);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    // Never take focus: tooltips and popups don't.
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint h, int i, nint v);

    /// <summary>
    /// Adds only the no-activate extended style. It must run after the handle exists, which is why
    /// both windows call it from SourceInitialized.
    /// </summary>
    public static void NoActivate(Window w)
    {
        const int gwlExStyle = -20;
        nint h = new WindowInteropHelper(w).Handle;
        SetWindowLongPtr(h, gwlExStyle,
            (nint)(GetWindowLongPtr(h, gwlExStyle).ToInt64() | 0x08000000L)); // WS_EX_NOACTIVATE
    }
}
