using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Text.RegularExpressions;

namespace Torrolix.App;

/// <summary>Small builders so views read like the mockup instead of XAML noise.</summary>
public static class Ui
{
    /// <summary>
    /// Throws if the key is missing or the resource is not a Style; callers pass keys that exist in
    /// application resources.
    /// </summary>
    public static Style S(string key) => (Style)Application.Current.FindResource(key);
    /// <summary>
    /// Brush resources follow the "&lt;role&gt;Brush" naming convention, so "Ok" resolves
    /// "OkBrush". This is a one-time lookup, unlike SetResourceReference elsewhere, which follows
    /// theme swaps.
    /// </summary>
    public static Brush B(string role) => (Brush)Application.Current.FindResource(role + "Brush");

    /// <summary>In Arabic, English-only strings inherit RTL and put commas on the wrong side ("Body, Buttons, …" reads backwards), so lock those to LTR.</summary>
    static readonly Regex LatinOnly = new(@"^(?=.*[A-Za-z])[^\u0600-\u06FF]*$");

    /// <summary>
    /// The style defaults to "Body"; size, weight and foreground override the style only when
    /// supplied. The text is translated before the Latin-only test, so the check sees what is
    /// actually shown.
    /// </summary>
    public static TextBlock T(string text, string style = "Body", double? size = null, FontWeight? w = null, string? fg = null)
    {
        var tb = new TextBlock { Text = Loc.Tr(text), Style = S(style) };
        if (size != null) tb.FontSize = size.Value;
        // A match needs at least one Latin letter and no Arabic-block character, so digits-only or
        // empty text keeps inherited RTL.
        if (Loc.Arabic && LatinOnly.IsMatch(tb.Text)) { tb.FlowDirection = FlowDirection.LeftToRight; tb.TextAlignment = TextAlignment.Left; }
        if (w != null) tb.FontWeight = w.Value;
        // A dynamic reference keeps the colour following theme changes without rebuilding the
        // view.
        if (fg != null) tb.SetResourceReference(TextBlock.ForegroundProperty, fg + "Brush");
        return tb;
    }

    /// <summary>Segoe Fluent Icons glyph. In Arabic, arrows and "open/link" symbols are directional — flip them or they point the
    /// wrong way (a back arrow in an RTL shell points forward, and the app routes by Back/Forward).</summary>
    static readonly HashSet<string> Flip = new() { "\uE768", "\uE8A7", "\uE76B", "\uE76C", "\uE72A", "\uE72B", "\uE8AB" };
    public static TextBlock Icon(string glyph, double size = 16, string fg = "Ink")
    {
        var tb = new TextBlock { Text = glyph, Style = S("Icon"), FontSize = size };
        // Only glyphs listed in Flip are mirrored; other icons are symmetric or must keep their
        // orientation.
        if (Loc.Arabic && Flip.Contains(glyph)) // mirror the glyph around its centre
        {
            tb.RenderTransformOrigin = new System.Windows.Point(.5, .5);
            tb.RenderTransform = new ScaleTransform(-1, 1);
            // Left alignment keeps the mirrored glyph anchored where an unmirrored one would sit
            // in the RTL layout.
            tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        }
        tb.SetResourceReference(TextBlock.ForegroundProperty, fg + "Brush");
        // Icons are decorative; the owning control carries the accessible name.
        AutomationHide(tb);
        return tb;
    }

    /// <summary>Decorative visuals stay out of keyboard focus.</summary>
    static void AutomationHide(UIElement e)
    {
        if (e is FrameworkElement f) f.Focusable = false;
    }

