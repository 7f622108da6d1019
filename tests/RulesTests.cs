/*
 * Unit tests for the core rules: which peers may connect, the wait after wrong guesses, the unlock
 * branches, adaptive stream quality, the release of held input, the guard over this program's own
 * processes, the pairing QR, local address ranking, the virtual display settings, the lid
 * scroller, audio framing and the start-with-Windows entry. Each test feeds literal values into
 * static helpers or small objects and checks exact results, so no server or socket is involved.
 * Only the last test touches the disk, through a temporary file behind RunKeyFile.
 */
using System.Net;
using System.Net.Sockets;
using RemoteLaptop.Core;

/// <summary>The rules the jobs rest on: addresses, rate limits, unlock, quality, input, the guard and the pairing QR.</summary>
public class RulesTests
{
    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.0.0.1", true)]
    [InlineData("172.15.0.1", false)]
    [InlineData("172.31.255.1", true)]
    [InlineData("192.168.1.1", true)]
    [InlineData("169.254.1.1", true)]
    [InlineData("100.64.0.1", true)]
    [InlineData("100.128.0.1", false)]
    [InlineData("8.8.8.8", false)]
    [InlineData("::ffff:192.168.1.1", true)]
    [InlineData("fd12::1", true)]
    [InlineData("fe80::1", true)]
    [InlineData("2001:db8::1", false)]
    public void Only_local_and_tailnet_peers_may_connect(string ip, bool allowed)
    {
        Assert.Equal(allowed, AddressPolicy.Allowed(IPAddress.Parse(ip), false));
        Assert.True(AddressPolicy.Allowed(IPAddress.Parse(ip), true));
    }

    [Fact]
    public void Wrong_guesses_cost_a_growing_wait_and_twenty_wipe()
    {
        // FreeTries failures cost no wait, the fifth costs 30 s and the sixth 60 s, and by the
        // nineteenth the wait has reached the MaxMs cap.
        Assert.Equal(0, RateLimit.DelayMs(RateLimit.FreeTries));
        Assert.Equal(30_000, RateLimit.DelayMs(5));
        Assert.Equal(60_000, RateLimit.DelayMs(6));
        Assert.Equal(RateLimit.MaxMs, RateLimit.DelayMs(19));
        // The arguments are the failure count, the time of the last failure and now: five failures
        // mean a 30 s wait, 10 s have passed between 1000 and 11 000, so 20 000 ms remain.
        Assert.Equal(20_000, RateLimit.RemainingMs(5, 1000, 11_000));
        // A now earlier than the failure gives the full 30 s, never more.
        Assert.Equal(30_000, RateLimit.RemainingMs(5, 1000, 500)); // clock moved back
        Assert.Equal(0, RateLimit.RemainingMs(5, 1000, 40_000));
        Assert.False(RateLimit.Wipe(19));
        Assert.True(RateLimit.Wipe(20));
    }

    /// <summary>
    /// The two AutoSetUpWithoutSecret calls differ only in their second flag, the two
    /// AutoOpenWithoutSecret calls only in their last and the two ShowLockedPage calls only in
    /// their second, so each pair pins the one flag that flips that branch.
    /// </summary>
    [Fact]
    public void Unlock_policy_picks_one_branch_for_each_state()
    {
        Assert.False(UnlockPolicy.MissingSettingMeansLocked(null)); // a fresh PC unlocks by default
        Assert.True(UnlockPolicy.ShowFirstRun(false, true));
        Assert.False(UnlockPolicy.AutoSetUpWithoutSecret(false, true));
        Assert.True(UnlockPolicy.AutoSetUpWithoutSecret(false, false));
        Assert.True(UnlockPolicy.AutoOpenWithoutSecret(true, false, false, true));
        Assert.False(UnlockPolicy.AutoOpenWithoutSecret(true, false, false, false));
        Assert.True(UnlockPolicy.ShowLockedPage(true, false, true));
        Assert.False(UnlockPolicy.ShowLockedPage(true, true, true));
    }

    [Fact]
    public void Auto_quality_steps_down_on_slow_acks_and_back_up_on_fast_ones()
    {
        var q = new AutoQuality();
        q.SetCaps(30, 80, 1920);
        // Under caps of 30, 80 and 1920, two 300 ms acks, a 150 ms one and two more 300 ms acks
        // leave level 0; only the third slow ack after the medium one steps down, to 25 fps,
        // quality 68 and width 1600.
        q.Observe(300); q.Observe(300); q.Observe(150); q.Observe(300); q.Observe(300);
        Assert.Equal(0, q.Level); // a medium round trip breaks the run
        q.Observe(300);
        Assert.Equal((1, 25, 68, 1600), (q.Level, q.Fps, q.Quality, q.Width));
        for (var i = 0; i < 29; i++) q.Observe(50);
        Assert.Equal(1, q.Level);
        q.Observe(50); // the 30th fast ack in a row
        Assert.Equal(0, q.Level);
        // Thirty 1000 ms acks drive the level to MaxLevel, where the values bottom out at 10 fps,
        // quality 32 and width 640.
        for (var i = 0; i < 30; i++) q.Observe(1000);
        Assert.Equal((AutoQuality.MaxLevel, 10, 32, 640), (q.Level, q.Fps, q.Quality, q.Width));
    }

