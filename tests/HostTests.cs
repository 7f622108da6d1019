/*
 * Drives the host program end to end: each test starts it with dotnet run in a temporary data
 * folder, reads its console output line by line, types commands into it and plays the phone over
 * the real protocol with Phone. The data folder is kept for the whole test and handed to every
 * restart, so a vault, a paired phone, a PIN or the run-key file left by one start is what the
 * next start finds. Each test that connects a phone pairs it first, since later connects need the
 * PC's public key learned while pairing. One test instead drives the Screen Duo encoder and sender
 * in process, without the program.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RemoteLaptop.Core;

/// <summary>The program started as the README starts it, with a fresh data folder, and used from a phone.</summary>
public class HostTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder for each test, since xUnit builds a new instance for each one;
    /// every program start in the test gets it as its data home, so state written by one start is
    /// read by the next.
    /// </summary>
    readonly string _home = Directory.CreateTempSubdirectory("rl-home-").FullName;
    /// <summary>
    /// A folder that cannot be deleted is left behind rather than failing the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_home, true); } catch { } }

    /// <summary>
    /// Starts the program, reads the pairing code from its line (e.g. "pairing code: 482913" gives
    /// "482913"), pairs a phone with it, and checks that the key in the printed QR payload is the
    /// PC key the phone learned in the handshake. The caller owns both returned objects and
    /// disposes them.
    /// </summary>
    async Task<(Started Pc, Phone Phone, byte[] PcPub)> StartAndPair(string args = "--pin 1234")
    {
        var pc = Started.Program(_home, args);
        var code = pc.WaitFor("pairing code: ").Split(": ")[1];
        var qr = QrPayload.TryDecode(pc.WaitFor(QrPayload.Prefix))!;
        var phone = new Phone();
        // Pairs, then reconnects as a paired phone; the returned key is what later connects pass
        // as the expected server key.
        var pcPub = await phone.PairAndConnect(Protocol.DefaultPort, code);
        Assert.Equal(qr.PublicKey, pcPub);
        // Waiting for this line makes sure the phone is in the vault before the test goes on or
        // restarts the program.
        pc.WaitFor("phone stored: Test phone");
        return (pc, phone, pcPub);
    }

    [Fact]
    public async Task The_printed_code_pairs_a_phone_and_a_wrong_PIN_ends_the_program()
    {
        var (pc, phone, _) = await StartAndPair();
        // Both are disposed here, killing the first program before the second start opens the same
        // data folder.
        using (pc)
        using (phone)
        {
            await phone.Send(Messages.HelloInfo("Pixel"));
            // 1920 is the width of StandInDesktop's first monitor, the one selected at start; the
            // 30-second wait leaves room for the ffmpeg capture behind the first picture.
            Assert.Equal(1920, (await phone.Next(Protocol.TFrame, 30)).B);
        }
        using var wrong = Started.Program(_home, "--pin 9999");
        Assert.Contains("wrong PIN (1 failures)", wrong.WaitFor("wrong PIN"));
        // ExitCode waits up to 30 seconds for the program to end and throws if it is still
        // running.
        Assert.Equal(1, wrong.ExitCode());
    }

    [Fact]
    public async Task Screen_Duo_streams_H264_to_the_phone_and_takes_its_pointer()
    {
        var (pc, phone, pcPub) = await StartAndPair();
        using var _ = pc;
        using var __ = phone;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        // The offer carries the token, the listener's port, the one address to try and the phone's
        // display numbers; the session reply must be an accept.
        await phone.Send(ScreenDuoPairing.HelloJson("tok123", port, ["127.0.0.1"], 1080, 2400, 420));
        Assert.Equal("SD_ACCEPT", ScreenDuoPairing.ParseReply(await phone.NextRaw(ScreenDuoPairing.TypeAccept)).t);

        using var link = await listener.AcceptTcpClientAsync(Phone.Soon());
        var s = link.GetStream();
        var hello = (await ScreenDuoWire.ReadAsync(s, Phone.Soon()))!;
        Assert.Equal(ScreenDuoWire.THello, hello.Type);
        // The hello's token is read from byte 4 on, with its length in byte 3; e.g. "tok123" has
        // length 6 and fills bytes 4 to 9.
        Assert.Equal("tok123", Encoding.UTF8.GetString(hello.Payload, 4, hello.Payload[3]));
        // The 16-byte welcome gives 1080 by 2400 at offsets 2 and 4 and 540 by 1200 at offsets 8
        // and 10, all big-endian; the config that comes back must carry 540 by 1200, the second
        // pair.
        var welcome = new byte[16];
        BinaryPrimitives.WriteUInt16BigEndian(welcome.AsSpan(2), 1080);
        BinaryPrimitives.WriteUInt16BigEndian(welcome.AsSpan(4), 2400);
        BinaryPrimitives.WriteUInt16BigEndian(welcome.AsSpan(8), 540);
        BinaryPrimitives.WriteUInt16BigEndian(welcome.AsSpan(10), 1200);
        await s.WriteAsync(ScreenDuoWire.Encode(ScreenDuoWire.TWelcome, welcome));
        var config = (await ScreenDuoWire.ReadAsync(s, Phone.Soon()))!;
        Assert.Equal((ScreenDuoWire.TConfig, 540, 1200), (config.Type, BinaryPrimitives.ReadUInt16BigEndian(config.Payload), BinaryPrimitives.ReadUInt16BigEndian(config.Payload.AsSpan(2))));
        ScreenDuoWire.Frame video;
        // Messages before the first video frame are skipped; that frame must be a key frame, and
        // its H.264 data after the first 9 bytes must hold a NAL unit of type 5, an IDR picture.
        do video = (await ScreenDuoWire.ReadAsync(s, Phone.Soon(30)))!; while (video.Type != ScreenDuoWire.TVideo);
        Assert.Equal(ScreenDuoWire.VideoFlagKey, video.Payload[0] & ScreenDuoWire.VideoFlagKey);
        Assert.Contains(AnnexBSplitter.Nals(video.Payload[9..]), n => n.Nal == 5);
        // Thirty more video frames at 30 a second take about 1000 ms; the 800 ms lower bound fails
        // a stream that outruns real time, the upper bound one that stalls.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (var frames = 0; frames < 30;)
            if ((await ScreenDuoWire.ReadAsync(s, Phone.Soon()))!.Type == ScreenDuoWire.TVideo) frames++;
        Assert.InRange(clock.ElapsedMilliseconds, 800, 5000); // the announced 30 frames a second

        // An 11-byte pointer message with big-endian floats X = 0.5 at offset 2 and Y = 0.25 at
        // offset 6 and every other byte zero; the program's log shows it as a move followed by
        // button 1 pressed.
        var pointer = new byte[11];
        BinaryPrimitives.WriteSingleBigEndian(pointer.AsSpan(2), 0.5f);
        BinaryPrimitives.WriteSingleBigEndian(pointer.AsSpan(6), 0.25f);
        await s.WriteAsync(ScreenDuoWire.Encode(ScreenDuoWire.TPointer, pointer));
        pc.WaitFor("input: MoveTo { X = 0.5, Y = 0.25 }");
        pc.WaitFor("input: Button { Which = 1, Down = True }");

        // While the stream runs, a second offer is rejected as busy, and an offer built by hand
        // with version 2 is rejected for its version; each offer goes over a fresh connection,
        // which Connect opens after closing the previous one.
        await phone.Connect(Protocol.DefaultPort, Protocol.ModeConnect, null, pcPub);
        await phone.Send(ScreenDuoPairing.HelloJson("tok456", port, ["127.0.0.1"], 1080, 2400, 420));
        Assert.Equal("busy", ScreenDuoPairing.ParseReply(await phone.NextRaw(ScreenDuoPairing.TypeReject)).reason);
        await phone.Connect(Protocol.DefaultPort, Protocol.ModeConnect, null, pcPub);
        await phone.Send(Encoding.UTF8.GetBytes($"p{{\"t\":\"SD_HELLO\",\"v\":2,\"token\":\"tok789\",\"port\":{port}}}"));
        Assert.Equal("version", ScreenDuoPairing.ParseReply(await phone.NextRaw(ScreenDuoPairing.TypeReject)).reason);
    }

    [Fact]
    public async Task Screen_Duo_starts_each_size_afresh_and_a_stop_in_the_handshake_ends_with_a_reason()
    {
        var desktop = new StandInDesktop();
        var startDelay = 0;
        var source = new FfmpegH264Source("ffmpeg", (w, h, fps) => { Thread.Sleep(startDelay); return desktop.InputArgs(w, h, fps); });
        source.Start(320, 240, 30);
        Assert.True((await source.NextAsync(Phone.Soon()))!.Key);
        source.Start(160, 120, 1); // the phone's display changed
        var first = (await source.NextAsync(Phone.Soon()))!;
        Assert.True(first.Key && first.HasConfig); // the new stream's own first picture, nothing left of the old one
        var waiting = source.NextAsync(Phone.Soon()); // the frame loop waits; the next picture is a second away
        startDelay = 300;
        // The display changes again, seen on a thread of its own, and the new ffmpeg is slow to start.
        await Task.Factory.StartNew(() => source.Start(320, 240, 30), TaskCreationOptions.LongRunning);
        // The read started before the restart must come back with a key frame of the new stream;
        // null here would mean the restart ended the stream under a waiting reader.
        Assert.True((await waiting)?.Key); // the new stream's first picture, not the end of the stream

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(); // the phone's socket takes the call, but the phone never answers the hello
        // A real offer parsed from the JSON, pointing at the listener's port on 127.0.0.1.
        var offer = ScreenDuoPairing.ParseHello(ScreenDuoPairing.HelloJson("tok", ((IPEndPoint)listener.LocalEndpoint).Port, ["127.0.0.1"], 1080, 2400, 420));
        using var sender = new ScreenDuoSender(source);
        string? ended = null;
        sender.Ended += why => ended = why;
        // The token cancels after 500 ms, while the sender still waits for an answer to its hello.
        var reason = await sender.ConnectAndRunAsync(offer, ScreenDuoLink.Auto, null, ScreenDuoWire.AuthToken, "tok", new CancellationTokenSource(500).Token);
        Assert.Equal(("stopped on this PC", "stopped on this PC"), (reason, ended));
        listener.Stop();
    }

    [Fact]
    public void Updates_are_offered_once_and_the_Run_key_follows_autostart()
    {
        var (web, _) = WebFiles.WithRelease("1.2.0");
        using var __ = web;
        var args = $"--pin 1234 --minimized --updates {web.Base}latest.json";
        using (var pc = Started.Program(_home, args + " --autostart on"))
        {
            Assert.EndsWith("on", pc.WaitFor("start with Windows"));
            Assert.Contains("update 1.2.0 is available: faster", pc.WaitFor("update"));
        }
        var runKey = File.ReadAllText(Path.Combine(_home, "RemoteLaptop", "runkey.json"));
        Assert.Contains("host/bin/Debug/net10.0/RemoteLaptop\\u0022 --minimized", runKey);

        using (var again = Started.Program(_home, args + " --autostart off"))
        {
            Assert.EndsWith("off", again.WaitFor("start with Windows"));
            again.WaitFor("listening on port");
            // The pause gives the second start time to make an update request if it were going to.
            Thread.Sleep(1500);
        }
        Assert.Equal(1, web.Requests); // an immediate restart does not check again
        // Turning autostart off removes the value, so no mention of the program remains in the
        // file.
        Assert.DoesNotContain("RemoteLaptop", File.ReadAllText(Path.Combine(_home, "RemoteLaptop", "runkey.json")));
    }
}

/// <summary>The commands typed at the started program's console, as its user types them.</summary>
public class CommandTests : IDisposable
{
    readonly string _home = Directory.CreateTempSubdirectory("rl-home-").FullName;
    public void Dispose() { try { Directory.Delete(_home, true); } catch { } }

    /// <summary>
    /// Typing pair prints a new pairing code; this pairs a phone with it, waits until the program
    /// has stored the phone and returns it connected as a paired phone. VaultStartTests uses it as
    /// well.
    /// </summary>
    internal static async Task<Phone> Pair(Started pc)
    {
        pc.Type("pair");
        var phone = new Phone();
        await phone.PairAndConnect(Protocol.DefaultPort, pc.WaitFor("pairing code: ").Split(": ")[1]);
        pc.WaitFor("phone stored: Test phone");
        return phone;
    }

    [Fact]
    public async Task Phones_pairing_and_switches_are_typed_commands()
    {
        using var pc = Started.Program(_home, "--pin 1234 --minimized");
        pc.WaitFor("listening on port");
        using var phone = await Pair(pc);
        await phone.Send(Messages.HelloInfo("Pixel"));
        pc.Type("phones");
        // The phones list prints each phone as its id, a space and its name, so the first word of
        // the matching line is the id.
        var id = pc.WaitFor("Test phone").Split(' ')[0];
        pc.Type($"rename {id} Kitchen phone");
        pc.Type("phones");
        Assert.StartsWith($"{id} Kitchen phone ", pc.WaitFor("Kitchen phone "));

        // An invalid value makes the program print a line containing "commands: pair", which the
        // test waits for before going on.
        pc.Type("set tasks maybe");
        pc.WaitFor("commands: pair");
        pc.Type("set tasks off");
        pc.Type("set power off");
        // The echo of the last setting is awaited so both switches are in force before the phone
        // asks.
        pc.WaitFor("power: off");
        await phone.Send(Messages.EndTask(1, "init"));
        Assert.Equal("Task Manager is off on this PC", (await phone.Next(Protocol.TResult)).S);
        await phone.Send(Messages.Power(Protocol.PowerSleep));
        Assert.Equal("power buttons are off on this PC", (await phone.Next(Protocol.TResult)).S);

        // ThrowsAnyAsync accepts subclasses, which covers both the EndOfStreamException that
        // NextRaw throws on a closed channel and any other IOException from the socket.
        pc.Type("disconnect");
        await Assert.ThrowsAnyAsync<IOException>(() => phone.NextRaw(Protocol.TBye)); // closed, without a bye
        pc.Type($"remove {id}");
        pc.WaitFor($"removed {id}");
        // Once removed, the phone's known key is refused in the handshake with StatusUnknownPhone.
        var refused = await Assert.ThrowsAsync<Protocol.HandshakeException>(() => phone.Connect(Protocol.DefaultPort, Protocol.ModeConnect, null, phone.Keys.PeerStaticPub));
        Assert.Equal(Protocol.StatusUnknownPhone, refused.Status);
    }

    [Fact]
    public async Task Android_commands_reach_the_phone_that_shares_its_screen()
    {
        using var pc = Started.Program(_home, "--pin 1234 --minimized");
        pc.Type("android nav home");
        pc.WaitFor("no phone is sharing its screen");
        using var phone = await Pair(pc);
        await phone.Send(AndroidProtocol.HelloMsg(AndroidProtocol.CapTouchA11y, 1080, 2400, 420, 0));
        await phone.NextRaw(AndroidProtocol.TAccept);
        await phone.Send(Messages.Frame(1, 1080, 2400, [0xFF, 0xD8]));
        await phone.NextRaw(Protocol.TFrameAck);

        foreach (var line in new[] { "touch up 0.5 0.25", "scroll 0.5 0.5 0 -3", "nav recents", "key 13", "text hello there", "quality 15 60 720", "stop" })
            pc.Type("android " + line);
        var touch = AndroidProtocol.ParseTouch(await phone.NextRaw(AndroidProtocol.TTouch));
        Assert.Equal((AndroidProtocol.TouchUp, 0.25f), (touch.Action, MathF.Round(touch.Y, 3)));
        Assert.Equal(-3, AndroidProtocol.ParseScroll(await phone.NextRaw(AndroidProtocol.TScroll)).Dy);
        Assert.Equal(AndroidProtocol.NavRecents, AndroidProtocol.ParseNav(await phone.NextRaw(AndroidProtocol.TNav)));
        // The typed key command arrives as two key messages for 13, the first carrying 1 and the
        // second 0.
        var (down, up) = (await phone.Next(Protocol.TKey), await phone.Next(Protocol.TKey));
        Assert.Equal((13, 1, 13, 0), (down.A, down.B, up.A, up.B));
        Assert.Equal("hello there", (await phone.Next(Protocol.TText)).S);
        var settings = await phone.Next(Protocol.TSettings);
        Assert.Equal((15, 60, 720), (settings.A, settings.B, settings.C));
        // android stop ends with a bye to the phone.
        await phone.NextRaw(Protocol.TBye);
    }

    [Fact]
    public void Update_downloads_the_setup_file_and_refuses_a_wrong_hash()
    {
        var (web, setup) = WebFiles.WithRelease("1.2.0");
        using var _ = web;
        using var pc = Started.Program(_home, $"--pin 1234 --minimized --updates {web.Base}latest.json");
        // The first update downloads the setup file into the updates folder of the data home and
        // checks it against the hash in latest.json.
        pc.Type("update");
        Assert.Contains("download: Ok", pc.WaitFor("download: "));
        var path = pc.WaitFor("ready to install: ").Split(": ")[1];
        Assert.Equal(Path.Combine(_home, "RemoteLaptop", "updates"), Path.GetDirectoryName(path));
        Assert.Equal(setup, File.ReadAllBytes(path));

        // The release file is rewritten to a newer version whose SHA-256 no longer matches the
        // setup file's bytes, so the second download must be refused with HashMismatch.
        web.Files["/latest.json"] = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(web.Files["/latest.json"]).Replace("1.2.0", "1.2.1").Replace(Convert.ToHexString(SHA256.HashData(setup)), new string('0', 64)));
        pc.Type("update");
        Assert.Contains("download: HashMismatch", pc.WaitFor("download: "));
    }
}

/// <summary>The vault from the start: unlock methods, locking and the wipe, as its user types them.</summary>
public class VaultStartTests : IDisposable
{
    readonly string _home = Directory.CreateTempSubdirectory("rl-home-").FullName;
    public void Dispose() { try { Directory.Delete(_home, true); } catch { } }

    [Fact]
    public async Task The_vault_opens_by_password_or_Hello_locks_and_is_wiped()
    {
        Phone phone;
        using (var pc = Started.Program(_home, "--pin 1234 --minimized"))
        {
            phone = await CommandTests.Pair(pc);
            pc.Type("method password on secret-words");
            pc.Type("method pin off");
            // The methods line lists what is still on; with the PIN off only client_password
            // remains.
            pc.WaitFor("methods: client_password");
            pc.Type("lock");
            pc.WaitFor("locked");
            // While locked, a paired phone's connect is refused with StatusLocked.
            var locked = await Assert.ThrowsAsync<Protocol.HandshakeException>(() => phone.Connect(Protocol.DefaultPort, Protocol.ModeConnect, null, phone.Keys.PeerStaticPub));
            Assert.Equal(Protocol.StatusLocked, locked.Status);
            pc.Type("unlock secret-words");
            pc.WaitFor("unlocked");
            await phone.Connect(Protocol.DefaultPort, Protocol.ModeConnect, null, phone.Keys.PeerStaticPub);
        }
        // The phone outlives the first program so it can be refused again after the wipe.
        using var _ = phone;
        using (var wrong = Started.Program(_home, "--password wrong-words"))
        {
            wrong.WaitFor("wrong password (1 failures)");
            // A wrong password at start prints the failure count and ends the program with exit
            // code 1, as the wrong PIN does.
            Assert.Equal(1, wrong.ExitCode());
        }
        using (var pc = Started.Program(_home, "--password secret-words --minimized"))
        {
            pc.Type("method hello on");
            pc.WaitFor("methods: windows_hello, client_password");
        }
        // With Windows Hello among the methods, a start with neither --pin nor --password still
        // reaches listening.
        using (var pc = Started.Program(_home, "--minimized"))
            pc.WaitFor("listening on port");
        using (var pc = Started.Program(_home, "--wipe --minimized"))
        {
            pc.WaitFor("vault wiped");
            pc.WaitFor("listening on port");
            // After the wipe the phone's stored key is gone, so its connect is refused as unknown.
            var unknown = await Assert.ThrowsAsync<Protocol.HandshakeException>(() => phone.Connect(Protocol.DefaultPort, Protocol.ModeConnect, null, phone.Keys.PeerStaticPub));
            Assert.Equal(Protocol.StatusUnknownPhone, unknown.Status);
        }
    }
}
