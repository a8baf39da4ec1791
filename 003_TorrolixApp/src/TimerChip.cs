/*
 * Shows a small, draggable, non-activating pill counting down to a sleep or shutdown requested
 * from a phone, with a Cancel button that runs the callback passed in. Remaining is worked out
 * from the timer's end time against the UTC clock on every read, so Tick only re-renders the text
 * and the window keeps no count of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Torrolix.Remote;

namespace Torrolix.App;

/// <summary>The sleep/shutoff countdown pill: a single draggable line with a cancel
/// button. Every heartbeat reuses the same window and only changes the number.</summary>
public sealed class TimerChip : Window
{
    readonly TextBlock _time;
    readonly SleepTimer _timer;

    public TimerChip(SleepTimer timer, Action cancel)
    {
        _timer = timer;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = "Torrolix sleep timer";

        var wa = SystemParameters.WorkArea;
        // Arabic places the pill 12 units from the left edge; otherwise its left edge starts 330
        // units from the right edge.
        Left = Loc.Arabic ? wa.Left + 12 : wa.Right - 330;
        Top = wa.Bottom - 90;

        _time = Ui.T(Text(), "Body", 15, FontWeights.SemiBold);
        _time.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        var row = Ui.Row(
            Ui.Icon("\uE916", 16, "Primary"),
            Ui.M(_time, 10, 0, 0, 0),
            Ui.M(Ui.T("from " + timer.Phone, "Muted"), 8, 0, 14, 0),
            Ui.Btn("Cancel", "Btn", null, cancel));
        var card = new Border
        {
            CornerRadius = new CornerRadius(22), BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 6, 6, 6), Margin = new Thickness(10),
            Child = row, Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 14, ShadowDepth = 2, Opacity = 0.22
            }
        };
        card.SetResourceReference(Border.BackgroundProperty, "RaisedBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        if (Theme.IsHighContrast) card.SetResourceReference(Border.CornerRadiusProperty, "CardRadius");
        // Pressing anywhere on the card starts a drag, since the borderless window has no title
        // bar.
        card.MouseLeftButtonDown += (_, _) => DragMove();
        Content = card;
        FontFamily = (System.Windows.Media.FontFamily)FindResource("UiFont");

        SourceInitialized += (_, _) => PowerNotice.NoActivate(this);
    }

    /// <summary>
    /// Goes negative once EndsAt has passed; the formatting is left to Pages.Renew.
    /// </summary>
    public TimeSpan Remaining => _timer.EndsAt - DateTimeOffset.UtcNow;

    string Text()
    {
        // Computed once, so the label and the replacement below use the same string.
        var d = Pages.Renew(Remaining);
        // The label localizes on its own; the number is never split across lines.
        return Loc.Tr(_timer.Action == PowerAction.Shutdown ? "Shut down in " + d : "Sleep in " + d)
            .Replace(" " + d, "\u00A0" + d);
    }

    /// <summary>One heartbeat: refreshes the remaining time.</summary>
    public void Tick() => _time.Text = Text();
}
