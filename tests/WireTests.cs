/*
 * Tests pin the byte layouts of the Messages, AndroidProtocol, ScreenDuoWire and TaskManagerWire
 * formats with hand-written arrays. Bad input must raise IOException with an exact message, and
 * out-of-range values are clamped or cut when encoded. They also check Screen Duo pairing offers
 * and the targets made from them, and how AnnexBSplitter groups H.264 NAL units into access units
 * whether the bytes arrive whole or in pieces.
 */
using System.Text;
using RemoteLaptop.Core;

/// <summary>Encode and decode of the three wire formats, and the errors a bad message must raise.</summary>
public class WireTests
{
    /// <summary>
    /// The first byte picks the message type. Each case must throw an IOException, or a subtype,
    /// whose message is exactly the given text.
    /// </summary>
    [Theory]
    [InlineData(new byte[0], "empty message")]
    [InlineData(new byte[] { 18, 4, 1 }, "bad button")]
    [InlineData(new byte[] { 20, 0, 255, 1 }, "bad key")]
    [InlineData(new byte[] { 21, 0, 3, 65 }, "bad text")]
    [InlineData(new byte[] { 3, 0, 0, 0, 1, 0, 1 }, "short frame")]
    [InlineData(new byte[] { 3, 0, 0, 0, 1, 0, 1, 0, 1, 2 }, "bad frame format")]
    [InlineData(new byte[] { 16, 0, 1, 0, 1, 9 }, "trailing bytes")]
    [InlineData(new byte[] { 32, 1 }, "short message")]
    [InlineData(new byte[] { 83, 6 }, "bad power action")]
    [InlineData(new byte[] { 86, 0, 0, 0, 1, 3, 65 }, "bad name")]
    [InlineData(new byte[] { 64, 3, 0, 0, 187, 128, 2, 3, 192 }, "bad codec")]
    public void Messages_refuse_malformed_input(byte[] raw, string error)
        => Assert.Equal(error, Assert.ThrowsAny<IOException>(() => Messages.Decode(raw)).Message);

    [Fact]
    public void Messages_round_trip_and_cut_text_on_a_character()
    {
        // Encoding clamps or rounds each field, so 90, 5 and 5000 come back as 60, 10 and 3840,
        // and true comes back as 1.
        var settings = Messages.Decode(Messages.Settings(90, 5, 5000, true, 64));
        Assert.Equal((60, 10, 3840, 1, 64L), (settings.A, settings.B, settings.C, settings.D, settings.T));
        // C is read big-endian from 7 and 128: 7 × 256 + 128 = 1920. With no flag byte, D and T
        // decode as 0.
        var old = Messages.Decode(new byte[] { 48, 30, 70, 7, 128 }); // a peer without the auto flag
        Assert.Equal((30, 1920, 0, 0L), (old.A, old.C, old.D, old.T));
        // Relative moves are clamped to the signed 16-bit range.
        Assert.Equal((-32768, 32767), (Messages.Decode(Messages.MouseRel(-40000, 40000)).A, Messages.Decode(Messages.MouseRel(-40000, 40000)).B));
        // An absolute x of 2.0 is past the top of the range and clamps to 65535.
        Assert.Equal(65535, Messages.Decode(Messages.MouseAbs(2f, 0f)).A);
        // The é takes two UTF-8 bytes, and the cut drops it whole, leaving 4095 characters instead
        // of half a character.
        var text = Messages.Decode(Messages.Text(new string('a', 4095) + "é"));
        Assert.Equal(4095, text.S!.Length);
        Assert.Equal("ü", Messages.Decode(Messages.Clipboard("ü")).S);
        var info = Messages.Decode(Messages.ComputerInfo(2, 1, 5, [new byte[] { 1, 2, 3, 4, 5, 6 }]));
        Assert.Equal((2, 1, 5, 6), (info.A, info.B, info.C, info.Data!.Length));
        // A name of 70 characters comes back cut to 64.
        var end = Messages.Decode(Messages.EndTask(7, new string('x', 70)));
        Assert.Equal((7, 64), (end.A, end.S!.Length));
        Assert.Equal(new byte[] { 9, 9 }, Messages.Decode(new byte[] { 200, 9, 9 }).Data); // unknown types pass through
    }

