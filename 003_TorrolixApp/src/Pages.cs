/*
 * Builds the main window's pages and the app's drawn marks in code from a Scenario. Fix lists each
 * connection check with its LED, text and optional fix button, and Settings builds card sections
 * of pill choices, switches and about buttons. Every control acts by calling a method on S.Do, and
 * the pages keep no state of their own. Both pages pass through Scrolled, which caps their width
 * and wraps them in a vertical-only ScrollViewer. Logo and TrayIcon are drawn from shapes; Logo
 * takes its colours from theme resources and TrayIcon from the colour passed in.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Torrolix.Remote;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using RadioButton = System.Windows.Controls.RadioButton;

namespace Torrolix.App;

/// <summary>The main window's pages and the app's drawn marks. Each page is built afresh from one
/// Scenario and acts only through S.Do, so a sample scenario draws the same screens.</summary>
public static partial class Pages
{
    /// <summary>The version the build stamps on the assembly, without the source revision.</summary>
    public static string AppVersion { get; } = (typeof(Pages).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "").Split('+')[0];

    /// <summary>"4:32", or "1:05:09" once an hour or more is left; time already past reads 0:00.</summary>
    public static string Renew(TimeSpan t)
    {
        // A negative remainder clamps to zero, so the text never shows a minus sign.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // TotalHours is truncated, so 1 h 5 min 9 s reads "1:05:09" and 26 h reads "26:00:00";
        // under an hour the minutes are unpadded, so 4 min 32 s reads "4:32" and 9 s reads "0:09".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>The mark: a phone on a rounded tile, drawn so it follows the theme's primary colour.</summary>
    public static FrameworkElement Logo(double size)
    {
        // Every measure scales from size; at 48 the corner radius is about 12.5.
        var tile = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * .26) };
        // A resource reference, not a fixed brush, so a theme change recolours the tile without
        // rebuilding it.
        tile.SetResourceReference(Border.BackgroundProperty, "PrimaryBrush");
        // The phone outline is 40% by 62% of the tile and centred; its border never drops below 1,
        // so small sizes still show the outline.
        var phone = new Border
        {
            Width = size * .4, Height = size * .62, CornerRadius = new CornerRadius(size * .08),
            BorderThickness = new Thickness(Math.Max(1, size * .07)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        phone.SetResourceReference(Border.BorderBrushProperty, "OnPrimaryBrush");
        var dot = new Ellipse { Width = size * .08, Height = size * .08, Margin = new Thickness(0, 0, 0, size * .04),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
        dot.SetResourceReference(Shape.FillProperty, "OnPrimaryBrush");
        phone.Child = dot;
        tile.Child = phone;
        return tile;
    }

    /// <summary>The tray glyph on a 16-unit grid: a phone in the taskbar's contrast colour, and at its
    /// corner a green dot (connected), an amber pause (paused) or an amber ring (reconnecting).
    /// High contrast draws the mark in the contrast colour too.</summary>
    public static FrameworkElement TrayIcon(double size, string state, Color contrast, bool highContrast)
    {
        // One unit is a sixteenth of size, so every coordinate below is on the 16 grid; at size
        // 32, u is 2.
        double u = size / 16;
        var ink = new SolidColorBrush(contrast);
        // Mark gives the status colour, or the contrast ink under high contrast.
        Brush Mark(byte r, byte g, byte b) => highContrast ? ink : new SolidColorBrush(Color.FromRgb(r, g, b));
        var c = new Canvas { Width = size, Height = size };
        // Add takes grid coordinates and multiplies them by u to place the shape on the canvas.
        void Add(Shape s, double x, double y) { Canvas.SetLeft(s, x * u); Canvas.SetTop(s, y * u); c.Children.Add(s); }

        // The phone body is 8 by 14 units at (1,1), outlined in the ink colour.
        Add(new Rectangle { Width = 8 * u, Height = 14 * u, RadiusX = 1.6 * u, RadiusY = 1.6 * u, Stroke = ink, StrokeThickness = 1.5 * u }, 1, 1);
        Add(new Rectangle { Width = 3 * u, Height = 1.2 * u, Fill = ink }, 3.5, 12);
        // Any state other than the three named draws the phone alone, with no corner mark.
        switch (state)
        {
            case "connected":
                Add(new Ellipse { Width = 6.5 * u, Height = 6.5 * u, Fill = Mark(0x1D, 0xB2, 0x6B) }, 9.5, 9.5);
                break;
            case "paused":
                // Bars at x 10 and 13.6 form the pause sign; the second ends at 15.8, inside the
                // 16 grid.
                Add(new Rectangle { Width = 2.2 * u, Height = 6.5 * u, Fill = Mark(0xE8, 0x95, 0x0C) }, 10, 9.5);
                Add(new Rectangle { Width = 2.2 * u, Height = 6.5 * u, Fill = Mark(0xE8, 0x95, 0x0C) }, 13.6, 9.5);
                break;
            case "reconnecting":
                // Reconnecting draws only the outline of the connected dot, in amber.
                Add(new Ellipse { Width = 6.5 * u, Height = 6.5 * u, Stroke = Mark(0xE8, 0x95, 0x0C), StrokeThickness = 1.7 * u }, 9.5, 9.5);
                break;
        }
        return c;
    }

    /// <summary>Every page scrolls on its own; MainWindow keeps the offset across refreshes.</summary>
    internal static ScrollViewer Scrolled(FrameworkElement page, double maxWidth)
    {
        // With MaxWidth and left alignment the page stops growing past maxWidth instead of
        // centring; the margin keeps a 16 gap on the right and bottom.
        page.MaxWidth = maxWidth;
        page.HorizontalAlignment = HorizontalAlignment.Left;
        page.Margin = new Thickness(0, 0, 16, 16);
        // Horizontal scrolling is disabled so the page wraps to the viewer's width; Focusable
        // false keeps the viewer itself from taking keyboard focus.
        return new ScrollViewer
        {
            Content = page, Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    /// <summary>Fix connection: each check with its state, and a fix where there is one.</summary>
    public static UIElement Fix(Scenario S, double width)
    {
        // Below 560 wide, each fix button moves under its text.
        bool narrow = width < 560;
        var list = new StackPanel();
        for (int i = 0; i < S.Checks.Length; i++)
        {
            var c = S.Checks[i];
            // Dividers go between rows only, never before the first.
            if (i > 0) list.Children.Add(Ui.Divider());
            // A warning is a hint the PC can't test, so it outranks Ok.
            var led = Ui.Led(c.Warn ? "Warn" : c.Ok ? "Ok" : "Error", 10);
            led.VerticalAlignment = VerticalAlignment.Top;
            led.Margin = new Thickness(0, 5, 0, 0);
            var row = new Grid();
            // Column 0 is 26 wide for the LED, column 1 takes the rest for the text, and column 2
            // sizes to the fix button; the second row is used only by a narrow fix button.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition());
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.Children.Add(led);
            var text = Ui.Col(2, Wrapped(Ui.T(c.Title, "Strong")), Ui.T(c.Sub, "Muted"));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            // A fix button appears only when both FixKey and Fix are set; the captured key is what
            // the click passes to S.Do.Fix.
            if (c is { FixKey: { } key, Fix: { } label })
            {
                var fix = Said(Ui.Btn(label, "Primary", null, () => S.Do.Fix(key)), label);
                fix.VerticalAlignment = VerticalAlignment.Center;
                // Narrow, the button goes under the text rather than squeezing it.
                if (narrow) { fix.HorizontalAlignment = HorizontalAlignment.Left; fix.Margin = new Thickness(0, 10, 0, 0); Grid.SetColumn(fix, 1); Grid.SetRow(fix, 1); }
                else { fix.Margin = new Thickness(16, 0, 0, 0); Grid.SetColumn(fix, 2); }
                row.Children.Add(fix);
            }
            list.Children.Add(row);
        }

        var again = Said(Ui.Btn("Check again", "Btn", "\uE72C", S.Do.Recheck), "Check again");
        // While S.Checking is true the button is disabled and a muted "Checking…" label sits
        // beside it.
        again.IsEnabled = !S.Checking;
        var actions = Ui.Row(again);
        if (S.Checking) actions.Children.Add(Ui.M(Ui.T("Checking…", "Muted"), 12, 0, 0, 0));

        // FixProblem decides the heading first, then an empty check list reads "Checking…", else
        // ready; the subtitle looks only at FixProblem, so with no checks yet it still shows the
        // ready sentence.
        var page = Ui.Col(0,
            Ui.T(S.FixProblem ? "Something stops phones from connecting"
                : S.Checks.Length == 0 ? "Checking…" : "Everything is ready for phones", "Hero"),
            Ui.M(Ui.T(S.FixProblem ? "Follow the steps below, then check again."
                : "Phones on the same Wi‑Fi can find and reach this PC.", "Muted"), 0, 6, 0, 20),
            Ui.Card(list),
            Ui.M(actions, 0, 16, 0, 0));
        return Scrolled(page, 860);
    }

    /// <summary>Settings: look, language, start, notices, auto-lock, pause and about.</summary>
    public static UIElement Settings(Scenario S)
    {
        // Settings are read once per build, so the page shows them as they stood when it was
        // built.
        var set = S.Settings;
        // One pill per choice; only the one already in force starts checked, so building fires nothing.
        WrapPanel Choices<T>(string group, string label, T current, Action<T> pick, params (string Text, T Value)[] items)
        {
            var panel = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var (text, value) in items)
            {
                var r = new RadioButton { Style = Ui.S("Choice"), GroupName = group, Content = Loc.Tr(text),
                    IsChecked = EqualityComparer<T>.Default.Equals(value, current) };
                // The automation name joins the translated group label and choice, e.g. "Theme:
                // Dark", since a pill's own text lacks the group.
                AutomationProperties.SetName(r, Loc.Tr(label) + ": " + Loc.Tr(text));
                // Each handler captures its own value, and only the radio that becomes checked
                // calls pick.
                r.Checked += (_, _) => pick(value);
                panel.Children.Add(r);
            }
            return panel;
        }
        UIElement Section(string title, params UIElement[] kids)
        {
            var col = Ui.Col(4, kids);
            // The title goes in at index 0 so it sits above the section's controls.
            col.Children.Insert(0, Ui.M(Ui.T(title, "Strong", 16), 0, 0, 0, 6));
            return Ui.M(Ui.Card(col), 0, 0, 0, 16);
        }

        var about = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The about buttons sit in a WrapPanel with an 8 gap right and below, so they wrap onto
        // new lines when the page is narrow.
        foreach (var (text, act) in new (string, Action)[] { ("Licences", S.Do.OpenLicences),
                     ("Get the phone app", S.Do.OpenPhoneApp), ("Quit Torrolix", S.Do.Quit) })
            about.Children.Add(Said(Ui.Btn(text, "Btn", null, act), text).M(0, 0, 8, 8));

        // The language value "" is the System choice, and auto-lock values are minutes, with 0 for
        // Never.
        var page = Ui.Col(0,
            Ui.M(Ui.T("Settings", "Hero"), 0, 0, 0, 20),
            Section("Appearance",
                Ui.T("Theme", "Muted"),
                Choices("theme", "Theme", set.Theme, S.Do.SetTheme,
                    ("Light", ThemeChoice.Light), ("Dark", ThemeChoice.Dark), ("System", ThemeChoice.System)),
                Ui.T("Language", "Muted"),
                Choices("language", "Language", set.Language, S.Do.SetLanguage,
                    ("System", ""), ("English", "en"), ("العربية", "ar"))),
            Section("Phones and this PC",
                Ui.SwitchRow("\uE7E8", "Start with Windows", "Torrolix starts in the tray when you sign in.",
                    set.StartWithWindows, changed: S.Do.SetStartWithWindows),
                Ui.SwitchRow("\uE7E7", "Notice when a phone connects", "A notification says which phone took control.",
                    set.ConnectNotice, changed: S.Do.SetConnectNotice),
                Ui.SwitchRow("\uE769", "Pause all phones", "They stay paired; commands are refused",
                    S.Paused, changed: S.Do.SetPaused)),
            Section("Lock this PC when the last phone leaves",
                Choices("autolock", "Lock this PC when the last phone leaves", set.AutoLockMinutes, S.Do.SetAutoLock,
                    ("Never", 0), ("After 1 minute", 1), ("After 5 minutes", 5), ("After 15 minutes", 15))),
            Section("About",
                Ui.Row(Logo(36), Ui.M(Ui.Col(0, Ui.T("Torrolix", "Strong"), Ui.T("Version " + AppVersion, "Muted")), 12, 0, 0, 0)),
                about));
        return Scrolled(page, 760);
    }
}
