/*
 * Builds Windows toast notifications for the PC through ToastContentBuilder and routes clicks on
 * them back to a Host. Show picks the text and buttons for each notice kind, and Text makes a
 * plain two-line toast; both tag the toast with a "do" argument and log a failure instead of
 * throwing. Hook attaches the activation handler, which reads that argument and, on the WPF UI
 * thread, either pauses control or opens the main window.
 */
using System;
using Microsoft.Toolkit.Uwp.Notifications;
using PhoneLink.Core;
using Torrolix.Remote;

namespace Torrolix.App;

/// <summary>
/// The toasts shown on the PC: the three notices, plain title-and-text toasts, and what clicking them does.
/// </summary>
public static class Notices
{
    public static void Show(NoticeKind kind, string phone, string? detail, Host host)
    {
        try
        {
            var b = new ToastContentBuilder();
            // A kind with no case here still shows a toast, with no text lines, because the Show
            // call sits after the switch.
            switch (kind)
            {
                case NoticeKind.Connected:
                    // Each button carries its own "do" value, which Hook's handler reads back as
                    // pause or open.
                    b.AddText(Loc.Tr(phone + " is controlling this PC"))
                     .AddText("Torrolix · " + (detail ?? "Wi‑Fi"))
                     .AddButton(new ToastButton().SetContent(Loc.Tr("Pause all phones")).AddArgument("do", "pause"))
                     .AddButton(new ToastButton().SetContent(Loc.Tr("Open Torrolix")).AddArgument("do", "open"));
                    break;
                case NoticeKind.Screenshot:
                    b.AddText(Loc.Tr(phone + " took a screenshot of this PC"))
                     .AddText(Loc.Tr("Torrolix · one picture, sent to the phone"));
                    break;
                case NoticeKind.AutoLocked:
                    b.AddText(Loc.Tr("Torrolix locked this PC"))
                     .AddText(Loc.Tr(phone + " left, so the PC locked by itself."));
                    break;
            }
            // Clicking the toast body sends do=open, so Hook's handler opens the main window.
            b.AddArgument("do", "open").Show();
        }
        catch (Exception ex) { PhoneLinkLog.Error("toast", ex); }
    }

    /// <summary>A plain toast with a title and one line of text.</summary>
    public static void Text(string title, string body)
    {
        try
        {
            new ToastContentBuilder()
                .AddText(Loc.Tr(title)).AddText(Loc.Tr(body))
                .AddArgument("do", "open")
                .Show();
        }
        catch (Exception ex) { PhoneLinkLog.Error("toast", ex); }
    }

    public static void Hook(Host host)
    {
        ToastNotificationManagerCompat.OnActivated += e =>
        {
            var a = ToastArguments.Parse(e.Argument);
            // An activation with no "do" argument is treated as open.
            string what = a.TryGetValue("do", out var v) ? v : "open";
            // Moves the work onto the WPF dispatcher before the host is touched, since the
            // toolkit's activation event is not raised on the UI thread.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Any value other than "pause" falls through to opening the main window.
                if (what == "pause") host.SetPaused(true);
                else host.OpenMain();
            });
        };
    }
}
