using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RemoteLaptop.Core;

/// <summary>The program started as the README starts it, with a fresh data folder, and used from a phone.</summary>
public class HostTests : IDisposable
{
    readonly string _home = Directory.CreateTempSubdirectory("rl-home-").FullName;
    public void Dispose() { try { Directory.Delete(_home, true); } catch { } }

    async Task<(Started Pc, Phone Phone, byte[] PcPub)> StartAndPair(string args = "--pin 1234")
    {
        var pc = Started.Program(_home, args);
        var code = pc.WaitFor("pairing code: ").Split(": ")[1];
        var qr = QrPayload.TryDecode(pc.WaitFor(QrPayload.Prefix))!;
        var phone = new Phone();
        var pcPub = await phone.PairAndConnect(Protocol.DefaultPort, code);
        Assert.Equal(qr.PublicKey, pcPub);
        pc.WaitFor("phone stored: Test phone");
        return (pc, phone, pcPub);
    }

    [Fact]
    public async Task The_printed_code_pairs_a_phone_and_a_wrong_PIN_ends_the_program()
    {
        var (pc, phone, _) = await StartAndPair();
        using (pc)
        using (phone)
        {
            await phone.Send(Messages.HelloInfo("Pixel"));
            Assert.Equal(1920, (await phone.Next(Protocol.TFrame, 30)).B);
        }
        using var wrong = Started.Program(_home, "--pin 9999");
        Assert.Contains("wrong PIN (1 failures)", wrong.WaitFor("wrong PIN"));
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

        await phone.Send(ScreenDuoPairing.HelloJson("tok123", port, ["127.0.0.1"], 1080, 2400, 420));
        Assert.Equal("SD_ACCEPT", ScreenDuoPairing.ParseReply(await phone.NextRaw(ScreenDuoPairing.TypeAccept)).t);

        using var link = await listener.AcceptTcpClientAsync(Phone.Soon());
        var s = link.GetStream();
        var hello = (await ScreenDuoWire.ReadAsync(s, Phone.Soon()))!;
        Assert.Equal(ScreenDuoWire.THello, hello.Type);
        Assert.Equal("tok123", Encoding.UTF8.GetString(hello.Payload, 4, hello.Payload[3]));
        var welcome = new byte[16];
        BinaryPrimitives.WriteUInt16BigEndian(welcome.AsSpan(2), 1080);
        BinaryPrimitives.WriteUInt16BigEndian(welcome.AsSpan(4), 2400);
        BinaryPrimitives.WriteUInt16BigEndian(welcome.AsSpan(8), 540);
        BinaryPrimitives.WriteUInt16BigEndian(welcome.AsSpan(10), 1200);
        await s.WriteAsync(ScreenDuoWire.Encode(ScreenDuoWire.TWelcome, welcome));
        var config = (await ScreenDuoWire.ReadAsync(s, Phone.Soon()))!;
        Assert.Equal((ScreenDuoWire.TConfig, 540, 1200), (config.Type, BinaryPrimitives.ReadUInt16BigEndian(config.Payload), BinaryPrimitives.ReadUInt16BigEndian(config.Payload.AsSpan(2))));
        ScreenDuoWire.Frame video;
        do video = (await ScreenDuoWire.ReadAsync(s, Phone.Soon(30)))!; while (video.Type != ScreenDuoWire.TVideo);
        Assert.Equal(ScreenDuoWire.VideoFlagKey, video.Payload[0] & ScreenDuoWire.VideoFlagKey);
        Assert.Contains(AnnexBSplitter.Nals(video.Payload[9..]), n => n.Nal == 5);

        var pointer = new byte[11];
        BinaryPrimitives.WriteSingleBigEndian(pointer.AsSpan(2), 0.5f);
        BinaryPrimitives.WriteSingleBigEndian(pointer.AsSpan(6), 0.25f);
        await s.WriteAsync(ScreenDuoWire.Encode(ScreenDuoWire.TPointer, pointer));
        pc.WaitFor("input: MoveTo { X = 0.5, Y = 0.25 }");
        pc.WaitFor("input: Button { Which = 1, Down = True }");

        await phone.Connect(Protocol.DefaultPort, Protocol.ModeConnect, null, pcPub);
        await phone.Send(ScreenDuoPairing.HelloJson("tok456", port, ["127.0.0.1"], 1080, 2400, 420));
        Assert.Equal("busy", ScreenDuoPairing.ParseReply(await phone.NextRaw(ScreenDuoPairing.TypeReject)).reason);
        await phone.Connect(Protocol.DefaultPort, Protocol.ModeConnect, null, pcPub);
        await phone.Send(Encoding.UTF8.GetBytes($"p{{\"t\":\"SD_HELLO\",\"v\":2,\"token\":\"tok789\",\"port\":{port}}}"));
        Assert.Equal("version", ScreenDuoPairing.ParseReply(await phone.NextRaw(ScreenDuoPairing.TypeReject)).reason);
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
            Thread.Sleep(1500);
        }
        Assert.Equal(1, web.Requests); // an immediate restart does not check again
        Assert.DoesNotContain("RemoteLaptop", File.ReadAllText(Path.Combine(_home, "RemoteLaptop", "runkey.json")));
    }
}