    /// <summary>
    /// Left goes down and up, so only the right button stays held and is released as button 2; key
    /// 0x41 pressed twice is held once. Relative moves and scrolls pass through as one action each
    /// and empty text yields none. ReleaseAll gives the right button, then 0x10, then 0x41, and
    /// clears its record, so a second call is empty.
    /// </summary>
    [Fact]
    public void The_planner_releases_exactly_what_is_still_held()
    {
        var p = new InputPlanner();
        Msg M(byte[] raw) => Messages.Decode(raw);
        p.Plan(M(Messages.Button(Protocol.ButtonLeft, true)));
        p.Plan(M(Messages.Button(Protocol.ButtonRight, true)));
        p.Plan(M(Messages.Button(Protocol.ButtonLeft, false)));
        p.Plan(M(Messages.Key(0x10, true)));
        p.Plan(M(Messages.Key(0x41, true)));
        p.Plan(M(Messages.Key(0x41, true))); // key repeat holds it once
        Assert.Equal(new InputAction.MoveBy(-3, 4), Assert.Single(p.Plan(M(Messages.MouseRel(-3, 4)))));
        Assert.Equal(new InputAction.Wheel(0, -120), Assert.Single(p.Plan(M(Messages.Scroll(0, -120)))));
        Assert.Empty(p.Plan(M(Messages.Text(""))));
        Assert.Equal(new InputAction[] { new InputAction.Button(2, false), new InputAction.Key(0x10, false), new InputAction.Key(0x41, false) }, p.ReleaseAll());
        Assert.Empty(p.ReleaseAll());
    }

    /// <summary>
    /// A process tree kept in two maps; a pid with no entry has no parent and no executable path.
    /// </summary>
    sealed class Tree(Dictionary<int, int> parents, Dictionary<int, string> exes) : IProcessTree
    {
        public int? ParentOf(int pid) => parents.TryGetValue(pid, out var p) ? p : null;
        public string? ExePath(int pid) => exes.GetValueOrDefault(pid);
    }

    [Fact]
    public void The_guard_protects_this_process_its_ancestors_and_its_executable()
    {
        // Pid 100 is this process, 50 its parent and 1 its grandparent, whose parent is 100 again,
        // closing a loop; 300 runs the same executable path in other letter case, and 400 runs a
        // different one.
        var tree = new Tree(new() { [100] = 50, [50] = 1, [1] = 100 }, new() { [100] = @"C:\App\RemoteLaptop.exe", [300] = @"c:\app\remotelaptop.exe", [400] = @"C:\x.exe" });
        var guard = new SelfGuard(100, tree);
        Assert.Contains("itself", guard.Why(100, "RemoteLaptop"));
        Assert.Contains("started", guard.Why(50, "explorer"));
        Assert.NotNull(guard.Why(1, "init")); // a loop in the tree ends
        // The executable path is matched without regard to case, so pid 300 is protected.
        Assert.Contains("runs", guard.Why(300, "RemoteLaptop"));
        Assert.Null(guard.Why(400, "x"));
        Assert.Null(guard.Why(500, "gone"));
        var marked = guard.Mark(new ProcSnapshot([new(300, "RemoteLaptop", 0, 0), new(400, "x", 1.5, 10)]));
        Assert.Equal(new[] { true, false }, marked.Items.Select(p => p.Protected));
        // When the guarded process has no known executable path, no other pid can match it.
        Assert.Null(new SelfGuard(100, new Tree(new(), new())).Why(300, "unknown exe"));
    }

