/*
 * Holds every value the window draws as one mutable object, plus static sample data. The
 * properties computed from it (Phones, NoPhones, Current, Live, FixProblem) are worked out from
 * the arrays each time they are read, so changing AllPhones, Selected or Checks changes them at
 * once. Sample fills a new Scenario with fixed phones, folders, commands and checks so a
 * screenshot comes out the same on every run. SampleChecks can also be called on its own to
 * rebuild the check list for a given address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torrolix.Remote;

namespace Torrolix.App;

/// <summary>
/// Everything the window draws, held as one state. Sample builds the fixed states used for screenshots.
/// </summary>
public sealed class Scenario
{
    /// <summary>
    /// Defaults to a NoActions instance until a caller assigns real actions.
    /// </summary>
    public IUiActions Do { get; set; } = new NoActions();

    /// <summary>
    /// Returns AllPhones as is; Filter is not applied here.
    /// </summary>
    public Phone[] Phones => AllPhones;
    /// <summary>The sample fleet for the screenshot, unfiltered.</summary>
    public Phone[] AllPhones { get; set; } = Array.Empty<Phone>();
    public bool NoPhones => AllPhones.Length == 0;

    public bool Paused { get; set; }
    public PairStep Pair { get; set; }
    public string PairPhone { get; set; } = "";
    public string PairCode { get; set; } = "";
    public string PairCodeRaw { get; set; } = "";
    public string PairFingerprint { get; set; } = "";
    public string PairUri { get; set; } = "";
    /// <summary>
    /// The default of 4.5 minutes reads as 4:30 until the next pairing code.
    /// </summary>
    public TimeSpan PairRenewsIn { get; set; } = TimeSpan.FromMinutes(4.5);
    public bool PairPcApproved { get; set; }

    /// <summary>
    /// May be out of range; Current clamps it rather than this setter.
    /// </summary>
    public int Selected { get; set; }
    /// <summary>
    /// The empty case returns null first because Math.Clamp would throw with a max of -1.
    /// Otherwise, for example, Selected 5 with two phones gives index 1, and -1 gives index 0.
    /// </summary>
    public Phone? Current => NoPhones ? null : AllPhones[Math.Clamp(Selected, 0, AllPhones.Length - 1)];
    /// <summary>
    /// The first connected phone in list order, or null when none is connected.
    /// </summary>
    public Phone? Live => AllPhones.FirstOrDefault(p => p.Connected);

    public int Filter { get; set; }
    /// <summary>
    /// Always falls in the same fixed month, and only d changes. The text is formatted as day,
    /// short month name and year in Loc.Culture.
    /// </summary>
    static string Day(int d) => new DateTime(2026, 11, d).ToString("d MMM yyyy", Loc.Culture);

    /// <summary>
    /// Starts as this machine's name; Sample replaces it with a fixed one.
    /// </summary>
    public string PcName { get; set; } = Environment.MachineName;
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public bool Listening { get; set; }
    public RemoteSettings Settings { get; set; } = new();
    public bool Checking { get; set; }
    public Check[] Checks { get; set; } = Array.Empty<Check>();
    /// <summary>
    /// True as soon as one check is not Ok; false when Checks is empty.
    /// </summary>
    public bool FixProblem => Checks.Any(c => !c.Ok);

    /// <summary>
    /// Two sample phones: one connected with a full activity list, one last seen yesterday.
    /// All dates are fixed so a screenshot looks the same on every run.
    /// </summary>
    public static readonly Phone[] SamplePhones =
    [
        new("Galaxy A52s", "Samsung SM-A528B", true, "Wi‑Fi + Bluetooth", "Now", true, "Paired " + Day(17), "Torrolix 0.2.0", "7F3A 91C2 0B5E 44D8",
            [
                new Activity("21:42", "\uE765", "Typed text", "Keyboard page", Result.Done, "Done"),
                new Activity("21:40", "\uE71D", "Opened an app", "Google Chrome", Result.Done, "Done", ActivityKind.FilesApps),
                new Activity("21:38", "\uE71B", "Sent a link", "youtube.com/watch?v=…", Result.Done, "Opened"),
                new Activity("21:31", "\uE767", "PC volume", "35%", Result.Done, "Done"),
                new Activity("21:20", "\uE7E8", "Shut down", "10 s notice shown", Result.Cancelled, "Cancelled at the PC", ActivityKind.Power),
                new Activity("21:05", "\uE722", "Screenshot", "1 picture to the phone", Result.Done, "Sent"),
                new Activity("20:58", "\uE8A5", "Recent file", "Q4 budget.xlsx", Result.Done, "Opened", ActivityKind.FilesApps),
                new Activity("20:50", "\uE8AB", "Window switcher", "Excel to the front", Result.Done, "Done", ActivityKind.FilesApps),
                new Activity("20:47", "\uE756", "PC command", "Back up photos (allowed)", Result.Done, "Done"),
                new Activity("20:30", "\uE77F", "Got PC clipboard", "38 characters", Result.Done, "Done"),
                new Activity("19:12", "\uE7E8", "Sign out", "while control was paused", Result.Refused, "Refused · paused", ActivityKind.Power),
                new Activity("19:09", "\uE756", "PC command", "Clean temp files (not allowed)", Result.Refused, "Not on the list"),
                new Activity("19:02", "\uE701", "Connected", "Wi‑Fi + Bluetooth · 192.168.1.34", Result.Info, "Connected"),
            ], "sample-a52s"),
        new("Galaxy Tab A7 Lite", "Samsung SM-T225N", false, "Wi‑Fi", Loc.Tr("Yesterday") + " 22:10", false, "Paired " + Day(18),
            "Torrolix 0.2.0", "C04D 2E19 88AF 6B30",
            [
                new Activity("22:10", "\uE701", "Disconnected", "Phone closed Torrolix", Result.Info, "Disconnected"),
                new Activity("21:55", "\uE768", "Media", "Play/pause", Result.Done, "Done"),
                new Activity("21:40", "\uE701", "Connected", "Wi‑Fi · 192.168.1.41", Result.Info, "Connected"),
            ], "sample-tab"),
    ];

    /// <summary>
    /// A believable setup for the screenshot: three folders, one command of each kind.
    /// </summary>
    public static Scenario Sample(bool noPhones = false, bool paused = false, PairStep pair = PairStep.Waiting, bool fixProblem = true, int selected = 0)
    {
        // With noPhones an empty array is used, so NoPhones is true and Current and Live are null.
        var s = new Scenario
        {
            AllPhones = noPhones ? [] : SamplePhones,
            Paused = paused, Pair = pair, Selected = selected,
            PcName = "DESKPC", Address = "192.168.1.20", Port = 47601, Listening = true,
            PairPhone = "Galaxy A52s", PairCode = "622 100", PairUri = "torrolix://pair?h=192.168.1.20:47601&id=Xk3vQ9aL0pR2sT7u&t=8F2kq0",
            PairRenewsIn = TimeSpan.FromSeconds(4 * 60 + 32),
        };
        // Adds three sample folders to this scenario's Settings.
        s.Settings.Folders.AddRange(["C:\\Users\\Sam\\Documents", "C:\\Users\\Sam\\Downloads", "D:\\Videos"]);
        // One command of each kind shown: a script, a folder and a website.
        s.Settings.Commands.AddRange([
            new PcCommand("c1", "Back up photos", Torrolix.Remote.CommandKind.Script, "D:\\Scripts\\backup-photos.ps1"),
            new("c2", "Open Projects", Torrolix.Remote.CommandKind.Folder, "D:\\Android Projects"),
            new("c3", "Family calendar", Torrolix.Remote.CommandKind.Website, "https://calendar.google.com")]);
        // Passes the same address the scenario shows, so the same-network check names this PC's
        // address.
        s.Checks = SampleChecks(fixProblem, s.Address);
        return s;
    }

    /// <summary>
    /// With problem true, two checks fail: the Public Wi-Fi check, which also gets the action label
    /// "Open network settings" and the key "network", and the discovery check. Every other check
    /// stays Ok, so FixProblem on the result matches problem.
    /// </summary>
    public static Check[] SampleChecks(bool problem, string address) =>
    [
        new(true, false, "Torrolix is running", "Started with Windows at 08:12."),
        new(true, false, "Ready for phones on port 47601", "Port 47600 is used by CamDock, so Torrolix took the next one. Phones find it by themselves."),
        new(!problem, false, problem ? "Your Wi‑Fi \"Home-5G\" is set to Public" : "Your Wi‑Fi \"Home-5G\" is Private",
            problem ? "Windows hides this PC from phones on Public networks. Set it to Private if this is your home or office Wi‑Fi." : "Phones on this Wi‑Fi can find this PC.",
            problem ? "Open network settings" : null, problem ? "network" : null),
        new(true, false, "Windows Firewall lets Torrolix in", "Allowed on private networks only."),
        new(true, true, "Phone and PC on the same network", "This PC is " + address + ". The phone must use the same Wi‑Fi (guest Wi‑Fi often blocks this)."),
        new(!problem, false, "Phones can find this PC", problem ? "Not yet: fix the step above first." : "Announcing DESKPC on the network."),
    ];
}