    [Fact]
    public void Android_messages_round_trip_and_refuse_bad_ones()
    {
        // The trailing 5 is read back as 1, and a leading 1 is filled in as the record's first
        // field.
        var hello = AndroidProtocol.ParseHello(AndroidProtocol.HelloMsg(AndroidProtocol.CapText, 1080, 2400, 420, 5));
        Assert.Equal(new AndroidProtocol.Hello(1, AndroidProtocol.CapText, 1080, 2400, 420, 1), hello);
        // A zero width is refused.
        Assert.Throws<IOException>(() => AndroidProtocol.ParseHello(AndroidProtocol.HelloMsg(0, 0, 2400, 420, 0)));
        var old = AndroidProtocol.HelloMsg(0, 1080, 2400, 420, 0);
        // Zeroing byte 1 makes the message fail to parse, and so does cutting it to 9 bytes.
        old[1] = 0;
        Assert.Throws<IOException>(() => AndroidProtocol.ParseHello(old));
        Assert.Throws<IOException>(() => AndroidProtocol.ParseHello(old[..9]));
        Assert.Throws<IOException>(() => AndroidProtocol.ParseTouch(new byte[] { AndroidProtocol.TTouch, 4, 0, 0, 0, 0 }));
        Assert.Throws<IOException>(() => AndroidProtocol.ParseNav(AndroidProtocol.Nav(AndroidProtocol.NavMax + 1)));
        Assert.Throws<IOException>(() => AndroidProtocol.ParseAccept(new byte[] { AndroidProtocol.TAccept, 1 }));
        // Scroll clamps 3 to 1, −1 to 0 and −50000 to −32768, and keeps 5.
        Assert.Equal((1f, 0f, -32768, 5), AndroidProtocol.ParseScroll(AndroidProtocol.Scroll(3f, -1f, -50000, 5)));
    }

    [Fact]
    public async Task Screen_Duo_frames_read_back_and_bad_ones_are_refused()
    {
        // Two frames sit back to back in one stream. Each ReadAsync takes exactly one, and returns
        // null at a clean end.
        var two = new MemoryStream([.. ScreenDuoWire.Config(540, 1200, 30), .. ScreenDuoWire.ByeMsg(ScreenDuoWire.ByeBusy, "busy")]);
        Assert.Equal(ScreenDuoWire.TConfig, (await ScreenDuoWire.ReadAsync(two, default))!.Type);
        var bye = ScreenDuoWire.ParseBye((await ScreenDuoWire.ReadAsync(two, default))!.Payload);
        Assert.Equal((ScreenDuoWire.ByeBusy, "busy"), (bye.Reason, bye.Text));
        Assert.Null(await ScreenDuoWire.ReadAsync(two, default));
        Assert.Equal(ScreenDuoWire.ByeProtocol, ScreenDuoWire.ParseBye([]).Reason);

        async Task<Exception> Bad(byte[] raw) => await Assert.ThrowsAnyAsync<IOException>(() => ScreenDuoWire.ReadAsync(new MemoryStream(raw), default));
        var frame = ScreenDuoWire.Ping(1);
        // A ping cut to 5 or 12 bytes ends mid-frame. The cases below corrupt byte 0, byte 4 and
        // the four bytes from offset 6, and each one is caught by its own check.
        Assert.IsType<EndOfStreamException>(await Bad(frame[..5]));
        Assert.IsType<EndOfStreamException>(await Bad(frame[..12]));
        Assert.Equal("bad FDUO magic", (await Bad([0, .. frame[1..]])).Message);
        Assert.Equal("FDUO version 1", (await Bad([.. frame[..4], 1, .. frame[5..]])).Message);
        Assert.Equal("bad FDUO length", (await Bad([.. frame[..6], 255, 0, 0, 0])).Message);
        Assert.Throws<IOException>(() => ScreenDuoWire.ParseWelcome(new byte[15]));
        Assert.Throws<IOException>(() => ScreenDuoWire.ParsePointer(new byte[10]));
        // Worked case: inputs 2 and 1 on a 1920 by 1080 screen expect 3240 and −11520.
        Assert.Equal((1080 * 3.0, -1920 * 6.0), ScreenDuoWire.WheelFor(2f, 1f, 1920, 1080));
    }