    /// <summary>
    /// The round trip keeps the key, drops the dash from the code and keeps the ampersand in the
    /// name. Of the eleven addresses it returns eight, with the one that is not an IP gone, and the
    /// MAC list loses "short".
    /// </summary>
    [Fact]
    public void The_pairing_QR_round_trips_and_refuses_what_is_not_ours()
    {
        using var key = Crypto.NewKeyPair();
        var pub = Crypto.EncodePublic(key);
        var qr = new QrPayload(pub, "ABCDE-FGHJK", "Desk PC & co", 17900,
            Enumerable.Range(1, 10).Select(i => $"10.0.0.{i}").Append("not-an-ip").ToList(), "desk", ["0A1B2C3D4E5F", "short"]);
        var back = QrPayload.TryDecode(qr.Encode())!;
        Assert.Equal(pub, back.PublicKey);
        Assert.Equal(("ABCDEFGHJK", "Desk PC & co", 17900, "desk"), (back.Code, back.Name, back.Port, back.Host));
        Assert.Equal(8, back.Addresses.Count);
        Assert.Equal(["0A1B2C3D4E5F"], back.Macs);
        Assert.Null(QrPayload.TryDecode("https://example.com"));
        // A code cut to three characters makes the whole payload invalid, as does a port above
        // 65535 or a public key one byte short.
        Assert.Null(QrPayload.TryDecode(qr.Encode().Replace("&c=ABCDE-FGHJK", "&c=ABC")));
        Assert.Equal(0, QrPayload.TryDecode(qr.Encode().Replace("&p=17900", "&p=0"))!.Port); // the default port
        Assert.Null(QrPayload.TryDecode(qr.Encode().Replace("&p=17900", "&p=65536")));
        Assert.Null(QrPayload.TryDecode((qr with { PublicKey = pub[1..] }).Encode()));
        // The grid is square; the checks at rows and columns 4, 5, 6 and 10 trace a seven-module
        // finder pattern, dark edge, light ring and dark centre, starting after a four-module
        // quiet zone.
        var m = QrPayload.Matrix(qr.Encode());
        Assert.Equal(m.GetLength(0), m.GetLength(1));
        Assert.True(!m[0, 0] && m[4, 4] && m[4, 10] && !m[5, 5] && m[6, 6]); // a quiet zone, then a finder pattern
    }

    [Fact]
    public void Local_addresses_rank_the_home_network_first()
    {
        var picked = LocalAddresses.Pick([
            new(IPAddress.Parse("100.101.1.1"), "tailscale0", false, false),
            new(IPAddress.Parse("172.17.0.1"), "docker0", false, true),
            new(IPAddress.Parse("192.168.1.20"), "eth0", true, false),
            new(IPAddress.Parse("192.168.1.20"), "eth0", true, false),
            new(IPAddress.Parse("169.254.3.3"), "eth1", false, false),
            new(IPAddress.Parse("127.0.0.1"), "lo", false, false),
            new(IPAddress.Parse("fe80::1"), "eth0", false, false),
            new(IPAddress.Parse("10.0.0.5"), "wlan0", false, false)]);
        Assert.Equal(["192.168.1.20", "10.0.0.5", "172.17.0.1", "100.101.1.1"], picked.Select(a => a.Ip.ToString()));
        Assert.Equal([true, false, false, false], picked.Select(a => a.Primary));
        Assert.EndsWith("<- use this one at home", LocalAddresses.Describe(picked[0], 17900));
        Assert.Contains("(Tailscale)", LocalAddresses.Describe(picked[3], 17900));
        // When nothing else is left, a link-local address is kept instead of an empty list.
        Assert.Equal("169.254.3.3", Assert.Single(LocalAddresses.Pick([new(IPAddress.Parse("169.254.3.3"), "eth1", false, false)])).Ip.ToString());
        Assert.True(LocalAddresses.LooksVirtual("vEthernet (WSL)"));
    }

    /// <summary>
    /// WithMonitor sets the count, puts the asked resolution first with the asked refresh rate and
    /// leaves no duplicate entry, so a second pass changes nothing.
    /// </summary>
    [Fact]
    public void The_virtual_display_settings_get_the_count_and_the_mode_first()
    {
        var xml = "<vdd_settings><monitors><count>1</count></monitors><resolutions><resolution><width>1920</width><height>1080</height><refresh_rate>60</refresh_rate></resolution><resolution><width>1080</width><height>2400</height><refresh_rate>60</refresh_rate></resolution></resolutions></vdd_settings>";
        var once = VirtualDisplayDriver.WithMonitor(xml, 2, 1080, 2400, 60);
        var twice = VirtualDisplayDriver.WithMonitor(once, 2, 1080, 2400, 60);
        Assert.Equal(once, twice);
        Assert.Contains("<count>2</count>", once);
        Assert.Equal(2, once.Split("<resolution>").Length - 1);
        Assert.True(once.IndexOf("<width>1080</width>") < once.IndexOf("<width>1920</width>"));
        Assert.Contains("<resolutions><resolution><width>1080</width><height>2400</height><refresh_rate>90</refresh_rate></resolution><resolution><width>1920</width>",
            VirtualDisplayDriver.WithMonitor(xml, 2, 1080, 2400, 90)); // the asked rate, not the listed one
        // A document with neither element gets both, and an asked count of 0 is written as 1, as
        // it is in the driver command.
        var bare = VirtualDisplayDriver.WithMonitor("<vdd_settings/>", 0, 1280, 720, 30);
        Assert.Contains("<count>1</count>", bare);
        Assert.Contains("<resolution><width>1280</width><height>720</height><refresh_rate>30</refresh_rate></resolution>", bare);
        Assert.Equal("SETDISPLAYCOUNT 1", VirtualDisplayDriver.SetDisplayCountCommand(0));
        Assert.True(VirtualDisplayDriver.IsVirtualMonitor(null, "VDD by MTT"));
    }

