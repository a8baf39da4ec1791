using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Torrolix.App;

/// Torrolix's own look, not the OS's. Colors resolve from theme resources so a change
/// to a role is one edit, not a sweep across every page.
public static class Theme
{
    /// Whether the active theme is the dark variant.
    public static bool IsDark { get; private set; }
    /// <summary>
    /// True only while the high-contrast dress is applied; Apply resets it to false, so the two
    /// dresses never overlap.
    /// </summary>
    public static bool IsHighContrast { get; private set; }

    /// The variant the app currently draws from; the built-in baseline until another
    /// one is applied.
    public static Variant Current { get; private set; } = PalmRest;

    /// The built-in baseline still referenced from other files as `Theme.PalmRest`.
    public static Variant PalmRest => new(
        "a-palm-rest", "A · Palm Rest (matches the phone)",
        new Dictionary<string, (string, string)>
        {
            ["Bg"]        = ("#E6E9ED", "#17191C"),
            ["Nav"]       = ("#DDE1E6", "#1C1F23"),
            ["Surface"]   = ("#F7F8FA", "#202328"),
            ["Raised"]    = ("#FFFFFF", "#2A2E34"),
            ["Ink"]       = ("#15181C", "#ECEEF2"),
            ["Muted"]     = ("#4D5560", "#A3ABB6"),
            ["Line"]      = ("#C3C9D1", "#363B43"),
            ["SoftLine"]  = ("#D6DBE1", "#2B3037"),
            ["Primary"]   = ("#0E6B58", "#46D1AE"),
            ["OnPrimary"] = ("#FFFFFF", "#04231B"),
            ["PrimarySoft"] = ("#D3E9E3", "#173B33"),
            ["Ok"]        = ("#12A465", "#2FE08F"),
            ["Warn"]      = ("#A85800", "#F0A43A"),
            ["WarnBg"]    = ("#FFF1DC", "#3A2A10"),
            ["Error"]     = ("#C4352B", "#FF7A6E"),
            ["ErrorBg"]   = ("#FDE8E6", "#3D1714"),
            ["Pad"]       = ("#E8EBEF", "#0F1114"),
            ["PadEdge"]   = ("#AEB6C0", "#2E333A"),
            ["PhoneBody"] = ("#2A2E34", "#0B0C0E"),
            // Field borders and checkbox strokes, tinted toward ink.
            ["InputLine"] = ("#747D88", "#757D89"),
            ["Hover"]     = ("#0F15181C", "#14FFFFFF"),
            ["Pressed"]   = ("#1F15181C", "#24FFFFFF"),
            ["Focus"]     = ("#15181C", "#ECEEF2"),
        },
        BtnRadius: 6, CardRadius: 10, NavRadius: 6, RowPad: 9,
        NavFilled: true, LedGlow: true,
        Source: "design/DESIGN.md Palm Rest tokens (phone app, owner-approved 2026-11-17)");

    /// The high-contrast dress, decided in code from the system colors. The "aquatic"
    /// simulation substitutes a fixed dark palette for the system colors.
    public static void ApplyHighContrast(string? sim = null)
    {
        // Parses "#RRGGBB" or "#AARRGGBB" text; a malformed string throws rather than falling
        // back.
        Color C(string h) => (Color)ColorConverter.ConvertFromString(h);
        var r = Application.Current.Resources;
        Color bg = SystemColors.WindowColor;
        Color ink = SystemColors.WindowTextColor;
        Color accent = SystemColors.HighlightColor;
        Color disabled = SystemColors.GrayTextColor;
        Color control = SystemColors.ControlColor;
        Color focus = SystemColors.HotTrackColor;
        // Any other value, including null, keeps the live system colors.
        if (sim == "aquatic")
        {
            bg = C("#202020");
            ink = C("#FFFFFF");
            accent = C("#8EE3F0");
            disabled = C("#A6A6A6");
            control = C("#202020");
            focus = C("#75E9FC");
        }
        // Only the aquatic simulation counts as dark; a real system high-contrast theme is treated
        // as light here even when its window color is black.
        IsDark = sim == "aquatic";
        IsHighContrast = true;
        // Every role the variants define is overwritten, so no light or dark brush survives from a
        // previous Apply.
        var roles = new Dictionary<string, Color>
        {
            ["Bg"] = bg, ["Nav"] = bg, ["Surface"] = bg, ["Raised"] = control,
            ["Ink"] = ink, ["Muted"] = ink, ["Line"] = ink, ["SoftLine"] = disabled,
            ["Primary"] = focus, ["OnPrimary"] = bg, ["PrimarySoft"] = bg,
            ["Ok"] = ink, ["Warn"] = ink, ["WarnBg"] = bg,
            ["Error"] = ink, ["ErrorBg"] = bg, ["Pad"] = bg, ["PadEdge"] = ink,
            ["PhoneBody"] = ink, ["InputLine"] = ink,
            ["Hover"]   = Color.FromArgb(51, accent.R, accent.G, accent.B),
            ["Pressed"] = Color.FromArgb(89, accent.R, accent.G, accent.B),
            ["Focus"] = focus,
        };
        foreach (var (name, col) in roles)
        {
            r[name + "Color"] = col;
            var b = new SolidColorBrush(col);
            // Frozen brushes are read-only and usable from any thread, and cheaper for WPF to
            // track.
            b.Freeze();
            r[name + "Brush"] = b;
        }
        // Square-ish corners for every variant; the variant's own radii are ignored while high
        // contrast is on.
        r["BtnRadius"] = new CornerRadius(2);
        r["CardRadius"] = new CornerRadius(2);
        r["NavRadius"] = new CornerRadius(2);
        // Keeps the rest of Current as it was but turns the LED glow off; a later Apply replaces
        // Current and restores the variant's glow.
        Current = Current with { LedGlow = false };
    }

    /// Text size multiplier. Read the live value; never cache it.
    public static double TextScale { get; set; } = 1.0;

    /// Windows' own verdict on light/dark for apps: the `AppsUseLightTheme` DWORD at
    /// HKCU\...\Personalize. Unset or unreadable reads as light.
    public static bool WindowsIsDark
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // Only a stored 0 means dark; a missing key, a missing value or a non-integer
                // value all read as light.
                return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
            }
            catch (Exception) { return false; }
        }
    }

    /// Applies the light or dark side of the given variant (or the built-in baseline)
    /// to the application resources.
    public static void Apply(bool dark, Variant? v = null)
    {
        IsDark = dark;
        IsHighContrast = false;
        // Passing null resets to a fresh baseline instead of reapplying whatever variant was
        // current.
        if (v is not null) Current = v;
        else Current = PalmRest;
        var r = Application.Current.Resources;
        foreach (var (name, col) in Current.Roles)
        {
            // Each role picks one side of its pair; an eight-digit value such as "#0F15181C"
            // carries alpha first, so Hover and Pressed are translucent overlays.
            var c = (Color)ColorConverter.ConvertFromString(dark ? col.Dark : col.Light);
            r[name + "Color"] = c;
            var b = new SolidColorBrush(c);
            b.Freeze();
            r[name + "Brush"] = b;
        }
        // These radii are written after the colors, so a high-contrast corner radius of 2 never
        // lingers.
        r["BtnRadius"] = new CornerRadius(Current.BtnRadius);
        r["CardRadius"] = new CornerRadius(Current.CardRadius);
        r["NavRadius"] = new CornerRadius(Current.NavRadius);
    }
}
