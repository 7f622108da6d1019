/*
 * End-to-end tests drive a started RemoteLaptopServer over loopback from the phone's side.
 * TestServer holds the server and exposes its port, vault, desktop and input, and Phone performs
 * the handshake, sends encoded messages and waits for replies of a given type. After pairing with
 * the code from OpenPairing, each test exercises one job: pairing rules, the screen session,
 * sound, power and clipboard, the task manager, Remote Android or UDP discovery. Actions the PC
 * applies are read back with Take, so their order is asserted as well as their content.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RemoteLaptop.Core;

/// <summary>Pairing, Remote Laptop and Remote Android sessions against a started server, from the phone's side.</summary>
public class SessionTests
{
    [Fact]
    public async Task Pairing_stores_the_phone_and_a_wrong_code_closes_the_window()
    {
        using var pc = new TestServer();
        var code = pc.Server.OpenPairing();
        using var phone = new Phone();
        // Changing only the first letter gives a code that surely differs from the real one but
        // keeps its length and form.
        var wrong = code.StartsWith('A') ? "B" + code[1..] : "A" + code[1..];
        for (var i = 0; i < 3; i++)
            await Assert.ThrowsAsync<Protocol.HandshakeException>(() => phone.Connect(pc.Port, Protocol.ModePair, wrong));
        phone.Close(); // the PC counts a wrong code once the phone gives up
        // The window closes only once the wrong codes have been counted, so this polls for up to
        // 2.5 s.
        for (var i = 0; i < 50 && pc.Server.PairingOpen; i++) await Task.Delay(50);
        Assert.False(pc.Server.PairingOpen);
        var closed = await Assert.ThrowsAsync<Protocol.HandshakeException>(() => phone.Connect(pc.Port, Protocol.ModePair, code));
        Assert.Equal(Protocol.StatusPairingClosed, closed.Status);

        code = pc.Server.OpenPairing();
        using var unknown = new Phone();
        // A phone that never paired is refused in connect mode even while a pairing window is
        // open.
        var refused = await Assert.ThrowsAsync<Protocol.HandshakeException>(() => unknown.Connect(pc.Port, Protocol.ModeConnect, null, pc.Server.PublicKey));
        Assert.Equal(Protocol.StatusUnknownPhone, refused.Status);

        await phone.PairAndConnect(pc.Port, code);
        Assert.Equal("Test phone", Assert.Single(pc.Vault.Phones()).Name);
        Assert.True(pc.Vault.IsPaired(phone.Pub));
        Assert.False(pc.Server.PairingOpen); // one phone per window
    }

    [Fact]
    public async Task Remote_Laptop_session_streams_the_screen_and_applies_input()
    {
        using var pc = new TestServer();
        using var phone = new Phone();
        await phone.PairAndConnect(pc.Port, pc.Server.OpenPairing());
        // The hello makes the server answer with its own name, the current monitor's size and the
        // computer info.
        await phone.Send(Messages.HelloInfo("Pixel"));
        Assert.Equal("TestPC", (await phone.Next(Protocol.THelloInfo)).S);
        var screen = await phone.Next(Protocol.TScreenInfo);
        Assert.Equal((1920, 1080), (screen.A, screen.B));
        var info = await phone.Next(Protocol.TComputerInfo);
        Assert.Equal((2, 0, 4), (info.A, info.B, info.C)); // two monitors, power and clipboard off, pointer overlay

        // Frames sent before the new settings apply can still be full size, so the loop acks each
        // one as a phone would until one arrives 640 wide. Its height of 360 keeps the 1920 × 1080
        // aspect, and its data begins with the JPEG start-of-image marker.
        await phone.Send(Messages.Settings(10, 50, 640));
        Msg frame;
        do
        {
            frame = await phone.Next(Protocol.TFrame);
            await phone.Send(Messages.FrameAck(frame.A));
        } while (frame.B != 640);
        Assert.Equal(360, frame.C);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, frame.Data![..2]);
        Assert.Equal(Protocol.TCursor, (await phone.Next(Protocol.TCursor)).Type);

        // Choosing monitor 1 switches to the second screen, whose size is sent again.
        await phone.Send(Messages.Monitor(1));
        var second = await phone.Next(Protocol.TScreenInfo);
        Assert.Equal((1280, 1024), (second.A, second.B));
        await phone.Send(Messages.CursorMode(true));
        // Waiting for the pong gives the server time to handle the cursor-mode message before
        // DrawPointer is read.
        await phone.Send(Messages.Ping(42));
        Assert.Equal(42, (await phone.Next(Protocol.TPong)).T);
        Assert.False(pc.Desktop.DrawPointer);

        await phone.Send(Messages.MouseAbs(0.25f, 0.5f));
        await phone.Send(Messages.Button(Protocol.ButtonLeft, true));
        await phone.Send(Messages.Key(0x41, true));
        await phone.Send(Messages.Text("hé"));
        // The absolute move keeps its 0 to 1 coordinates, the left button arrives as button 1, and
        // text with a non-ASCII letter passes unchanged.
        var move = Assert.IsType<InputAction.MoveTo>(pc.Input.Take());
        Assert.Equal((0.25f, 0.5f), (move.X, move.Y), new ToleranceComparer());
        Assert.Equal(new InputAction.Button(1, true), pc.Input.Take());
        Assert.Equal(new InputAction.Key(0x41, true), pc.Input.Take());
        Assert.Equal(new InputAction.Text("hé"), pc.Input.Take());

        phone.Close(); // without letting go
        // On disconnect the server releases the button and key that were still held.
        Assert.Equal(new InputAction.Button(1, false), pc.Input.Take());
        Assert.Equal(new InputAction.Key(0x41, false), pc.Input.Take());
    }

    /// <summary>
    /// Compares coordinate pairs within 1e-4; the constant hash sends every pair on to Equals,
    /// which keeps a tolerance comparison consistent with hashing.
    /// </summary>
    sealed class ToleranceComparer : IEqualityComparer<(float, float)>
    {
        public bool Equals((float, float) a, (float, float) b) => Math.Abs(a.Item1 - b.Item1) < 1e-4 && Math.Abs(a.Item2 - b.Item2) < 1e-4;
        public int GetHashCode((float, float) o) => 0;
    }

    [Fact]
    public async Task Sound_power_and_clipboard_reach_the_phone()
    {
        var clipboardFile = Path.Combine(Path.GetTempPath(), $"clipboard-{Guid.NewGuid()}.txt");
        // The factory builds the server with a tone source, a logging power handler and a
        // clipboard backed by a temporary file.
        using var pc = new TestServer((vault, desktop, input) => new RemoteLaptopServer(vault, desktop, input, new ToneAudio())
        {
            Port = 0, Power = new LoggingPower(), AllowClipboard = true, Clipboard = new FileClipboard(clipboardFile),
        });
        using var phone = new Phone();
        await phone.PairAndConnect(pc.Port, pc.Server.OpenPairing());
        await phone.Send(Messages.HelloInfo("Pixel"));
        await phone.Send(Messages.Settings(1, 50, 640));
        // Beside the 4 seen in the plain session, the two low bits of C are set once power and
        // clipboard are available.
        Assert.Equal(3 | 4, (await phone.Next(Protocol.TComputerInfo)).C);

        await phone.Send(Messages.AudioCtrl(true, Protocol.CodecsPcm16));
        var pcm = await phone.Next(Protocol.TAudioFormat);
        Assert.Equal((Protocol.CodecPcm16, 48000, 2), (pcm.A, pcm.B, pcm.C)); // 96 kbit/s: stereo
        var audio = await phone.Next(Protocol.TAudio);
        // One 20 ms frame of 48 kHz stereo 16-bit sound is 960 × 2 × 2 bytes, and the tone makes
        // some of them non-zero.
        Assert.Equal(960 * 2 * 2, audio.Data!.Length);
        Assert.Contains(audio.Data, b => b != 0);
        // With Opus also offered, the server switches to it and announces the new format; each
        // packet holds 1 to 1500 bytes.
        await phone.Send(Messages.AudioCtrl(true, Protocol.CodecsPcm16 | Protocol.CodecsOpus));
        var opus = await phone.Next(Protocol.TAudioFormat);
        Assert.Equal((Protocol.CodecOpus, 48000, 2, 960), (opus.A, opus.B, opus.C, opus.D));
        Assert.InRange((await phone.Next(Protocol.TAudio)).Data!.Length, 1, 1500);
        await phone.Send(Messages.Settings(1, 50, 640, false, 24));
        Assert.Equal(1, (await phone.Next(Protocol.TAudioFormat)).C); // a low bitrate is mono

        await phone.Send(Messages.Power(Protocol.PowerLock));
        var result = await phone.Next(Protocol.TResult);
        Assert.Equal((Protocol.ResultPower, 1, "ok"), (result.A, result.B, result.S));

        await phone.Send(Messages.Clipboard("from the phone"));
        // Send does not wait for the clipboard to be written, so this polls the file for up to 5
        // s.
        for (var i = 0; i < 50 && !(File.Exists(clipboardFile) && File.ReadAllText(clipboardFile) == "from the phone"); i++) await Task.Delay(100);
        Assert.Equal("from the phone", File.ReadAllText(clipboardFile));
        File.WriteAllText(clipboardFile, "copied on the PC"); // another program copies
        // The server picks up the changed file and pushes its text to the phone.
        Assert.Equal("copied on the PC", (await phone.Next(Protocol.TClipboard)).S);
    }
}

/// <summary>The task manager, Remote Android and discovery, each from the phone's side.</summary>
public class PhoneJobTests
{
    /// <summary>
    /// Reads the list message as the parser lays it out: a type byte, a big-endian 16-bit count at
    /// offset 1, then entries from offset 3. Each entry has a 16-byte head, with the big-endian pid
    /// at 0, bit 0 of byte 4 as the protected flag and the name length at byte 15, followed by that
    /// many UTF-8 name bytes.
    /// </summary>
    static List<(int Pid, bool Protected, string Name)> ParseProcessList(byte[] raw)
    {
        var list = new List<(int, bool, string)>();
        var n = BinaryPrimitives.ReadUInt16BigEndian(raw.AsSpan(1));
        for (int i = 0, o = 3; i < n; i++)
        {
            var len = raw[o + 15];
            list.Add((BinaryPrimitives.ReadInt32BigEndian(raw.AsSpan(o)), (raw[o + 4] & 1) != 0, Encoding.UTF8.GetString(raw, o + 16, len)));
            o += 16 + len;
        }
        return list;
    }

    [Fact]
    public async Task Task_manager_lists_processes_and_ends_only_what_it_may()
    {
        // The server uses the real process list, and a child sleep process gives an unprotected
        // target.
        using var pc = new TestServer((vault, desktop, input) => new RemoteLaptopServer(vault, desktop, input) { Port = 0, Processes = new ProcessSource() });
        using var phone = new Phone();
        await phone.PairAndConnect(pc.Port, pc.Server.OpenPairing());
        await phone.Send(Messages.HelloInfo("Pixel"));
        using var child = Process.Start("sleep", "60");

        await phone.Send(Messages.ProcessSub(true));
        var list = ParseProcessList(await phone.NextRaw(Protocol.TProcessList));
        var self = list.Single(p => p.Pid == Environment.ProcessId);
        Assert.True(self.Protected);
        Assert.Contains(list, p => p.Pid == child.Id && p.Name == "sleep" && !p.Protected);

        await phone.Send(Messages.EndTask(self.Pid, self.Name));
        var refused = await phone.Next(Protocol.TResult);
        Assert.Equal((Protocol.ResultEndTask, 0), (refused.A, refused.B));
        Assert.Contains("RemoteLaptop itself", refused.S);

        // A pid sent with the wrong name is refused and the child keeps running; only the matching
        // pid and name end it.
        await phone.Send(Messages.EndTask(child.Id, "bash"));
        Assert.Equal(0, (await phone.Next(Protocol.TResult)).B);
        Assert.False(child.HasExited);

        await phone.Send(Messages.EndTask(child.Id, "sleep"));
        var ended = await phone.Next(Protocol.TResult);
        Assert.Equal((1, "ok"), (ended.B, ended.S));
        Assert.True(child.WaitForExit(5000));
    }

    [Fact]
    public async Task Remote_Android_shows_the_phone_and_sends_input_back()
    {
        using var pc = new TestServer();
        var frames = new List<AndroidFrame>();
        var changed = new SemaphoreSlim(0);
        var closed = new TaskCompletionSource<string>();
        AndroidSession? session = null;
        // Handlers are attached when the server opens the session; Frame can be raised away from
        // the test thread, so the list is locked, while Changed and Closed signal the test.
        pc.Server.AndroidSessionOpened += s =>
        {
            session = s;
            s.Frame += f => { lock (frames) frames.Add(f); };
            s.Changed += () => changed.Release();
            s.Closed += why => closed.TrySetResult(why);
        };
        using var phone = new Phone();
        await phone.PairAndConnect(pc.Port, pc.Server.OpenPairing());

        // A hello with the touch capability and a 1080 × 2400 screen is accepted with ReasonOk,
        // after which the PC sends its name.
        await phone.Send(AndroidProtocol.HelloMsg(AndroidProtocol.CapTouchA11y, 1080, 2400, 420, 0));
        Assert.Equal((true, AndroidProtocol.ReasonOk), AndroidProtocol.ParseAccept(await phone.NextRaw(AndroidProtocol.TAccept)));
        Assert.Equal("TestPC", (await phone.Next(Protocol.THelloInfo)).S);

        // The PC acks a phone frame by its sequence number and raises Frame with the same width
        // and JPEG bytes.
        await phone.Send(Messages.Frame(7, 1080, 2400, new byte[] { 0xFF, 0xD8, 1, 2 }));
        Assert.Equal(7, (await phone.Next(Protocol.TFrameAck)).A);
        Assert.Equal((7, 1080, 4), (frames[0].Seq, frames[0].Width, frames[0].Jpeg.Length));

        await phone.Send(Messages.ScreenInfo(2400, 1080));
        await phone.Send(AndroidProtocol.Status(AndroidProtocol.StatusInputReady));
        await phone.Send(Messages.HelloInfo("Pixel 8"));
        // The screen info, the input-ready status and the hello each raise Changed, so three
        // releases are awaited before the session's fields are read.
        for (var i = 0; i < 3; i++) Assert.True(await changed.WaitAsync(5000));
        Assert.Equal((2400, 1080, true, "Pixel 8"), (session!.ScreenWidth, session.ScreenHeight, session.InputReady, session.PhoneName));

        // Calls on the session reach the phone as messages in call order; touch coordinates are
        // floats, so Y is rounded before it is compared.
        session.Touch(AndroidProtocol.TouchDown, 0.5f, 0.25f);
        session.Nav(AndroidProtocol.NavHome);
        session.Scroll(0.5f, 0.5f, 0, -3);
        session.Key(0x0D, true);
        session.Text("hi");
        var touch = AndroidProtocol.ParseTouch(await phone.NextRaw(AndroidProtocol.TTouch));
        Assert.Equal((AndroidProtocol.TouchDown, 0.25f), (touch.Action, MathF.Round(touch.Y, 3)));
        Assert.Equal(AndroidProtocol.NavHome, AndroidProtocol.ParseNav(await phone.NextRaw(AndroidProtocol.TNav)));
        Assert.Equal(-3, AndroidProtocol.ParseScroll(await phone.NextRaw(AndroidProtocol.TScroll)).Dy);
        Assert.Equal(0x0D, (await phone.Next(Protocol.TKey)).A);
        Assert.Equal("hi", (await phone.Next(Protocol.TText)).S);

        phone.Close();
        Assert.Equal("phone disconnected", await closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Discovery_answers_a_paired_phone_only()
    {
        using var pc = new TestServer();
        using var phone = new Phone();
        await phone.PairAndConnect(pc.Port, pc.Server.OpenPairing());
        using var stranger = new Phone();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var to = new IPEndPoint(IPAddress.Loopback, pc.Port);

        // Derives the discovery key from the phone's key and the PC's public key, and sends the
        // phone's public key with a fresh 8-byte nonce by UDP to the server's port. A reply counts
        // only if it parses against that nonce and key and names the PC's port; silence until
        // Phone.Soon(2) cancels gives null.
        async Task<byte[]?> Ask(Phone who)
        {
            var key = ReachKeys.Derive(who.Key, pc.Server.PublicKey, "disc");
            var nonce = Crypto.Random(8);
            await udp.SendAsync(DiscoveryResponder.BuildQuery(key, who.Pub, nonce), to);
            try { var r = await udp.ReceiveAsync(Phone.Soon(2)); return DiscoveryResponder.ParseReply(r.Buffer, nonce, key) == pc.Port ? r.Buffer : null; }
            catch (OperationCanceledException) { return null; }
        }

        // An unpaired phone gets no reply, while the paired one does.
        Assert.Null(await Ask(stranger));
        Assert.NotNull(await Ask(phone));
    }
}
