using System.Windows;
using System.Windows.Controls;
using Torrolix.Remote;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace Torrolix.App;

public static partial class Pages
{
    /// <summary>Icon, title and line for each Feature key.</summary>
    static readonly Dictionary<string, (string Glyph, string Title, string Line)> FeatureRows = new()
    {
        [Feature.Input] = ("\uE962", "Mouse and keyboard", "Mouse, keyboard and media keys"),
        [Feature.Power] = ("\uE7E8", "Power", "Lock, sleep, restart and shut down"),
        [Feature.Notice] = ("\uE7BA", "Notice on this PC", "Warn on this PC before shut down and screenshots"),
        [Feature.Timer] = ("\uE916", "Sleep timer", "Sleep or shut down after a set time"),
        [Feature.Apps] = ("\uE71D", "Apps", "See and open apps"),
        [Feature.Windows] = ("\uE8AB", "Windows", "Switch between open windows"),
        [Feature.Recent] = ("\uE81C", "Recent files", "Open files used lately"),
        [Feature.Folders] = ("\uE8B7", "Folders", "Browse and open files in the allowed folders"),
        [Feature.Links] = ("\uE71B", "Links", "Open a link from the phone"),
        [Feature.ClipSend] = ("\uE77F", "Send to the clipboard", "Put text from the phone on this PC's clipboard"),
        [Feature.ClipGet] = ("\uE8C8", "Get the clipboard", "Copy this PC's clipboard to the phone"),
        [Feature.Screenshot] = ("\uE722", "Screenshots", "Send a picture of this PC's screen to the phone"),
        [Feature.Laser] = ("\uE7C9", "Laser and pen", "Point and draw on this PC's screen"),
        [Feature.Brightness] = ("\uE706", "Brightness", "Change the screen brightness"),
        [Feature.Sound] = ("\uE767", "Sound", "Volume of each app and the sound output"),
        [Feature.Mic] = ("\uE720", "Microphone", "Mute and unmute the microphone"),
        [Feature.Ring] = ("\uEA8F", "Ring the phone", "Make the phone ring from this PC"),
    };

    /// <summary>A switch per feature, then the allowed folders and the PC commands; two columns when wide.</summary>
    public static UIElement Allowed(Scenario S, double width, Action<string> go)
    {
        bool narrow = width < 700;
        // Feature.All sets the order of the switches.
        var rows = Feature.All.Select(key =>
        {
            // Every key in Feature.All needs an entry in FeatureRows; a missing one throws
            // KeyNotFoundException here.
            var (glyph, title, line) = FeatureRows[key];
            // The switch takes its state from S.Settings, and a change goes only to S.Do.SetAllow.
            // Ui.SwitchRow must keep the texts in a Panel as its second child, or the cast below
            // throws.
            var row = Ui.SwitchRow(glyph, title, line, S.Settings.IsAllowed(key), changed: on => S.Do.SetAllow(key, on));
            // The line wraps rather than runs under the switch in a narrow column.
            foreach (var t in ((Panel)row.Children[1]).Children.OfType<TextBlock>()) t.TextWrapping = TextWrapping.Wrap;
            return row;
        }).ToArray();
        UIElement switches;
        if (narrow) switches = Ui.Col(0, rows);
        else
        {
            // Down the first column, then the second.
            int half = (rows.Length + 1) / 2;
            // The half rounds up, so an odd row goes in the first column: 17 rows give 9 on the
            // left and 8 on the right.
            switches = TwoColumns(Ui.Col(0, rows[..half]), Ui.Col(0, rows[half..]));
        }

        var folders = Ui.Col(0, Ui.T("Allowed folders", "Strong", 16),
            Wrapped(Ui.T("Phones can browse and open files in these folders only.", "Muted")).M(0, 2, 0, 8));
        // Each lambda captures its own f, since a foreach variable is new on every pass, so each
        // button removes its own folder.
        foreach (var f in S.Settings.Folders)
            folders.Children.Add(ItemRow("\uE8B7", Wrapped(Ui.T(f)), "Remove " + f, () => S.Do.RemoveFolder(f)));
        if (S.Settings.Folders.Count == 0) folders.Children.Add(Ui.T("No folders yet.", "Muted"));
        var addFolder = Said(Ui.Btn("Add folder", "Btn", "\uE710", S.Do.AddFolder), "Add folder");
        addFolder.HorizontalAlignment = HorizontalAlignment.Left;
        folders.Children.Add(addFolder.M(0, 12, 0, 0));

        var commands = Ui.Col(0, Ui.T("PC commands", "Strong", 16),
            Wrapped(Ui.T("Phones can run these from My buttons. Nothing else on this PC can be run.", "Muted")).M(0, 2, 0, 8));
        foreach (var c in S.Settings.Commands)
        {
            // Any kind not listed here, a new one included, shows as Program.
            var (glyph, kind) = c.Kind switch
            {
                CommandKind.Script => ("\uE943", "Script"),
                CommandKind.Folder => ("\uE8B7", "Folder"),
                CommandKind.Website => ("\uE774", "Website"),
                _ => ("\uE756", "Program"),
            };
            commands.Children.Add(ItemRow(glyph, Ui.Col(2, Ui.Row(Ui.T(c.Name, "Strong"), Mid(Ui.Chip(kind, "Muted", "SoftLine")).M(8, 0, 0, 0)),
                Wrapped(Ui.T(c.Target, "Muted"))), "Remove " + c.Name, () => S.Do.RemoveCommand(c.Id)));
        }
        if (S.Settings.Commands.Count == 0) commands.Children.Add(Ui.T("No commands yet.", "Muted"));
        var addCommand = Said(Ui.Btn("Add command", "Btn", "\uE710", () => go("addcmd")), "Add command");
        addCommand.HorizontalAlignment = HorizontalAlignment.Left;
        commands.Children.Add(addCommand.M(0, 12, 0, 0));

        return Scrolled(Ui.Col(0, Ui.T("What phones can do", "Hero"),
            Wrapped(Ui.T("Paired phones can only do what is switched on here.", "Muted")).M(0, 4, 0, 0),
            Ui.Card(switches).M(0, 20, 0, 0),
            (narrow ? (FrameworkElement)Ui.Col(16, Ui.Card(folders), Ui.Card(commands)) : TwoColumns(Ui.Card(folders), Ui.Card(commands))).M(0, 16, 0, 0)), 1100);
    }

    /// <summary>Two equal columns with a gap between them.</summary>
    static Grid TwoColumns(FrameworkElement a, FrameworkElement b)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        // There is a fixed 24 px gap between two star columns, so a and b share the remaining
        // width equally.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        // a stays in column 0, the default.
        Grid.SetColumn(b, 2);
        g.Children.Add(a); g.Children.Add(b);
        return g;
    }

    /// <summary>Icon, what the item is, and its Remove button, named for the item.</summary>
    static Grid ItemRow(string glyph, FrameworkElement what, string removeName, Action remove)
    {
        var g = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        // This 30 px icon column is the same width as the glyph column in ActivityRow.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        // The Auto column keeps the Remove button at full width while the text in the middle
        // column wraps.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Ui.Icon(glyph, 16, "Muted").M(0, 2, 0, 0);
        // With Top, the icon and the button stay level with the first line when the text wraps.
        icon.VerticalAlignment = VerticalAlignment.Top;
        g.Children.Add(icon);
        Grid.SetColumn(what, 1); g.Children.Add(what);
        var rm = Said(Ui.Btn("Remove", "Link", null, remove), removeName).M(12, 0, 0, 0);
        rm.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(rm, 2); g.Children.Add(rm);
        return g;
    }
}
