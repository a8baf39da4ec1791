using System.Windows;
using System.Windows.Controls;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace Torrolix.App;

public static partial class Pages
{
    /// <summary>Pairing by S.Pair: the QR invite while waiting, the code to compare, then done.</summary>
    public static UIElement AddPhone(Scenario S, double width, Action<string> go)
    {
        // Below 700 px the QR code goes above the steps instead of beside them; Allowed and Phones
        // switch layout at the same width.
        bool narrow = width < 700;
        UIElement body;
        // Code and Done are checked before Listening, so a pairing that is under way or finished
        // still shows when S.Listening is false.
        if (S.Pair == PairStep.Code)
        {
            var code = Ui.T(S.PairCode, "Hero", 44, FontWeights.SemiBold);
            // The code's two groups keep their order in Arabic.
            code.FlowDirection = FlowDirection.LeftToRight;
            code.HorizontalAlignment = HorizontalAlignment.Left;
            // Tabular digits all have the same width, so the code is as wide whatever digits it
            // holds.
            code.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
            // Once the PC has approved, the buttons give way to a waiting line, so Confirm can't
            // be pressed a second time. Confirm passes S.PairCodeRaw with the fingerprint, not the
            // S.PairCode shown above.
            var act = S.PairPcApproved
                ? Ui.Row(Mid(Ui.Icon("\uE916", 16, "Muted")), Ui.T("Waiting for the phone to confirm…", "Muted").M(10, 0, 0, 0))
                : Ui.Row(Said(Ui.Btn("Confirm", "Primary", null, () => S.Do.AllowPairing(S.PairFingerprint, S.PairCodeRaw)), "Confirm"),
                    Said(Ui.Btn("Cancel", "Btn", null, S.Do.CancelPairing), "Cancel").M(8, 0, 0, 0));
            body = Ui.Col(10, Ui.Row(Mid(Ui.Icon("\uE8EA", 24, "Muted")), Ui.T(S.PairPhone, "Hero").M(10, 0, 0, 0)),
                Wrapped(Ui.T("Compare the code with the one on the phone. Confirm only if they match.", "Muted")),
                code, act.M(0, 10, 0, 0));
        }
        else if (S.Pair == PairStep.Done)
        {
            var phones = Said(Ui.Btn("Go to phones", "Primary", null, () => go("phones")), "Go to phones");
            phones.HorizontalAlignment = HorizontalAlignment.Left;
            body = Ui.Col(10, Ui.Row(Mid(Ui.Icon("\uE73E", 24, "Ok")), Ui.T(S.PairPhone + " is paired", "Hero").M(10, 0, 0, 0)),
                Wrapped(Ui.T("It can now control this PC. Choose what it may do in What phones can do.", "Muted")), phones.M(0, 10, 0, 0));
        }
        else if (!S.Listening)
        {
            var fix = Said(Ui.Btn("Fix connection", "Primary", null, () => go("fix")), "Fix connection");
            fix.HorizontalAlignment = HorizontalAlignment.Left;
            body = Ui.Col(10, Ui.Row(Mid(Ui.Icon("\uE7BA", 20, "Error")), Ui.T("Torrolix can't listen for phones", "Strong", 18).M(10, 0, 0, 0)),
                Wrapped(Ui.T("Phones can't reach this PC until this is fixed.", "Muted")), fix.M(0, 10, 0, 0));
        }
        else
        {
            // MainWindow.TickRenew finds this by its Name and rewrites it the same way each second.
            var renew = Ui.T("Waiting for a phone… code renews in " + Renew(S.PairRenewsIn), "Muted");
            renew.Name = "RenewText";
            var steps = Ui.Col(10, Ui.T("Scan the code with the phone", "Strong", 18),
                StepLine(1, "Open Torrolix on the phone."),
                StepLine(2, "Scan this code, or pick this PC in the list."),
                StepLine(3, "Compare the code on both screens and confirm."),
                Facts(("This PC", Ui.T(S.PcName)), ("Address", Ui.T(S.Address)), ("Port", Ui.T(S.Port.ToString()))).M(0, 14, 0, 0),
                Wrapped(renew).M(0, 14, 0, 0));
            var qr = Qr.Image(S.PairUri, 220);
            if (narrow) body = Ui.Col(20, qr, steps);
            else
            {
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition());
                // Top keeps the QR code at the head of the row rather than stretched to the height
                // of the steps column.
                qr.VerticalAlignment = VerticalAlignment.Top;
                g.Children.Add(qr);
                Grid.SetColumn(steps, 1);
                g.Children.Add(steps.M(32, 0, 0, 0));
                body = g;
            }
        }
        return Scrolled(Ui.Col(0, Ui.T("Add a phone", "Hero"),
            Wrapped(Ui.T("Pair a phone to use it as a remote for this PC.", "Muted")).M(0, 4, 0, 0),
            Ui.Card(body).M(0, 20, 0, 0)), 820);
    }

    /// <summary>A numbered step: the number in a chip, then the sentence.</summary>
    static DockPanel StepLine(int n, string text)
    {
        var d = new DockPanel();
        var num = Ui.Chip(n.ToString(), "Primary", "PrimarySoft").M(0, 0, 10, 0);
        // When the sentence wraps, the chip stays level with its first line.
        num.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(num, Dock.Left);
        d.Children.Add(num);
        // Added last, the text fills the width the chip leaves, because a DockPanel fills with its
        // last child.
        d.Children.Add(Wrapped(Ui.T(text)));
        return d;
    }
}
