using System.Text.Json;
using PhoneLink.Core;
using Torrolix.Remote;

namespace Tests.Remote;

public sealed class RemoteTests : IAsyncLifetime
{
    /// <summary>
    /// A new rig for every test, since xUnit creates a new instance of the class per test.
    /// </summary>
    readonly RemoteRig _rig = new();
    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await _rig.DisposeAsync();

    static string Result(JsonElement r) => r.GetProperty("result").GetString()!;
    static string? Reason(JsonElement r) => r.GetProperty("reason").GetString();
    /// <summary>
    /// TrimEnd drops the '\r' of Windows line endings so whole lines compare exactly.
    /// </summary>
    int Count(string line) => _rig.Out.Split('\n').Count(l => l.TrimEnd() == line);

    [Fact]
    public async Task A_command_returns_its_data_and_is_logged()
    {
        await using var phone = await _rig.Phone();
        var r = await phone.Cmd("volume.set", ("level", 30));
        Assert.Equal("done", Result(r));
        Assert.Equal(30, r.GetProperty("data").GetProperty("level").GetInt32());
        // Activity lists newest first; [0] is this command.
        Assert.Equal("PC volume", _rig.Module.Activity.Get(phone.Fingerprint)[0].What);
    }

    [Fact]
    public async Task Pause_a_switched_off_feature_and_an_unknown_command_are_refused()
    {
        await using var phone = await _rig.Phone();
        _rig.Module.SetPaused(true);
        Assert.Equal("paused", Reason(await phone.Cmd("clip.set", ("text", "x"))));
        Assert.Equal("Refused · paused", _rig.Module.Activity.Get(phone.Fingerprint)[0].ResultText);

        _rig.Module.SetPaused(false);
        _rig.Settings.Allow[Feature.ClipSend] = false;
        // Settings are changed in place, then the module is told.
        _rig.Module.SettingsChanged();
        Assert.Equal("notAllowed", Reason(await phone.Cmd("clip.set", ("text", "x"))));
        // The refused clip.set left the clipboard empty.
        Assert.Equal("", _rig.Pc.GetClipboard());

        var unknown = await phone.Cmd("format.disk");
        Assert.Equal(("failed", "badRequest"), (Result(unknown), Reason(unknown)));
    }

    [Fact]
    public async Task Shut_down_waits_for_the_notice_and_cancel_busy_or_a_dropped_link_stop_it()
    {
        await using var phone = await _rig.Phone();
        var first = phone.Cmd("power", ("action", "shutdown"));
        // The first shutdown stays pending while its notice shows, so the restart is refused as
        // busy.
        await RemoteRig.Until(() => _rig.Module.PowerNoticeShowing);
        Assert.Equal("busy", Reason(await phone.Cmd("power", ("action", "restart"))));
        Assert.Equal("done", Result(await phone.Cmd("power.cancel")));
        // The first command's result arrives only after the cancel, as "cancelled".
        Assert.Equal("cancelled", Result(await first));

        var second = phone.Cmd("power", ("action", "shutdown"));
        await RemoteRig.Until(() => _rig.Module.PowerNoticeShowing);
        // Nothing reaches the PC while the notice shows and the fake clock has not moved.
        Assert.Equal(0, Count("PC: power Shutdown"));
        // Only moving the fake clock ends the notice and lets the shutdown through.
        await _rig.Advance(() => second.IsCompleted);
        Assert.Equal("done", Result(await second));
        Assert.Equal(1, Count("PC: power Shutdown"));

        _ = phone.Cmd("power", ("action", "shutdown"));
        await RemoteRig.Until(() => _rig.Module.PowerNoticeShowing);
        // Dropping the link while the notice shows stops the shutdown, so the count stays at 1.
        await phone.Conn.DisposeAsync();
        await RemoteRig.Until(() => !_rig.Module.PowerNoticeShowing);
        Assert.Equal(1, Count("PC: power Shutdown"));
    }

    [Fact]
    public async Task Sleep_timer_starts_cancels_and_fires()
    {
        await using var phone = await _rig.Phone();
        var r = await phone.Cmd("timer.start", ("minutes", 5));
        // endsAt is Unix milliseconds of the fake now plus 5 minutes.
        Assert.Equal((_rig.Time.GetUtcNow() + TimeSpan.FromMinutes(5)).ToUnixTimeMilliseconds(),
            r.GetProperty("data").GetProperty("endsAt").GetInt64());
        // With no action given, the timer sleeps the PC.
        Assert.Equal(PowerAction.Sleep, _rig.Module.CurrentTimer!.Action);
        await phone.Cmd("timer.cancel");
        Assert.Null(_rig.Module.CurrentTimer);

        await phone.Cmd("timer.start", ("minutes", 1));
        await _rig.Advance(() => Count("PC: power Sleep") == 1);
        Assert.Null(_rig.Module.CurrentTimer);
    }

