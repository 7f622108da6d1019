/*
 * Tests reaching the PC over the internet path with every server on loopback: each test instance
 * starts coturn as a STUN-only server on a free UDP port and the relay stub on a free TCP port,
 * and kills both on dispose. The PC is an in-process TestServer paired beforehand over plain TCP.
 * The phone's side is played in process with the core's own calls: a RoomStream joins the relay
 * room, sealed signals ask the PC's RelayHost for a relayed session or a direct one, and the
 * direct one is reached by exchanging UDP probes before a RudpStream carries the same handshake.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Channels;
using RemoteLaptop.Core;

/// <summary>Internet reach through the relay replacement and coturn on loopback, the phone played with the core's calls.</summary>
public class InternetTests : IDisposable
{
    /// <summary>
    /// UDP for the STUN server, TCP for the relay; each test instance gets its own pair.
    /// </summary>
    readonly int _stunPort = Started.FreePort(SocketType.Dgram), _relayPort = Started.FreePort();
    readonly Started _stun, _relay;

    public InternetTests()
    {
        _stun = new Started("turnserver", $"--stun-only -L 127.0.0.1 -p {_stunPort} --no-cli -n --log-file stdout");
        _relay = new Started("dotnet", $"run --no-build --project stubs/relay -- --urls http://127.0.0.1:{_relayPort}");
        // The relay is run from its existing build; waiting for ASP.NET Core's "Now listening"
        // line keeps tests from connecting before it accepts.
        _relay.WaitFor("Now listening");
    }

    public void Dispose() { _stun.Dispose(); _relay.Dispose(); }

    [Fact]
    public void Stun_tells_the_socket_its_own_address()
    {
        using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        sock.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // On loopback there is no address translation, so the mapped address must equal the
        // socket's own end point; a fresh port with no server gives no answer and null after 300
        // ms.
        Assert.Equal(sock.LocalEndPoint, Stun.Mapped(sock, "127.0.0.1", _stunPort, 5000));
        Assert.Null(Stun.Mapped(sock, "127.0.0.1", Started.FreePort(SocketType.Dgram), 300));
    }

    /// <summary>The phone's end of a relay room: DATA frames as a stream, signals on their own queue.</summary>
    sealed class RoomStream : Stream
    {
        public readonly ClientWebSocket Ws = new();
        /// <summary>
        /// Relay messages whose first byte is not TData, kept whole with that byte, such as sealed
        /// answers.
        /// </summary>
        public readonly Channel<byte[]> Signals = Channel.CreateUnbounded<byte[]>();
        /// <summary>
        /// Payloads of TData messages with the type byte removed, read in order as the stream's
        /// bytes.
        /// </summary>
        readonly Channel<byte[]> _data = Channel.CreateUnbounded<byte[]>();
        /// <summary>
        /// The chunk being read and how far into it; e.g. a 10-byte chunk read with a 4-byte buffer
        /// gives 4, 4 and 2 bytes, then the next chunk is taken.
        /// </summary>
        byte[]? _cur;
        int _off;

        public async Task Join(string url)
        {
            await Ws.ConnectAsync(new Uri(url), Phone.Soon());
            // A background loop gathers each whole WebSocket message into the 1 MiB buffer and
            // routes it by its first byte; when the socket stops being open or a receive fails,
            // the data queue is completed so reads return 0, while Signals stays open.
            _ = Task.Run(async () =>
            {
                var buf = new byte[1 << 20];
                while (Ws.State == WebSocketState.Open)
                {
                    int n = 0;
                    WebSocketReceiveResult r;
                    try { do { r = await Ws.ReceiveAsync(new ArraySegment<byte>(buf, n, buf.Length - n), default); n += r.Count; } while (!r.EndOfMessage); }
                    catch { break; }
                    var m = buf[..n];
                    await (m[0] == RelayHost.TData ? _data : Signals).Writer.WriteAsync(m[0] == RelayHost.TData ? m[1..] : m);
                }
                _data.Writer.TryComplete();
            });
        }

        public Task Send(byte[] m) => Ws.SendAsync(m, WebSocketMessageType.Binary, true, default);

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_cur == null)
            {
                // False from WaitToReadAsync means the queue is completed and empty, the end of
                // the stream.
                if (!await _data.Reader.WaitToReadAsync(ct) || !_data.Reader.TryRead(out _cur)) return 0;
                _off = 0;
            }
            var n = Math.Min(buffer.Length, _cur.Length - _off);
            _cur.AsMemory(_off, n).CopyTo(buffer);
            if ((_off += n) == _cur.Length) _cur = null;
            return n;
        }

        /// <summary>
        /// Each write goes out as its own relay message: TData followed by the bytes.
        /// </summary>
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
            => await Send([RelayHost.TData, .. data.ToArray()]);

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        /// <summary>
        /// Synchronous reads and writes block on the async versions.
        /// </summary>
        public override int Read(byte[] b, int o, int c) => ReadAsync(b.AsMemory(o, c)).AsTask().Result;
        public override void Write(byte[] b, int o, int c) => WriteAsync(b.AsMemory(o, c)).AsTask().Wait();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }

    /// <summary>
    /// Unix time in milliseconds, passed as the time to sealing and opening signals.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    [Fact]
    public async Task A_paired_phone_gets_a_relayed_and_a_direct_session()
    {
        using var pc = new TestServer();
        using var phone = new Phone();
        // Paired over plain TCP first, then the TCP link is closed; only the relay and the direct
        // UDP path are used afterwards.
        var pcPub = await phone.PairAndConnect(pc.Port, pc.Server.OpenPairing());
        phone.Close();
        // Room names are appended to RelayBase, so it ends in a slash; IncludeLocal is off, and
        // the one candidate later asserted is the loopback address that STUN reports here.
        var config = new InternetConfig { RelayBase = $"ws://127.0.0.1:{_relayPort}/", Stun = [$"127.0.0.1:{_stunPort}"], IncludeLocal = false };
        using var host = new RelayHost(pc.Server, pc.Vault, pc.Vault.Identity(), () => true, config);
        var log = new List<string>();
        host.Log += m => { lock (log) log.Add(m); };
        host.Start();

        // Both ends derive the same signal key from their own private key and the other's public
        // key, with "sig" as the label; "punch" gives the probe key the same way.
        var sigKey = ReachKeys.Derive(phone.Key, pcPub, "sig");
        var room = new RoomStream();
        await room.Join($"ws://127.0.0.1:{_relayPort}/{RelayHost.Room(phone.Key, pcPub)}?role=phone");

        // Relayed: until the PC has joined the room the relay drops what the phone says, so ask again.
        for (var attempt = 0; ; attempt++)
        {
            // A sealed request for a relayed session: a random 8-byte id and no candidates.
            await room.Send(RelayHost.Seal(sigKey, RelayHost.KRelay, Crypto.Random(8), [], Now));
            try
            {
                await phone.Open(room, Protocol.ModeConnect, null, pcPub).WaitAsync(TimeSpan.FromSeconds(2));
                break;
            }
            catch (TimeoutException) when (attempt < 10) { }
        }
        await phone.Send(Messages.HelloInfo("Pixel"));
        Assert.Equal("TestPC", (await phone.Next(Protocol.THelloInfo)).S);
        Assert.Equal(1920, (await phone.Next(Protocol.TScreenInfo)).A);

        // Direct: the offer goes through the relay, then both ends punch and talk over RudpStream.
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var sid = Crypto.Random(8);
        // The offer names the phone's UDP end point and an 8-byte session id; the sealed answer
        // comes back on Signals, not as stream data.
        await room.Send(RelayHost.Seal(sigKey, RelayHost.KOffer, sid, [(IPEndPoint)udp.LocalEndPoint!], Now));
        var answer = RelayHost.Open(sigKey, await room.Signals.Reader.ReadAsync(Phone.Soon()), Now)!;
        Assert.Equal(RelayHost.KAnswer, answer.Kind);
        var pcEnd = Assert.Single(answer.Cands);
        Assert.Equal(IPAddress.Loopback, pcEnd.Address);

        var punchKey = ReachKeys.Derive(phone.Key, pcPub, "punch");
        var buf = new byte[2048];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        // Probes go out until a valid reply comes back: each round waits up to 200 ms (200,000 µs)
        // for a datagram, and CheckProbe gives 0 for anything that is not a probe for this session
        // under the punch key, which keeps the loop going.
        for (var kind = 0; kind == 0;)
        {
            udp.SendTo(RelayHost.Probe(punchKey, RelayHost.PProbe, sid), pcEnd);
            if (!udp.Poll(200_000, SelectMode.SelectRead)) continue;
            kind = RelayHost.CheckProbe(punchKey, buf, udp.ReceiveFrom(buf, ref from), sid);
        }
        // The reply must come from the PC's candidate itself.
        Assert.Equal(pcEnd, from);
        // The session id's first 4 bytes, big-endian, identify the reliable UDP stream on the same
        // socket that punched through.
        var rudp = new RudpStream(udp, pcEnd, BinaryPrimitives.ReadInt32BigEndian(sid));
        await phone.Open(rudp, Protocol.ModeConnect, null, pcPub);
        await phone.Send(Messages.HelloInfo("Pixel"));
        Assert.Equal("TestPC", (await phone.Next(Protocol.THelloInfo)).S);
        Assert.Equal(1080, (await phone.Next(Protocol.TScreenInfo)).B);
        // The PC's log names the direct session and the phone's loopback address.
        lock (log) Assert.Contains(log, m => m.StartsWith("direct session from 127.0.0.1:"));
    }
}