    public static Button Btn(string text, string style = "Btn", string? glyph = null, Action? click = null, string? tip = null)
    {
        // This content is replaced below when a glyph is given.
        var b = new Button { Content = Loc.Tr(text), Style = S(style) };
        tip = tip == null ? null : Loc.Tr(tip);
        // An icon-only button has no spoken label, so the translated tooltip becomes its
        // accessible name.
        if (text.Length == 0 && tip != null) AutomationProperties.SetName(b, tip);
        if (tip != null) b.ToolTip = tip;
        if (glyph != null)
        {
            // Glyph, followed by the label when there is one.
            var row = new DockPanel();
            var ic = Icon(glyph, 14);
            ic.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(ic, Dock.Left);
            // The icon binds to the button's Foreground so hover, pressed and disabled colours
            // from the button style reach the glyph.
            ic.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            row.Children.Add(ic);
            // Empty text yields an icon-only button without the 8-unit gap.
            if (text.Length > 0)
                row.Children.Add(new TextBlock { Text = Loc.Tr(text), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            b.Content = row;
        }
        if (click != null) b.Click += (_, _) => click();
        return b;
    }

    public static Ellipse Led(string role = "Ok", double d = 9)
    {
        var e = new Ellipse { Width = d, Height = d, VerticalAlignment = VerticalAlignment.Center };
        e.SetResourceReference(Shape.FillProperty, role + "Brush");
        // The glow is applied only to the "Ok" state and only when the theme enables it. Its
        // colour is read once, so it does not follow a later theme switch.
        if (role == "Ok" && Theme.Current.LedGlow)
            e.Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = .55, Color = ((SolidColorBrush)B("Ok")).Color };
        return e;
    }

    public static Border Card(UIElement child, Thickness? pad = null)
    {
        var c = new Border { Style = S("Card"), Child = child };
        // Padding from the Card style is kept unless pad is supplied.
        if (pad != null) c.Padding = pad.Value;
        return c;
    }

    /// <summary>Pill label.</summary>
    public static Border Chip(string text, string fg, string bg)
    {
        var c = new Border { Style = S("Chip"), Child = T(text, "Body", 12, FontWeights.SemiBold, fg) };
        c.SetResourceReference(Border.BackgroundProperty, bg + "Brush");
        return c;
    }

    public static StackPanel Row(params UIElement[] kids)
    {
        var s = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var k in kids) s.Children.Add(k);
        return s;
    }

    /// <summary>Vertical stack with uniform top spacing between children.</summary>
    public static StackPanel Col(double gap, params UIElement[] kids)
    {
        var s = new StackPanel();
        for (int i = 0; i < kids.Length; i++)
        {
            // The gap is applied only to children after the first whose margin is still default. A
            // child given its own margin through M keeps it.
            if (i > 0 && kids[i] is FrameworkElement f && f.Margin == default) f.Margin = new Thickness(0, gap, 0, 0);
            s.Children.Add(kids[i]);
        }
        return s;
    }

    /// <summary>Builder-chain margin so `T("x").M(12, 0, 0, 0)` inline-expressions compose.
    /// Generic over the element type so it keeps the concrete type for the rest of the chain.</summary>
    public static T M<T>(this T e, double l, double t, double r, double b) where T : System.Windows.FrameworkElement
    { e.Margin = new Thickness(l, t, r, b); return e; }

    public static Border Divider()
    {
        var b = new Border { Height = 1, Margin = new Thickness(0, 10, 0, 10) };
        b.SetResourceReference(Border.BackgroundProperty, "SoftLineBrush");
        return b;
    }

    /// <summary>Icon · title/subtitle · switch row.</summary>
    public static Grid SwitchRow(string glyph, string title, string sub, bool on, bool enabled = true, string? name = null, Action<bool>? changed = null)
    {
        // Columns are a fixed 32-unit icon, a title stack taking the rest, and an auto-sized
        // switch.
        var g = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Icon(glyph, 16, "Muted"); icon.VerticalAlignment = VerticalAlignment.Top; icon.Margin = new Thickness(0, 2, 0, 0);
        g.Children.Add(icon);
        var stack = Col(1, T(title, "Strong"), T(sub, "Muted"));
        Grid.SetColumn(stack, 1); g.Children.Add(stack);
        // The switch carries the accessible name (explicit name, else the title).
        var sw = new CheckBox { Style = S("Switch"), IsChecked = on, IsEnabled = enabled, Margin = new Thickness(16, 0, 0, 0) };
        // An explicit name lets rows that share a title stay distinguishable to screen readers.
        AutomationProperties.SetName(sw, Loc.Tr(name ?? title));
        // Both events are wired so the callback sees every toggle. Setting IsChecked at
        // construction happens before subscription, so it fires nothing.
        if (changed != null) { sw.Checked += (_, _) => changed(true); sw.Unchecked += (_, _) => changed(false); }
        Grid.SetColumn(sw, 2); g.Children.Add(sw);
        return g;
    }
}