    [Fact]
    public async Task Files_stay_inside_the_allowed_folders()
    {
        var share = Directory.CreateDirectory(Path.Combine(_rig.Dir, "share")).FullName;
        var secret = Directory.CreateDirectory(Path.Combine(_rig.Dir, "secret")).FullName;
        File.WriteAllText(Path.Combine(share, "notes.txt"), "hi");
        File.WriteAllText(Path.Combine(share, "setup.exe"), "MZ");
        // The link points outside the shared folder, so browsing through it must be refused.
        Directory.CreateSymbolicLink(Path.Combine(share, "escape"), secret);
        _rig.Settings.Folders.Add(share);
        await using var phone = await _rig.Phone();

        var inside = await phone.Cmd("folders.browse", ("path", share));
        Assert.Contains(inside.GetProperty("data").GetProperty("entries").EnumerateArray(), e => e.GetProperty("name").GetString() == "notes.txt");
        Assert.Equal("badRequest", Reason(await phone.Cmd("folders.browse", ("path", secret))));
        Assert.Equal("badRequest", Reason(await phone.Cmd("folders.browse", ("path", Path.Combine(share, "escape")))));
        // An .exe is refused even inside an allowed folder.
        Assert.Equal("badRequest", Reason(await phone.Cmd("files.open", ("path", Path.Combine(share, "setup.exe")))));
        Assert.Equal("done", Result(await phone.Cmd("files.open", ("path", Path.Combine(share, "notes.txt")))));
    }

    [Fact]
    public async Task Input_frames_reach_the_sink_and_release_all_lifts_only_what_is_held()
    {
        await using var phone = await _rig.Phone();
        await using var input = await phone.Input();
        // Two big-endian 16-bit values: 0,10 is 10 and 0xFF,0xFC is -4 as a signed value.
        await input.SendAsync(2, InputFrame.Move, new byte[] { 0, 10, 0xFF, 0xFC });
        await input.SendAsync(2, InputFrame.Key, new byte[] { 0, 66, 1, 0 });
        await input.SendAsync(2, InputFrame.Key, new byte[] { 0, 66, 0, 0 });
        await input.SendAsync(2, InputFrame.Key, new byte[] { 0, 65, 1, 0 });
        await input.SendAsync(2, InputFrame.Button, new byte[] { 1, 1 });
        await input.SendAsync(2, InputFrame.ReleaseAll, ReadOnlyMemory<byte>.Empty);
        // Seven calls are five frames plus two releases; key 66 was already up, so release-all
        // lifts only key 65 and the left button.
        await RemoteRig.Until(() => _rig.Sink.Calls.Count == 7);
        Assert.Equal(["move 10,-4", "key 66 down", "key 66 up", "key 65 down", "Left down"], _rig.Sink.Calls.Take(5));
        // The two releases come in no fixed order, so both sides are sorted.
        Assert.Equal(new[] { "key 65 up", "Left up" }.Order(), _rig.Sink.Calls.Skip(5).Order());

        await input.SendAsync(2, InputFrame.Text, "blocked"u8.ToArray());
        await phone.WaitFor(m => LinkConnection.TypeOf(m) == "remote.blocked");
    }

    [Fact]
    public async Task Laser_points_count_only_from_the_phone_that_owns_the_laser()
    {
        await using var owner = await _rig.Phone("owner");
        await using var other = await _rig.Phone("other");
        await owner.Cmd("laser.start");
        await using (var input = await other.Input())
            await input.SendAsync(2, InputFrame.Laser, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 1 });
        await using (var input = await owner.Input())
            await input.SendAsync(2, InputFrame.Laser, new byte[] { 0x80, 0x00, 0, 0, 1 });
        await RemoteRig.Until(() => _rig.Out.Contains("PC laser: op 1 at 0.5,0"));
        Assert.DoesNotContain("op 1 at 1,1", _rig.Out);
    }

    [Fact]
    public async Task Auto_lock_fires_when_the_last_phone_has_gone_and_not_when_it_came_back()
    {
        _rig.Settings.AutoLockMinutes = 1;
        // The only phone connects and leaves, which starts the auto-lock countdown.
        await (await _rig.Phone()).DisposeAsync();
        await RemoteRig.Until(() => _rig.Module.Connected.Count == 0);
        await using (var back = await _rig.Phone())
        {
            // The fake clock runs more than 3 minutes past real time, well beyond the 1-minute
            // lock, while a phone is back; no lock must fire.
            await _rig.Advance(() => _rig.Time.GetUtcNow() > DateTimeOffset.UtcNow.AddMinutes(3));
            Assert.Equal(0, Count("PC: power Lock"));
        }
        // Once that phone is gone too, the lock fires exactly once.
        await _rig.Advance(() => Count("PC: power Lock") == 1);
        Assert.Contains("PC notice: AutoLocked phone", _rig.Out);
    }

    [Fact]
    public async Task Activity_and_settings_survive_a_reload()
    {
        await using (var phone = await _rig.Phone())
        {
            await phone.Cmd("clip.set", ("text", "hello"));
            var log = new ActivityStore(Path.Combine(_rig.Dir, "activity")).Get(phone.Fingerprint);
            Assert.Equal(["Sent to clipboard", "Connected"], log.Select(e => e.What));
        }

        var path = Path.Combine(_rig.Dir, "settings.json");
        _rig.Settings.Allow[Feature.Input] = false;
        // Load must fill in a missing feature as allowed.
        _rig.Settings.Allow.Remove(Feature.Ring);   // a file from before "ring" existed
        _rig.Settings.Save(path);
        var loaded = RemoteSettings.Load(path);
        Assert.False(loaded.IsAllowed(Feature.Input));
        Assert.True(loaded.Allow[Feature.Ring]);
    }
}