    [Fact]
    public void Screen_Duo_offers_are_checked_and_turned_into_targets()
    {
        // The JSON is read after a single leading byte, here "p". Reject returns the error code
        // carried by the exception.
        string Reject(string json) => Assert.Throws<ScreenDuoPairing.RejectException>(() => ScreenDuoPairing.ParseHello(Encoding.UTF8.GetBytes("p" + json))).Code;
        // Only version 1 is accepted. A missing token, port 80, the wrong t value or text that is
        // not JSON each give bad_request.
        Assert.Equal("version", Reject("""{"t":"SD_HELLO","v":2,"token":"a","port":4000}"""));
        Assert.Equal("bad_request", Reject("""{"t":"SD_HELLO","v":1,"port":4000}"""));
        Assert.Equal("bad_request", Reject("""{"t":"SD_HELLO","v":1,"token":"a","port":80}"""));
        Assert.Equal("bad_request", Reject("""{"t":"SD_ACCEPT","v":1,"token":"a","port":4000}"""));
        Assert.Equal("bad_request", Reject("not json"));

        var offer = ScreenDuoPairing.ParseHello(ScreenDuoPairing.HelloJson("tok", 4000, ["10.1.1.5", "192.168.42.129", "127.0.0.1"], 1080, 2400, 420));
        Assert.Equal((1080, 2400, 420, 3), (offer.ScreenW, offer.ScreenH, offer.Dpi, offer.Hosts.Count));
        string Hosts(ScreenDuoLink link, string? peer = null) =>
            string.Join(" ", ScreenDuoPairing.Targets(offer, link, peer).Select(t => $"{t.Label}={t.Host}"));
        Assert.Equal("USB (adb)=127.0.0.1 USB=192.168.42.129 Wi-Fi=10.1.1.5", Hosts(ScreenDuoLink.Auto));
        Assert.Equal("Wi-Fi=10.1.1.5", Hosts(ScreenDuoLink.Wifi));
        Assert.Equal("USB (adb)=127.0.0.1 USB=192.168.42.129", Hosts(ScreenDuoLink.Usb, "10.9.9.9"));
        offer = offer with { Hosts = ["192.168.42.129"] };
        // With no Wi-Fi host in the offer, Auto falls back to the peer address for Wi-Fi.
        Assert.Equal("USB (adb)=127.0.0.1 USB=192.168.42.129 Wi-Fi=10.9.9.9", Hosts(ScreenDuoLink.Auto, "10.9.9.9"));
    }

    [Fact]
    public void The_splitter_groups_NAL_units_into_access_units_however_they_arrive()
    {
        // Each unit is 8 bytes: a 4-byte start code, the type byte, a byte whose top bit marks a
        // first slice, and two payload bytes.
        byte[] Nal(int type, bool firstSlice = true) => [0, 0, 0, 1, (byte)type, (byte)(firstSlice ? 0x80 : 0), 0x11, 0x22];
        // The stream is SPS, PPS, IDR, a second IDR slice, a non-IDR slice, then SPS, PPS, IDR
        // again.
        byte[] stream = [.. Nal(7), .. Nal(8), .. Nal(5), .. Nal(5, false), .. Nal(1), .. Nal(7), .. Nal(8), .. Nal(5)];
        var whole = new AnnexBSplitter().Push(stream, flush: true);
        var split = new AnnexBSplitter();
        var pieces = new List<AccessUnit>();
        // Three-byte chunks split start codes across calls, yet the result must match a single
        // whole push.
        foreach (var piece in stream.Chunk(3)) pieces.AddRange(split.Push(piece));
        // The final flush releases the last access unit still held by the splitter.
        pieces.AddRange(split.Push([], flush: true));
        foreach (var aus in new[] { whole, pieces })
        {
            // The second IDR slice has its first-slice bit clear, so it stays in the first unit (4
            // × 8 = 32 bytes). The lone type-1 slice makes an 8-byte unit, and the last three
            // units make 24 bytes.
            Assert.Equal(new[] { (true, true, 32), (false, false, 8), (true, true, 24) }, aus.Select(a => (a.Key, a.HasConfig, a.Data.Length)));
        }
        Assert.Equal(new[] { 7, 8, 5, 5 }, AnnexBSplitter.Nals(whole[0].Data).Select(n => n.Nal));
    }

    [Fact]
    public void The_process_list_is_laid_out_as_the_phone_reads_it()
    {
        var name = new string('a', 63) + "é";
        var wire = TaskManagerWire.Encode(new ProcSnapshot([new ProcSnapshot.Proc(513, name, 12.34, 1L << 33, true), new ProcSnapshot.Proc(2, "x", 250, 0)]));
        // The layout is: type 85, a two-byte count, then per process a 4-byte id (0,0,2,1 = 513),
        // the flag, CPU in tenths (12.34 → 123), a 4-byte field holding 2 for 1 << 33, four more
        // bytes, then the name length.
        Assert.Equal(new byte[] { 85, 0, 2, 0, 0, 2, 1, 1, 0, 123, 0, 0, 0, 2, 0, 0, 0, 0, 63 }, wire[..19]);
        // That is a 3-byte header and 16 fixed bytes per process plus its name. The first name is
        // cut to 63 bytes by dropping the two-byte é.
        Assert.Equal(3 + 16 + 63 + 16 + 1, wire.Length);
        // The second process starts at offset 82: id 2, flag 0, and CPU 250 stored as 2500 (9 ×
        // 256 + 196).
        Assert.Equal(new byte[] { 0, 0, 0, 2, 0, 9, 196 }, wire[82..89]);
        Assert.Equal(new byte[] { 85, 0, 0 }, TaskManagerWire.Encode(new ProcSnapshot()));
    }
}
