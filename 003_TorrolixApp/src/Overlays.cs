using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Torrolix.Remote;

namespace Torrolix.App;

/// <summary>
/// What can sit over what is on the PC's screen: the power countdown, the small timer chip and the laser.
/// </summary>
public static class Overlays
{
    static PowerNotice? _notice;
    static TimerChip? _chip;
    static DispatcherTimer? _chipTick;
    static LaserOverlay? _laser;

    /// <summary>Whether a power count is on screen.</summary>
    public static bool PowerShowing => _notice != null;
    public static SleepTimer? Timer { get; private set; }

    /// <summary>Fired when the page should redraw because an overlay appeared or went away.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Counts down and returns true when the seconds are up, false if the notice's Cancel is clicked,
    /// the notice is closed (CloseAll) or <paramref name="ct"/> fires first.
    /// </summary>
    public static async Task<bool> PowerNotice(string phone, PowerAction action, int seconds, CancellationToken ct)
    {
        // Continuations run asynchronously, so the await never resumes inside a timer tick, a
        // Cancel click or the token callback.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first tick lowers the count, so 10 seconds gives ticks showing 9 down to 1, and the
        // tenth tick completes with true.
        int left = seconds;
        var n = new PowerNotice(phone, action, seconds, left);
        // TrySetResult keeps whichever outcome comes first: Cancel, the notice closing, the token
        // or the count reaching zero.
        n.CancelClicked += () => done.TrySetResult(false);
        n.Closed += (_, _) => done.TrySetResult(false);
        DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(1) };
        tick.Tick += (_, _) =>
        {
            if (--left <= 0) { done.TrySetResult(true); return; }
            n.SetLeft(left);
        };
        // The registration is disposed when the method returns, so a token cancelled later has no
        // effect.
        using var reg = ct.Register(() => done.TrySetResult(false));
        _notice = n;
        n.Show();
        tick.Start();
        Changed?.Invoke();
        // The finally stops the timer, closes the notice and clears _notice on every outcome, and
        // it raises Changed again for the redraw.
        try { return await done.Task; }
        finally { tick.Stop(); n.Close(); _notice = null; Changed?.Invoke(); }
    }

    /// <summary>
    /// Shows the chip for <paramref name="t"/>, or removes it when <paramref name="t"/> is null. The chip stays
    /// visible for its first five seconds and again once less than a minute is left.
    /// </summary>
    public static void ShowTimer(SleepTimer? t, Action cancel)
    {
        // Any earlier chip and its timer are removed first, so only one chip exists at a time and
        // a null t just clears it.
        Timer = t;
        _chipTick?.Stop();
        _chip?.Close();
        _chip = null;
        if (t != null)
        {
            _chip = new TimerChip(t, cancel);
            _chip.Show();
            // shownAt marks when the chip first appears; it stays visible during its first five
            // seconds after that.
            var shownAt = DateTime.UtcNow;
            _chipTick = new() { Interval = TimeSpan.FromSeconds(1) };
            _chipTick.Tick += (_, _) =>
            {
                // Guards against a tick that arrives after the chip was cleared.
                if (_chip == null) return;
                _chip.Tick();
                // Outside the first five seconds, the chip appears again only once under a minute
                // is left.
                bool want = DateTime.UtcNow - shownAt < TimeSpan.FromSeconds(5) || _chip.Remaining < TimeSpan.FromMinutes(1);
                if (want && !_chip.IsVisible) _chip.Show();
                else if (!want && _chip.IsVisible) _chip.Hide();
            };
            _chipTick.Start();
        }
        Changed?.Invoke();
    }

    public static void LaserStart(string phone, bool pen, Action endedAtPc)
    {
        // Starting again replaces the current laser instead of stacking a second one.
        _laser?.Close();
        _laser = new LaserOverlay(phone, pen);
        // Esc at the PC ends the laser and tells the caller.
        _laser.EscPressed += () => { LaserStop(); endedAtPc(); };
        _laser.Show();
    }
    /// <summary>
    /// Points are ignored when no laser is open.
    /// </summary>
    public static void LaserPoint(byte op, double x, double y) => _laser?.Point(op, x, y);
    public static void LaserStop() { _laser?.Close(); _laser = null; }

    public static void CloseAll()
    {
        LaserStop();
        _chipTick?.Stop();
        _chip?.Close();
        _chip = null;
        // _notice is not cleared here; closing it ends its countdown as cancelled, and the finally
        // in PowerNotice clears it.
        _notice?.Close();
    }
}