    [Fact]
    public void The_lid_scroller_comes_to_rest_on_a_card()
    {
        // With 130 and 100 and no velocity the scroller settles on card 1; a velocity of -700
        // carries it on to card 2, while +700 leaves it on 1.
        Assert.Equal(1, LidThemes.AfterRelease(130, 100, 0));
        Assert.Equal(2, LidThemes.AfterRelease(130, 100, -700));
        Assert.Equal(1, LidThemes.AfterRelease(130, 100, 700));
        // Results stay inside the card range: a far position flung forward stops on the last card,
        // a negative one on card 0, and a zero second argument also gives card 0.
        Assert.Equal(LidThemes.Ids.Length - 1, LidThemes.AfterRelease(590, 100, -700));
        Assert.Equal(0, LidThemes.AfterRelease(-50, 100, 700));
        Assert.Equal(0, LidThemes.AfterRelease(130, 0, 700));
        Assert.Equal("Plain", LidThemes.Label("unknown"));
    }

    [Fact]
    public void Sound_is_encoded_in_twenty_millisecond_frames_of_the_chosen_format()
    {
        // At 32 kbit/s both codecs are mono; PCM16 runs at 24 kHz, so a 20 ms frame is 480
        // samples, and Opus at 48 kHz, so 960.
        Assert.Equal(new AudioFormat(Protocol.CodecPcm16, 24000, 1, 480), AudioEncoder.Choose(Protocol.CodecsPcm16, 32));
        Assert.Equal(new AudioFormat(Protocol.CodecOpus, 48000, 1, 960), AudioEncoder.Choose(Protocol.CodecsOpus, 32));
        var enc = new AudioEncoder(AudioEncoder.Choose(Protocol.CodecsPcm16, 24), 48000, 2, 24);
        // 50 ms of 48 kHz stereo input (48 × 2 × 50 shorts) fills two whole 20 ms frames. The
        // second is stamped 20 000 after the first, so T counts microseconds, and holds 480 mono
        // 16-bit samples, 960 bytes, in which a constant 1000 input is still 1000.
        var frames = enc.Push(Enumerable.Repeat((short)1000, 48 * 2 * 50).ToArray(), 1_000_000);
        Assert.Equal(2, frames.Count);
        var second = Messages.Decode(frames[1]);
        Assert.Equal((2, 1_020_000L, 960), (second.A, second.T, second.Data!.Length));
        Assert.Equal(1000, BitConverter.ToInt16(second.Data, 100));
        // 44.1 kHz in 10 ms pieces to 48 kHz: 4.81 s of sound make 240 whole frames, none lost at the seams
        var resampled = new AudioEncoder(AudioEncoder.Choose(Protocol.CodecsPcm16, 96), 44100, 2, 96);
        Assert.Equal(240, Enumerable.Range(0, 481).Sum(i => resampled.Push(new short[441 * 2], i * 10_000L).Count));
    }

    /// <summary>
    /// SetEnabled stores the quoted path plus --minimized under ValueName and removes the value
    /// when disabling. IsEnabled accepts the same path in other letter case but not another folder,
    /// and StartupPlan recognises the flag in any case.
    /// </summary>
    [Fact]
    public void Start_with_Windows_writes_the_quoted_path_and_removes_it()
    {
        var store = new RunKeyFile(Path.GetTempFileName().Replace(".tmp", ".json"));
        AutoStartLogic.SetEnabled(store, @"C:\RL\RemoteLaptop.exe", true);
        Assert.Equal("\"C:\\RL\\RemoteLaptop.exe\" --minimized", store.Get(AutoStartLogic.ValueName));
        Assert.True(AutoStartLogic.IsEnabled(store, @"c:\rl\remotelaptop.exe"));
        Assert.False(AutoStartLogic.IsEnabled(store, @"C:\Other\RemoteLaptop.exe"));
        AutoStartLogic.SetEnabled(store, @"C:\RL\RemoteLaptop.exe", false);
        Assert.Null(store.Get(AutoStartLogic.ValueName));
        Assert.Equal((true, false), AutoStartLogic.StartupPlan(["--MINIMIZED"], false));
    }
}
