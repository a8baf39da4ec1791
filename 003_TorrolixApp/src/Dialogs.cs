/*
 * Builds and shows modal dialogs that confirm removing a phone or clearing its activity, or
 * collect a new PC command. Each entry point builds its content as a StackPanel and hands it to
 * Shell, which wraps it in a fixed-width window that grows to the content's height. It then blocks
 * on ShowDialog. Button callbacks write to captured locals (yes, result) and close the window, and
 * the caller reads those locals after ShowDialog returns. The window variable starts as null and
 * is assigned only after the content exists, which works because the callbacks cannot run until
 * the dialog is shown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Torrolix.App;

/// <summary>
/// The custom dialogs: remove a phone, clear a phone's activity, add a PC command.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// A small fixed-size window holding one body, as tall as its content.
    /// </summary>
    private static System.Windows.Window Shell(string title, UIElement body, double width, Window owner)
    {
        // The title goes through Loc.Tr, so callers pass untranslated text. With no owner, the
        // window centres on the screen instead of over the owner.
        var w = new System.Windows.Window
        {
            Title = Loc.Tr(title),
            Width = width,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
            Owner = owner,
        };
        // SetResourceReference makes the brush follow the resource if it is replaced, for example
        // on a theme change, while the dialog is open.
        w.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        w.FontFamily = (FontFamily)System.Windows.Application.Current.FindResource("UiFont");
        if (Loc.Arabic) w.FlowDirection = System.Windows.FlowDirection.RightToLeft;

        // LayoutTransform, unlike RenderTransform, scales the space the card takes in layout.
        // SizeToContent therefore grows the height with the text, while the fixed width leaves
        // less unscaled room: at scale 1.25, roughly 80% of the width is left for wrapping.
        var card = new Border { Padding = new Thickness(24), Child = body };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        // Follow Settings' text size here too.
        if (Theme.TextScale > 1.0)
            card.LayoutTransform = new ScaleTransform(Theme.TextScale, Theme.TextScale);
        w.Content = card;
        return w;
    }

    /// <summary>Returns true only if the user actually confirmed.</summary>
    public static bool Remove(Phone p, Window owner)
        => Confirm("Remove " + p.Name + "?", "It won't be able to control this PC. To use it again, scan the code on Add a phone. Its activity on this PC is deleted too.",
            "Remove phone", "Remove phone", owner);

    /// <summary>
    /// The owner is the main window, but Confirm drops it when that window is not visible.
    /// </summary>
    public static bool ConfirmClear(Phone p)
        => Confirm("Clear the activity of " + p.Name + "?", "The list of what this phone did on this PC is deleted. The phone stays paired.",
            "Clear activity", "Clear activity", Application.Current.MainWindow);

    /// <summary>Ask before doing anything destructive, with the destructive choice offered as such.</summary>
    private static bool Confirm(string title, string body, string action, string windowTitle, Window owner)
    {
        System.Windows.Window w = null;
        // Stays false if the dialog is closed any way other than the action button, including the
        // title-bar close.
        bool yes = false;
        // Both lambdas capture w, which is still null here; they run only after the assignment on
        // the next line.
        var content = Build(title, body, action, () => { yes = true; w.Close(); }, () => w.Close());
        // A hidden owner is replaced by null, so the dialog centres on the screen instead.
        w = Shell(windowTitle, content, 460, owner?.IsVisible == true ? owner : null);
        // Blocks until the window closes; the yes callback sets yes before closing, so the value
        // is final here.
        w.ShowDialog();
        return yes;
    }

    /// <summary>The confirmation's body.</summary>
    public static StackPanel Build(string title, string body, string action, Action yes, Action no)
    {
        var stack = new StackPanel();
        var hero = Ui.T(title, "Hero");
        hero.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(hero);
        var msg = Ui.T(body, "Muted");
        msg.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(Ui.M(msg, 0, 8, 0, 20));

        // The destructive action comes first and Cancel second; the casts below rely on Cancel
        // being the row's second child.
        var row = Ui.Row(Ui.Btn(action, "Danger", "", yes), Ui.M(Ui.Btn("Cancel", "Primary", null, no), 8, 0, 0, 0));
        row.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        // Enter and Escape both land on Cancel, and a keyboard-only user can finish the dialog.
        ((Button)row.Children[1]).IsDefault = true;
        ((Button)row.Children[1]).IsCancel = true;
        stack.Children.Add(row);
        return stack;
    }

    /// <summary>
    /// New command. Kind first, because it changes what the file picker offers and what the label
    /// above the field says. Returns null if cancelled.
    /// </summary>
    public static Remote.PcCommand AddCommand(Window owner)
    {
        System.Windows.Window w = null;
        Remote.PcCommand result = null;

        var stack = new StackPanel();
        stack.Children.Add(Ui.T("Add a PC command", "Hero"));
        stack.Children.Add(Ui.M(Ui.T("Phones can run it from My buttons. Nothing else on this PC can be run.", "Muted"), 0, 6, 0, 16));

        stack.Children.Add(Ui.T("What it opens", "Strong"));
        var kindRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 12) };
        // One RadioButton per kind, all in one group, so exactly one stays checked; the First
        // calls below depend on that.
        var radios = new System.Collections.Generic.Dictionary<Remote.CommandKind, RadioButton>();
        foreach (var (label, kind) in new[] { ("Program", Remote.CommandKind.Program), ("Script", Remote.CommandKind.Script),
                                              ("Folder", Remote.CommandKind.Folder), ("Website", Remote.CommandKind.Website) })
        {
            // Program starts checked before the Checked handlers are attached, which is why the
            // field label starts as "File" rather than being set by a handler.
            var r = new RadioButton { Content = Loc.Tr(label), IsChecked = kind == Remote.CommandKind.Program, GroupName = "kind", Style = Ui.S("Choice") };
            radios[kind] = r;
            kindRow.Children.Add(r);
        }
        stack.Children.Add(kindRow);

        TextBlock fileLabel = Ui.T("File", "Strong");
        stack.Children.Add(fileLabel);
        var row = new Grid { Margin = new Thickness(0, 6, 0, 12) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        var path = new TextBox();
        AutomationProperties.SetName(path, Loc.Tr("File"));
        var name = new TextBox { Margin = new Thickness(0, 6, 0, 8) };
        AutomationProperties.SetName(name, Loc.Tr("Name on the phone"));
        var br = Ui.Btn("Browse…", "Btn", null, () =>
        {
            string chosen = null;
            // The kind is read at click time, so the picker follows the current radio choice.
            var kind = radios.First(kv => kv.Value.IsChecked == true).Key;
            if (kind == Remote.CommandKind.Folder)
            {
                using var dlg = new System.Windows.Forms.FolderBrowserDialog();
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) chosen = dlg.SelectedPath;
            }
            else
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = kind == Remote.CommandKind.Script ? "Scripts|*.ps1;*.bat;*.cmd"
                                                               : "Programs|*.exe;*.lnk;*.bat;*.cmd|All files|*.*",
                };
                // Passing w as the owner keeps the file dialog modal over this dialog.
                if (dlg.ShowDialog(w) == true) chosen = dlg.FileName;
            }
            if (chosen == null) return;
            path.Text = chosen;
            // The name is filled in only while it is empty, so a name the user typed is never
            // overwritten by a later browse.
            if (name.Text.Length == 0)
            {
                // Trailing backslashes are trimmed so a folder path like D:\Work\ yields "Work". A
                // file like C:\Tools\App.exe yields "App". When nothing remains, the full path is
                // used.
                var leaf = System.IO.Path.GetFileNameWithoutExtension(chosen.TrimEnd('\\'));
                name.Text = string.IsNullOrEmpty(leaf) ? chosen : leaf;
            }
        });
        br.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(path);
        Grid.SetColumn(br, 1);
        row.Children.Add(br);
        stack.Children.Add(row);

        foreach (var kv in radios)
        {
            // Each handler keeps its own kind, so switching to Website hides Browse and relabels
            // the field "Web address".
            var kind = kv.Key;
            kv.Value.Checked += (_, _) =>
            {
                fileLabel.Text = Loc.Tr(kind == Remote.CommandKind.Website ? "Web address"
                               : kind == Remote.CommandKind.Folder ? "Folder" : "File");
                br.Visibility = kind == Remote.CommandKind.Website ? Visibility.Collapsed : Visibility.Visible;
                // The screen-reader name of the path box is kept equal to the visible label.
                AutomationProperties.SetName(path, fileLabel.Text);
            };
        }

        stack.Children.Add(Ui.T("Name on the phone", "Strong"));
        stack.Children.Add(name);
        // Stays collapsed until a Save attempt fails validation.
        var err = Ui.T("", "Body", 13, fg: "Error");
        err.Visibility = Visibility.Collapsed;
        err.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(Ui.M(err, 0, 0, 0, 8));

        // Say up front how scripts are run.
        var note = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
        var warn = Ui.Icon("\uE946", 14, "Muted");
        warn.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        warn.Margin = new Thickness(0, 3, 8, 0);
        DockPanel.SetDock(warn, System.Windows.Controls.Dock.Left);
        note.Children.Add(warn);
        var warnText = Ui.T("Scripts run as you, in a hidden window, with no extra options from the phone.", "Muted");
        warnText.TextWrapping = TextWrapping.Wrap;
        note.Children.Add(warnText);
        stack.Children.Add(note);

        var acts = Ui.Row(Ui.Btn("Save", "Primary", null, () =>
        {
            var kind = radios.First(kv => kv.Value.IsChecked == true).Key;
            var p = path.Text.Trim();
            var nm = name.Text.Trim();
            string problem = p.Length == 0 ? "Choose what it opens."
                           : nm.Length == 0 ? "Give it a name for the phone."
                           : (kind == Remote.CommandKind.Website)
                               && !(System.Uri.TryCreate(p.Contains("://") ? p : "https://" + p, System.UriKind.Absolute, out var u)
                                    && (u.Scheme == "http" || u.Scheme == "https")) ? "Enter a web address."
                           : (kind == Remote.CommandKind.Folder && !System.IO.Directory.Exists(p)) ? "That folder doesn't exist."
                           : ((kind == Remote.CommandKind.Program || kind == Remote.CommandKind.Script) && !System.IO.File.Exists(p)) ? "That file doesn't exist."
                           : null;
            if (problem != null) { err.Text = Loc.Tr(problem); err.Visibility = Visibility.Visible; return; }
            if (kind == Remote.CommandKind.Website && !p.Contains("://")) p = "https://" + p;
            // The id is the first 8 hex digits of a new GUID in "N" format (32 digits, no
            // hyphens).
            result = new Remote.PcCommand(System.Guid.NewGuid().ToString("N")[..8], nm, kind, p);
            // result is set only on a valid save; Cancel or closing the window returns null.
            w.Close();
        }), Ui.M(Ui.Btn("Cancel", "Btn", null, () => w.Close()), 8, 0, 0, 0));
        acts.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        ((Button)acts.Children[0]).IsDefault = true;
        ((Button)acts.Children[1]).IsCancel = true;
        stack.Children.Add(acts);

        // The window is created only after all callbacks referencing w exist.
        w = Shell("Add command", stack, 520, owner);
        w.ShowDialog();
        return result;
    }
}
