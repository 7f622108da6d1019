/*
 * Keeps one relay WebSocket per paired phone and turns signals arriving on it into sessions for
 * the server. SyncLoop periodically compares the vault's phones with the running rooms, starting a
 * RoomLoop for each new room and cancelling rooms whose phone is gone, or all rooms when the host
 * is disabled or the vault locked. Each RoomLoop reads relay messages. DATA frames go to the
 * current relayed session's stream. Sealed signals, after replay and rate checks, either start a
 * relayed session over a RelayStream or launch Punch, which answers with its own UDP candidates
 * and tries to open a direct path handed to the server as a RudpStream. Signals are AES-GCM sealed
 * with one per-phone key, and punch probes carry an HMAC made with another.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace RemoteLaptop.Core;

/// <summary>
/// Holds one relay room per paired phone (room = key derived from the two handshake keys, so the relay
/// cannot link a room back to a device) and is the PC end of the internet link.
/// </summary>
public sealed class RelayHost(
    RemoteLaptopServer server, ClientVault vault, ECDiffieHellman identity, Func<bool> enabled, InternetConfig cfg = null) : IDisposable
{
    // relay frame types
    public const byte TData = 0x01, TSignal = 0x02;
    // signal kinds
    public const byte KOffer = 0x01, KAnswer = 0x02, KRelay = 0x03;
    /// <summary>
    /// Punch packet kinds: PProbe is sent repeatedly toward the phone's candidates and PAck answers
    /// a received probe; CheckProbe accepts only these two.
    /// </summary>
    public const byte PProbe = 0x01, PAck = 0x02;
    /// <summary>
    /// Largest allowed difference, either way, between a signal's embedded time and local time;
    /// Open rejects signals outside it.
    /// </summary>
    public static readonly TimeSpan SignalMaxAge = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Bound as AES-GCM associated data in Seal and Open, so a signal only opens when both ends use
    /// the same value.
    /// </summary>
    static readonly byte[] Info = Encoding.ASCII.GetBytes("FRLS1");

    readonly RemoteLaptopServer _server = server;
    readonly ClientVault _vault = vault;
    readonly ECDiffieHellman _id = identity;
    readonly Func<bool> _enabled = enabled;
    /// <summary>
    /// A null config falls back to defaults.
    /// </summary>
    readonly InternetConfig _cfg = cfg ?? new InternetConfig();
    /// <summary>
    /// Created by Start; cancelling it stops SyncLoop and, through linked sources, every room.
    /// </summary>
    CancellationTokenSource _cts;
    Task _sync;

    public event Action<string> Log;
    /// <summary>
    /// Interval between reconciliation passes in SyncLoop, in milliseconds.
    /// </summary>
    public int SyncMs { get; set; } = 5000;

    /// <summary>
    /// Lower-case hex; the same two keys give the same name on every call, so a room keeps its
    /// entry in _rooms across sync passes.
    /// </summary>
    public static string Room(ECDiffieHellman mine, byte[] theirPub) =>
        Convert.ToHexString(ReachKeys.Derive(mine, theirPub, "relay room")).ToLowerInvariant();

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _sync = Task.Run(() => SyncLoop(_cts.Token));
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        lock (_rooms)
        {
            // Each RoomLoop sees its token cancelled and ends after its current wait or receive;
            // the tasks are not awaited.
            foreach (var (cts, _) in _rooms.Values) { try { cts.Cancel(); } catch { } }
            _rooms.Clear();
        }
    }

    /// <summary>
    /// Room name to the running RoomLoop and its linked source, locked because SyncLoop and Dispose
    /// use it from different threads.
    /// </summary>
    readonly Dictionary<string, (CancellationTokenSource Cts, Task Task)> _rooms = [];

    async Task SyncLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Desired rooms, rebuilt on each pass; left empty when the host is disabled or the
                // vault is locked, which tears every room down below.
                var want = new Dictionary<string, byte[]>();
                if (_enabled() && _vault.IsUnlocked)
                    foreach (var p in _vault.Phones())
                    {
                        // A phone whose stored key is not valid hex or fails derivation is skipped
                        // rather than stopping the whole pass.
                        try { var pub = Convert.FromHexString(p.PublicKey); want[Room(_id, pub)] = pub; }
                        catch { }
                    }
                lock (_rooms)
                {
                    // ToList copies the stale keys so the dictionary can be changed while
                    // iterating.
                    foreach (var k in _rooms.Keys.Where(k => !want.ContainsKey(k)).ToList())
                    { _rooms[k].Cts.Cancel(); _rooms.Remove(k); }
                    foreach (var (room, pub) in want)
                        if (!_rooms.ContainsKey(room))
                        {
                            // Linked to the sync token so stopping the host also stops this room.
                            var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            _rooms[room] = (cts, Task.Run(() => RoomLoop(room, pub, cts.Token)));
                        }
                }
            }
            catch (Exception e) when (e is not OperationCanceledException) { Log?.Invoke("relay sync: " + e.Message); }
            // Cancellation during the wait just lets the while condition end the loop.
            try { await Task.Delay(SyncMs, ct); } catch (OperationCanceledException) { }
        }
    }

    // ---- signal crypto ----

    /// <summary>signal = [kind][time 8][sid 8][count 1][ip 4 + port 2]*, sealed with the pairing key.</summary>
    public static byte[] Seal(byte[] sigKey, int kind, byte[] sid, IReadOnlyList<IPEndPoint> cands, long nowMs)
    {
        // Example: two candidates give 1 + 8 + 8 + 1 + 12 = 30 plaintext bytes.
        var inner = new byte[1 + 8 + 8 + 1 + 6 * cands.Count];
        inner[0] = (byte)kind;
        // Time is written big-endian, most significant byte first, the order Open reads it back
        // in.
        for (var i = 0; i < 8; i++) inner[1 + i] = (byte)(nowMs >> (56 - 8 * i));
        // Only the first 8 bytes of sid are sealed.
        Array.Copy(sid, 0, inner, 9, 8);
        // The count is one byte, and Open refuses more than 16.
        inner[17] = (byte)cands.Count;
        var o = 18;
        foreach (var c in cands)
        {
            c.Address.GetAddressBytes().CopyTo(inner, o); // IPv4, 4 bytes
            inner[o + 4] = (byte)(c.Port >> 8);
            inner[o + 5] = (byte)c.Port;
            o += 6;
        }
        // A fresh random 12-byte nonce per signal, sent in the clear so the receiver can decrypt.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[inner.Length];
        var tag = new byte[16];
        using (var aead = new AesGcm(sigKey, 16)) aead.Encrypt(nonce, inner, ct, tag, Info);
        // Wire form is [TSignal][nonce 12][ciphertext][tag 16]; the 30-byte example becomes 59
        // bytes.
        var data = new byte[1 + 12 + ct.Length + 16];
        data[0] = TSignal;
        nonce.CopyTo(data, 1);
        ct.CopyTo(data, 13);
        tag.CopyTo(data, 13 + ct.Length);
        return data;
    }

    public sealed record Signal(int Kind, long TimeMs, byte[] Sid, IReadOnlyList<IPEndPoint> Cands);

    public static Signal Open(byte[] sigKey, byte[] msg, long nowMs)
    {
        // 47 bytes is the smallest sealed signal: type, nonce, an 18-byte header with no
        // candidates, and tag.
        if (msg.Length < 1 + 12 + 18 + 16 || msg[0] != TSignal) return null;
        try
        {
            // Everything between the nonce and the trailing tag is ciphertext.
            var len = msg.Length - 13 - 16;
            var inner = new byte[len];
            using (var aead = new AesGcm(sigKey, 16))
                aead.Decrypt(msg.AsSpan(1, 12), msg.AsSpan(13, len), msg.AsSpan(13 + len, 16), inner, Info);
            long t = 0;
            for (var i = 0; i < 8; i++) t = (t << 8) | inner[1 + i];
            var count = inner[17];
            // The length must match the count exactly, so truncated or padded plaintext is
            // rejected.
            if (count > 16 || inner.Length != 18 + 6 * count) return null;
            var cands = new List<IPEndPoint>();
            for (var i = 0; i < count; i++)
            {
                var o = 18 + 6 * i;
                // Port is big-endian, matching Seal.
                cands.Add(new IPEndPoint(new IPAddress(inner.AsSpan(o, 4)), (inner[o + 4] << 8) | inner[o + 5]));
            }
            // The difference is absolute, so signals dated too far ahead fail as well as old ones.
            if (Math.Abs(nowMs - t) > SignalMaxAge.TotalMilliseconds) return null; // replayed offer
            return new Signal(inner[0], t, inner[9..17], cands);
        }
        catch { return null; }
    }

    /// <summary>The punch payload: the session id says it is for us; HMAC proves the sender.</summary>
    public static byte[] Probe(byte[] punchKey, byte kind, byte[] sid)
    {
        // The tag is the first 16 bytes of the HMAC over the kind byte and the session id, so a
        // probe cannot be turned into an ack without the key.
        var tag = Crypto.Hmac(punchKey, [kind], sid)[..16];
        // 29 bytes: 4-byte marker, kind, 8-byte session id, 16-byte tag; CheckProbe requires
        // exactly this length.
        var d = new byte[5 + 8 + 16];
        d[0] = (byte)'F'; d[1] = (byte)'R'; d[2] = (byte)'L'; d[3] = (byte)'P';
        d[4] = kind;
        sid.CopyTo(d, 5);
        tag.CopyTo(d, 13);
        return d;
    }

    /// <summary>Returns the probe kind, or 0 if the packet is not a valid probe for this session.</summary>
    public static int CheckProbe(byte[] punchKey, byte[] d, int len, byte[] sid)
    {
        if (len != 29 || d[0] != 'F' || d[1] != 'R' || d[2] != 'L' || d[3] != 'P') return 0;
        var kind = d[4];
        if (kind is not (PProbe or PAck)) return 0;
        // A packet from another session fails here before any HMAC is computed.
        if (!d.AsSpan(5, 8).SequenceEqual(sid)) return 0;
        var want = Crypto.Hmac(punchKey, [kind], sid)[..16];
        // Constant-time comparison of the tag.
        return CryptographicOperations.FixedTimeEquals(want, d.AsSpan(13, 16)) ? kind : 0;
    }

    // ---- one relay connection per paired phone ----

    async Task RoomLoop(string room, byte[] phonePub, CancellationToken ct)
    {
        // Reconnect delay in ms; reset after a successful connect, doubled after each drop up to
        // 60000.
        var backoff = 1000;
        // Both keys come from the same identity pair with different labels, so the signal key and
        // punch key differ.
        var sigKey = ReachKeys.Derive(_id, phonePub, "sig");
        var punchKey = ReachKeys.Derive(_id, phonePub, "punch");
        var seen = new Queue<string>();       // replayed offers must not trigger a second session
        var offerTimes = new Queue<long>();   // rate limit so a phone with the key cannot stack sessions

        while (!ct.IsCancellationRequested)
        {
            // A new socket for each attempt, disposed at the end of the iteration.
            using var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25); // keeps the relay's idle timer reset across NATs
            Session session = null;
            CancellationTokenSource punchCts = null;
            // Relayed session writes and punch answers share this socket, and ClientWebSocket
            // allows only one outstanding send, so Send takes this lock.
            var sendLock = new SemaphoreSlim(1, 1);

            async Task Send(byte[] m)
            {
                await sendLock.WaitAsync(ct);
                try { await ws.SendAsync(m, WebSocketMessageType.Binary, true, ct); }
                finally { sendLock.Release(); }
            }

            try
            {
                // The room name is appended to the configured base, and role=pc marks this end.
                await ws.ConnectAsync(
                    new Uri(_cfg.RelayBase + room + "?role=pc"), ct);
                backoff = 1000;
                // Larger messages arrive in several fragments and are joined in ms.
                var buf = new byte[64 * 1024];
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(buf, ct);
                        // A close frame throws so the reconnect path below runs.
                        if (r.MessageType == WebSocketMessageType.Close) throw new IOException("relay closed");
                        ms.Write(buf, 0, r.Count);
                        // Messages over 1 MiB abort the connection.
                        if (ms.Length > 1 << 20) throw new IOException("message too large");
                    } while (!r.EndOfMessage);
                    var msg = ms.ToArray();
                    if (msg.Length == 0) continue;

                    if (msg[0] == TData)
                    {
                        // Strips the type byte and hands the payload to the current relayed
                        // session; with no session the data is dropped.
                        session?.Stream?.Feed(msg.AsMemory(1).ToArray());
                        continue;
                    }
                    var sig = Open(sigKey, msg, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    if (sig is null) continue;                // not ours, or too old
                    // Hex of the 8-byte session id, used as the replay key.
                    var sid = Convert.ToHexString(sig.Sid);
                    if (seen.Contains(sid)) continue;         // a replayed copy of an offer already served
                    // Only the last 128 ids are remembered.
                    seen.Enqueue(sid); if (seen.Count > 128) seen.Dequeue();
                    var now = Environment.TickCount64;
                    while (offerTimes.Count > 0 && now - offerTimes.Peek() > 60_000) offerTimes.Dequeue();
                    // Example: an eighth offer within a minute is accepted; a ninth is dropped
                    // until the oldest entry ages out.
                    if (offerTimes.Count >= 8) continue;      // a signal storm
                    offerTimes.Enqueue(now);

                    // This happens for any signal that passes the checks, whatever its kind.
                    session?.Dispose(); session = null;       // a new offer supersedes the previous session
                    punchCts?.Cancel(); punchCts = null;

                    if (sig.Kind == KRelay)
                    {
                        // Writes on the stream go back through Send as DATA frames on this socket.
                        var s = new Session { Stream = new RelayStream(Send) };
                        session = s;
                        Log?.Invoke("relay session");
                        // The server runs the session in the background; when it ends, the session
                        // is disposed, which completes the stream's input.
                        _ = _server.HandleStream(s.Stream, "relay", s.Cts.Token).ContinueWith(_ => s.Dispose());
                    }
                    else if (sig.Kind == KOffer)
                    {
                        // Linked to the room token so a dropped connection or a removed room also
                        // stops the punch.
                        punchCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        var pc = punchCts.Token;
                        // Punch runs in the background so this loop keeps reading, which lets a
                        // later signal cancel it.
                        _ = Task.Run(() => Punch(sig, sigKey, punchKey, Send, pc));
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Log?.Invoke("relay room: " + e.Message); }
            finally { session?.Dispose(); punchCts?.Cancel(); }

            // Adds up to 499 ms of jitter. Example: after a drop that followed a good connect, the
            // wait is 1000 to 1499 ms and backoff becomes 2000.
            try { await Task.Delay(backoff + Random.Shared.Next(500), ct); } catch (OperationCanceledException) { }
            backoff = Math.Min(60_000, backoff * 2);
        }
    }

    /// <summary>One relayed session: its stream and its cancellation.</summary>
    sealed class Session : IDisposable
    {
        /// <summary>
        /// Cancelled on Dispose to stop the server's handling of this session.
        /// </summary>
        public CancellationTokenSource Cts = new();
        public RelayStream Stream;
        public void Dispose()
        {
            try { Cts.Cancel(); } catch { }
            try { Stream?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// A stream over relay DATA frames: Feed supplies received bytes, writes go out
    /// in chunks of at most 60000 bytes.
    /// </summary>
    sealed class RelayStream : Stream
    {
        const int MaxChunk = 60000;
        /// <summary>
        /// Unbounded queue of received payloads, so Feed never blocks the receive loop.
        /// </summary>
        readonly Channel<byte[]> _in = Channel.CreateUnbounded<byte[]>();
        readonly Func<byte[], Task> _send;
        /// <summary>
        /// The chunk being read and the offset into it, kept across reads.
        /// </summary>
        byte[] _cur; int _off;
        public RelayStream(Func<byte[], Task> send) { _send = send; }
        public void Feed(byte[] d) => _in.Writer.TryWrite(d);

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        /// <summary>
        /// Sync wrappers block on the async versions.
        /// </summary>
        public override int Read(byte[] b, int o, int c) =>
            ReadAsync(b.AsMemory(o, c)).AsTask().GetAwaiter().GetResult();
        public override void Write(byte[] b, int o, int c) =>
            WriteAsync(b.AsMemory(o, c)).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_cur is null)
            {
                // Returns 0, the end of the stream, once Dispose has completed the channel and it
                // is empty.
                if (!await _in.Reader.WaitToReadAsync(ct) || !_in.Reader.TryRead(out _cur)) return 0;
                _off = 0;
            }
            // Copies from at most one fed chunk per call; a 100-byte chunk read into a 40-byte
            // buffer comes out as 40, 40, 20.
            var n = Math.Min(buffer.Length, _cur.Length - _off);
            _cur.AsMemory(_off, n).CopyTo(buffer);
            _off += n;
            if (_off >= _cur.Length) _cur = null;
            return n;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            var off = 0;
            while (off < data.Length)
            {
                // Example: 130000 bytes go out as frames carrying 60000, 60000 and 10000 bytes.
                var n = Math.Min(MaxChunk, data.Length - off);
                var frame = new byte[n + 1];
                frame[0] = TData;
                data.Slice(off, n).CopyTo(frame.AsMemory(1));
                // Each frame awaits Send, so frames keep their order and share the send lock with
                // signals.
                await _send(frame);
                off += MaxChunk;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Completing the writer lets pending reads finish with 0 once the queue drains.
            _in.Writer.TryComplete();
            base.Dispose(disposing);
        }
    }

    // ---- the punch ----

    async Task Punch(Signal offer, byte[] sigKey, byte[] punchKey, Func<byte[], Task> send, CancellationToken ct)
    {
        var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Becomes true once the socket belongs to the RUDP stream; until then the finally disposes
        // it.
        var handedOver = false;
        try
        {
            // STUN, probes and the direct session all use this one socket, so the mapped port
            // found is the one the phone probes.
            sock.Bind(new IPEndPoint(IPAddress.Any, 0));
            var seen = new List<IPEndPoint>();
            foreach (var s in _cfg.Stun)
            {
                // Entries are host:port, split at the final colon.
                var colon = s.LastIndexOf(':');
                try
                {
                    // Stun.Mapped blocks, so it runs on the thread pool; a failing server is
                    // skipped.
                    var m = await Task.Run(() => Stun.Mapped(sock, s[..colon], int.Parse(s[(colon + 1)..]), _cfg.StunMs), ct);
                    if (m is not null) seen.Add(m);
                }
                catch (Exception e) when (e is not OperationCanceledException) { }
                if (seen.Count >= 2) break; // a second server showing a different port means we are
                                            // symmetric-NATed and will never be punched into
            }
            // Example: answers with ports 40000 and 40000 pass, while 40000 and 40512 mean the
            // mapping changes per destination, so an answer with no candidates is sent and the
            // punch ends.
            if (seen.Count == 0 || (seen.Count >= 2 && seen[0].Port != seen[1].Port))
            {
                Log?.Invoke(seen.Count == 0 ? "punch: no STUN answer" : "punch: symmetric NAT on the PC side");
                await send(Seal(sigKey, KAnswer, offer.Sid, [], DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                return;
            }
            // The public mapping from the first STUN answer is listed first.
            var cands = new List<IPEndPoint> { seen[0] };
            if (_cfg.IncludeLocal)
            {
                // local addresses on the socket's port
                var localPort = ((IPEndPoint)sock.LocalEndPoint).Port;
                // At most four local addresses, skipping any equal to one already listed.
                foreach (var l in LocalAddresses.Enumerate().Take(4))
                {
                    var ep = new IPEndPoint(l.Ip, localPort);
                    if (!cands.Any(x => x.Equals(ep))) cands.Add(ep);
                }
            }
            await send(Seal(sigKey, KAnswer, offer.Sid, cands, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

            IPEndPoint peer = null;
            var buf = new byte[2048];
            // The whole probing phase is bounded by PunchMs from here.
            var deadline = Environment.TickCount64 + _cfg.PunchMs;
            long nextSend = 0;
            while (peer is null && Environment.TickCount64 < deadline && !ct.IsCancellationRequested)
            {
                var now = Environment.TickCount64;
                if (now >= nextSend)
                {
                    var probe = Probe(punchKey, PProbe, offer.Sid);
                    foreach (var c in offer.Cands)
                        try { sock.SendTo(probe, c); } catch { }
                    // Probes repeat every 150 ms to each candidate in the offer until a valid
                    // packet arrives.
                    nextSend = now + 150;
                }
                // Waits up to 50 ms (Poll takes microseconds) so resends keep their pace.
                if (!sock.Poll(50_000, SelectMode.SelectRead)) continue;
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                // A receive error skips this round instead of ending the punch.
                try { n = sock.ReceiveFrom(buf, ref from); }
                catch (SocketException) { continue; }
                var kind = CheckProbe(punchKey, buf, n, offer.Sid);
                // Packets that fail CheckProbe, including strays from other hosts, are ignored.
                if (kind == 0) continue;
                // The peer is the address the valid packet came from, which may differ from every
                // offered candidate.
                peer = (IPEndPoint)from;
                // A probe is answered with an ack; receiving an ack means the phone already saw
                // one of ours.
                if (kind == PProbe) sock.SendTo(Probe(punchKey, PAck, offer.Sid), peer);
            }
            if (peer is null) { Log?.Invoke("punch: no packets got through"); return; }

            // a few more acks so the phone's side confirms too
            for (var i = 0; i < 3; i++) sock.SendTo(Probe(punchKey, PAck, offer.Sid), peer);

            // The stream's id is the first four bytes of the session id, read big-endian.
            using var rudp = new RudpStream(sock, peer, BinaryPrimitives.ReadInt32BigEndian(offer.Sid));
            handedOver = true;
            Log?.Invoke("direct session from " + peer);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Stays here until the server finishes the direct session; the using declarations then
            // dispose the stream and the source.
            await _server.HandleStream(rudp, "direct", cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log?.Invoke("punch: " + e.Message); }
        finally { if (!handedOver) sock.Dispose(); }
    }
}
