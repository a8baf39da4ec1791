using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Torrolix.Remote;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using RadioButton = System.Windows.Controls.RadioButton;

namespace Torrolix.App;

public static partial class Pages
{
    /// <summary>The paired phones beside the selected one and its activity; one column when narrow.</summary>
    public static UIElement Phones(Scenario S, double width, Action<string> go, Action<int> select, Action<int> filter)
    {
        bool narrow = width < 700;
        var title = Ui.T("Phones", "Hero");
        // This returns before the clamp below, which throws when AllPhones is empty because its
        // max of -1 is below its min of 0.
        if (S.NoPhones)
        {
            var add = Said(Ui.Btn("Add a phone", "Primary", "\uE710", () => go("add")), "Add a phone");
            add.HorizontalAlignment = HorizontalAlignment.Left;
            return Scrolled(Ui.Col(20, title, Ui.Card(Ui.Col(8, Ui.Icon("\uE8EA", 32, "Muted"), Ui.T("No phones yet", "Strong", 18),
                Wrapped(Ui.T("Pair a phone to use it as a remote for this PC.", "Muted")), add.M(0, 12, 0, 0)))), 820);
        }

        // Selected is clamped the way S.Current clamps it, so the checked item is the phone shown.
        int sel = Math.Clamp(S.Selected, 0, S.AllPhones.Length - 1);
        var p = S.AllPhones[sel];
        var list = new StackPanel();
        for (int i = 0; i < S.AllPhones.Length; i++)
        {
            var ph = S.AllPhones[i];
            // The copy is needed because a for loop's variable is shared by every pass; without
            // it, every lambda would see the last value of i.
            int at = i;
            var item = new RadioButton
            {
                Style = Ui.S("NavItem"), GroupName = "phones", IsChecked = i == sel,
                Content = Ui.Row(Ui.Icon(ph.IsTablet ? "\uE70A" : "\uE8EA", 20, "Muted"),
                    Ui.Col(2, Ui.T(ph.Name, "Strong"), ph.Connected
                        ? Ui.Row(Ui.Led(S.Paused ? "Warn" : "Ok", 8), Ui.T("Connected", "Muted").M(6, 0, 0, 0))
                        : Ui.T("Last seen " + ph.LastSeen, "Muted")).M(12, 0, 0, 0)),
            };
            AutomationProperties.SetName(item, Loc.Tr(ph.Name));
            // Set before subscribing, so only a click on another phone selects.
            item.Checked += (_, _) => select(at);
            list.Children.Add(item);
        }

        var name = Ui.Row(Ui.T(p.Name, "Hero"));
        if (p.Pro) name.Children.Add(Mid(Ui.Chip("Pro", "Primary", "PrimarySoft")).M(10, 0, 0, 0));
        var head = new DockPanel();
        var icon = Ui.Icon(p.IsTablet ? "\uE70A" : "\uE8EA", 32, "Muted").M(0, 4, 14, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        head.Children.Add(Ui.Col(4, name, p.Connected
            ? Ui.Row(Ui.Led(S.Paused ? "Warn" : "Ok", 9), Ui.T("Connected").M(8, 0, 0, 0))
            : Ui.T("Last seen " + p.LastSeen, "Muted"), Ui.T(p.Paired, "Muted")));

        var acts = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        // Ring shows only for a connected phone that has ring switched on.
        if (p.Connected && S.Settings.IsAllowed("ring"))
            acts.Children.Add(Said(Ui.Btn("Ring phone", "Btn", "\uEA8F", () => S.Do.Ring(p.Id)), "Ring phone").M(0, 0, 8, 8));
        acts.Children.Add(Said(Ui.Btn("Remove phone", "Btn", "\uE74D", () => go("remove")), "Remove phone").M(0, 0, 8, 8));
        string pause = S.Paused ? "Resume all phones" : "Pause all phones";
        // The label and icon show the current state, and a click sets the opposite one.
        acts.Children.Add(Said(Ui.Btn(pause, "Btn", S.Paused ? "\uE768" : "\uE769", () => S.Do.SetPaused(!S.Paused)), pause).M(0, 0, 8, 8));
        var key = Ui.T(p.Fingerprint);
        // Groups of hex digits read left to right in Arabic too.
        key.FlowDirection = FlowDirection.LeftToRight;
        var detail = Ui.Card(Ui.Col(0, head,
            Facts(("Link", Ui.T(p.Link)), ("Model", Ui.T(p.Model)), ("App version", Ui.T(p.AppVersion)), ("Key", key)).M(0, 16, 0, 0), acts));

        var chips = new WrapPanel { Margin = new Thickness(0, 10, 0, 6) };
        string[] kinds = { "All", "Power", "Files and apps", "Other" };
        for (int i = 0; i < kinds.Length; i++)
        {
            int at = i;
            // The index of each kind is the S.Filter value matched in the switch below; reordering
            // kinds means changing both.
            var chip = new RadioButton { Style = Ui.S("Choice"), GroupName = "filter", IsChecked = S.Filter == i, Content = Loc.Tr(kinds[i]), Margin = new Thickness(0, 0, 6, 6) };
            AutomationProperties.SetName(chip, Loc.Tr(kinds[i]));
            chip.Checked += (_, _) => filter(at);
            chips.Children.Add(chip);
        }
        var clear = Said(Ui.Btn("Clear activity", "Link", null, () => { if (Dialogs.ConfirmClear(p)) S.Do.ClearActivity(p.Id); }), "Clear activity");
        // ClearActivity gets only the phone's Id, not the filter. The button is enabled by the
        // whole log, so it can be on while the filter shows nothing.
        clear.IsEnabled = p.Log.Length > 0;
        var top = new DockPanel();
        // Clear is docked right before the title is added, so the title takes the width that
        // remains.
        DockPanel.SetDock(clear, Dock.Right);
        top.Children.Add(clear);
        top.Children.Add(Ui.T("Activity", "Strong", 16));
        var log = Ui.Col(0, top, chips);
        // A filter value other than 1 to 3 shows every entry.
        var shown = p.Log.Where(a => S.Filter switch
        {
            1 => a.Kind == ActivityKind.Power,
            2 => a.Kind == ActivityKind.FilesApps,
            3 => a.Kind == ActivityKind.Other,
            _ => true,
        }).ToArray();
        for (int i = 0; i < shown.Length; i++)
        {
            // Dividers go only between rows, never above the first.
            if (i > 0) log.Children.Add(Ui.Divider());
            log.Children.Add(ActivityRow(shown[i], narrow));
        }
        if (shown.Length == 0) log.Children.Add(Ui.T("No activity to show.", "Muted").M(0, 6, 0, 0));

        UIElement? banner = null;
        if (S.Paused)
        {
            var b = new Border { Padding = new Thickness(14, 10, 14, 10),
                Child = Ui.Row(Mid(Ui.Icon("\uE769", 16, "Warn")), Ui.Col(1, Ui.T("All phones are paused", "Strong"),
                    Ui.T("They stay paired; commands are refused", "Muted")).M(12, 0, 0, 0)) };
            // With resource references, the banner follows a theme change without being built
            // again.
            b.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");
            b.SetResourceReference(Border.CornerRadiusProperty, "CardRadius");
            banner = b;
        }

        if (narrow)
        {
            var col = Ui.Col(16, title);
            if (banner is not null) col.Children.Add(banner);
            foreach (var e in new UIElement[] { Ui.Card(list, new Thickness(6)), detail, Ui.Card(log) }) col.Children.Add(e);
            return Scrolled(col, width);
        }
        // Wide: the list and the selected phone scroll on their own.
        var page = new DockPanel();
        var header = Ui.Col(16, title);
        if (banner is not null) header.Children.Add(banner);
        header.Margin = new Thickness(0, 0, 0, 16);
        DockPanel.SetDock(header, Dock.Top);
        page.Children.Add(header);
        var cols = new Grid();
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        var listCard = Ui.Card(list, new Thickness(6));
        // MinWidth keeps the phone list readable when the window is just over the narrow width.
        listCard.MinWidth = 220;
        cols.Children.Add(Scrolled(listCard, 300));
        var right = Scrolled(Ui.Col(16, detail, Ui.Card(log)), 1100);
        Grid.SetColumn(right, 2);
        cols.Children.Add(right);
        page.Children.Add(cols);
        return page;
    }

    /// <summary>Time, glyph, what and detail, and the result coloured by how it went; the result goes
    /// under the detail when narrow.</summary>
    static Grid ActivityRow(Activity a, bool narrow)
    {
        var g = new Grid();
        // The columns are 56 px for the time, 30 px for the glyph, then the text, and an Auto
        // column for the result when the view is wide.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(Ui.T(a.Time, "Muted"));
        var icon = Ui.Icon(a.Glyph, 16, "Muted").M(0, 2, 0, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(icon, 1); g.Children.Add(icon);
        var what = Ui.Col(1, Ui.T(a.What, "Strong"), Wrapped(Ui.T(a.Detail, "Muted")));
        Grid.SetColumn(what, 2); g.Children.Add(what);
        // Any result other than Done, Cancelled or Info, new values included, is coloured as
        // Error.
        var result = Wrapped(Ui.T(a.ResultText, fg: a.Result switch
        {
            Result.Done => "Ok",
            Result.Cancelled => "Warn",
            Result.Info => "Muted",
            _ => "Error",
        }));
        // When narrow, the result goes under the detail in the text column, and column 3 stays
        // empty.
        if (narrow) what.Children.Add(result);
        else { Grid.SetColumn(result, 3); g.Children.Add(result.M(16, 0, 0, 0)); }
        return g;
    }

    /// <summary>Label and value pairs in two columns.</summary>
    static Grid Facts(params (string Label, TextBlock Value)[] rows)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < rows.Length; i++)
        {
            // There is one Auto row per pair. The label column is Auto, so every value starts
            // after the widest label.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = Ui.T(rows[i].Label, "Muted").M(0, 3, 20, 3);
            var value = Wrapped(rows[i].Value).M(0, 3, 0, 3);
            Grid.SetRow(label, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
            g.Children.Add(label); g.Children.Add(value);
        }
        return g;
    }

    /// <summary>The translated label as the automation name, which MainWindow restores focus by.</summary>
    static T Said<T>(T e, string label) where T : UIElement
    { AutomationProperties.SetName(e, Loc.Tr(label)); return e; }

    static TextBlock Wrapped(TextBlock t) { t.TextWrapping = TextWrapping.Wrap; return t; }

    static T Mid<T>(T e) where T : FrameworkElement { e.VerticalAlignment = VerticalAlignment.Center; return e; }
}
