/*
 * Provides a reliable, ordered byte stream to one peer over a UDP socket, with every packet tagged
 * by a connection id. Writes are cut into numbered segments of at most Mss bytes. Each segment is
 * held in _inflight until acknowledged, and a semaphore of Window slots limits how many are
 * outstanding. A receive thread files incoming segments by number, hands them to readers in order
 * through a channel, and answers with a cumulative ack plus a 32-bit selective bitmap. A timer
 * thread resends overdue segments with backoff, sends keepalives and fails the stream after DeadMs
 * of silence. Shared sequence state is guarded by _l, and Dispose sets the flag that ends both
 * loops.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace RemoteLaptop.Core;

public sealed class RudpStream : Stream
{
    /// <summary>
    /// Largest payload per data packet; with the 17-byte header a packet is 1117 bytes, which fits
    /// the 2048-byte receive buffer.
    /// </summary>
    public const int Mss = 1100;
    /// <summary>
    /// Most segments a writer may have outstanding; selectively acknowledged segments keep their
    /// slot until the cumulative ack passes them.
    /// </summary>
    public const int Window = 128;
    /// <summary>
    /// The receiver stores only sequence numbers from _expected to _expected+511; others are
    /// dropped but still answered with an ack.
    /// </summary>
    public const int RecvWindow = 512;
    public const int DeadMs = 20_000;
    public const int KeepaliveMs = 2_000;
    public int ReadTimeoutMs { get; set; }
    /// <summary>
    /// Given the zero-based count of packets sent so far, returning true skips sending that packet,
    /// though it is still counted.
    /// </summary>
    public Func<int, bool>? DropOut { get; set; }

    private const byte TData = 1, TAck = 2, TFin = 3;
    private readonly Socket _sock;
    private readonly IPEndPoint _peer;
    private readonly int _cid;
    private readonly object _l = new();
    /// <summary>
    /// Sorted by sequence number, so the first entry is always the oldest unacknowledged segment.
    /// </summary>
    private readonly SortedDictionary<int, Seg> _inflight = new();
    /// <summary>
    /// Segments that arrived at or past _expected, waiting for the gaps before them to fill.
    /// </summary>
    private readonly SortedDictionary<int, byte[]> _ooo = new();
    private readonly Channel<byte[]> _ready = Channel.CreateUnbounded<byte[]>();
    private readonly SemaphoreSlim _window = new(Window, Window);
    /// <summary>
    /// _expected is the next sequence to deliver and doubles as the cumulative ack, meaning all
    /// lower numbers arrived; _finSeq stays -1 until the peer's FIN gives its end.
    /// </summary>
    private int _nextSeq, _expected, _finSeq = -1, _outCount;
    private byte[]? _cur;
    private int _curOff;
    private bool _closed;
    private string? _failure;
    /// <summary>
    /// _lastRx starts at construction, so silence is timed from then; _lastTx starts at zero.
    /// </summary>
    private long _lastTx, _lastRx = Environment.TickCount64;
    /// <summary>
    /// Retransmit timeout in ms, set by Sample; an _srtt of zero means no sample has been taken
    /// yet.
    /// </summary>
    private long _rto = 300; private double _srtt;

    private sealed class Seg
    {
        public int Seq; public byte[] Data = Array.Empty<byte>();
        public long SentAt; public int Tx; public bool Sacked;
    }

    public RudpStream(Socket sock, IPEndPoint peer, int cid)
    {
        _sock = sock; _peer = peer; _cid = cid;
        new Thread(RxLoop) { IsBackground = true, Name = "rl-rudp-rx" }.Start();
        new Thread(TimerLoop) { IsBackground = true, Name = "rl-rudp-timer" }.Start();
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
    public override void SetLength(long v) => throw new NotSupportedException();
    public override int Read(byte[] b, int o, int c) => ReadAsync(b.AsMemory(o, c)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] b, int o, int c) => WriteAsync(b.AsMemory(o, c)).AsTask().GetAwaiter().GetResult();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        // A call returns bytes from at most one received segment, so it can return fewer bytes
        // than asked even when more are queued.
        if (_cur == null)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (ReadTimeoutMs > 0) cts.CancelAfter(ReadTimeoutMs);
            // A ReadTimeoutMs expiry becomes an IOException, while cancellation by the caller's
            // own token passes through unchanged.
            try
            {
                // False means the channel completed without error, after everything up to the
                // peer's FIN was delivered or on Dispose; this is end of stream.
                if (!await _ready.Reader.WaitToReadAsync(cts.Token)) return 0;
                if (!_ready.Reader.TryRead(out _cur)) return 0;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new IOException("no answer"); }
            catch (ChannelClosedException x) { throw new IOException(x.InnerException?.Message ?? "closed"); }
            _curOff = 0;
        }
        int n = Math.Min(buffer.Length, _cur.Length - _curOff);
        _cur.AsMemory(_curOff, n).CopyTo(buffer);
        _curOff += n;
        if (_curOff >= _cur.Length) _cur = null;
        return n;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        int off = 0;
        while (off < data.Length)
        {
            int n = Math.Min(Mss, data.Length - off);
            // Waits in 100 ms steps so that failure or close is noticed while the window is full.
            while (!await _window.WaitAsync(100, ct))
            {
                lock (_l) { if (_failure != null) throw new IOException(_failure); if (_closed) throw new IOException("closed"); }
            }
            Seg seg;
            lock (_l)
            {
                // A slot was taken above, so it is given back before throwing.
                if (_failure != null) { _window.Release(); throw new IOException(_failure); }
                if (_closed) { _window.Release(); throw new IOException("closed"); }
                seg = new Seg { Seq = _nextSeq++, Data = data.Slice(off, n).ToArray() };
                _inflight[seg.Seq] = seg;
            }
            Transmit(seg);
            off += n;
        }
    }

    /// <summary>
    /// Big-endian 32-bit write; Get reads it back.
    /// </summary>
    private static void Put(byte[] p, int o, int v) { p[o] = (byte)(v >> 24); p[o + 1] = (byte)(v >> 16); p[o + 2] = (byte)(v >> 8); p[o + 3] = (byte)v; }
    private static int Get(byte[] p, int o) => (p[o] << 24) | (p[o + 1] << 16) | (p[o + 2] << 8) | p[o + 3];

    /// <summary>
    /// Layout: four magic bytes, the type at 4, the connection id at 5, then two 32-bit fields at 9
    /// and 13 whose meaning depends on the type.
    /// </summary>
    private void Head(byte[] p, byte type) { p[0] = (byte)'F'; p[1] = (byte)'R'; p[2] = (byte)'L'; p[3] = (byte)'U'; p[4] = type; Put(p, 5, _cid); }

    private void Raw(byte[] p)
    {
        var drop = DropOut;
        if (drop != null && drop(Interlocked.Increment(ref _outCount) - 1)) return;
        // Send errors are ignored and loss is left to retransmission; _lastTx advances only on a
        // successful send.
        try { _sock.SendTo(p, _peer); _lastTx = Environment.TickCount64; } catch { }
    }

    private void Transmit(Seg s)
    {
        int cum;
        // Each send or resend piggybacks the current cumulative ack and restamps SentAt; raising
        // Tx above 1 makes Sample skip the segment afterwards.
        lock (_l) { cum = _expected; s.SentAt = Environment.TickCount64; s.Tx++; }
        var b = new byte[17 + s.Data.Length];
        Head(b, TData); Put(b, 9, s.Seq); Put(b, 13, cum);
        Buffer.BlockCopy(s.Data, 0, b, 17, s.Data.Length);
        Raw(b);
    }

    private void SendAck()
    {
        var b = new byte[17]; Head(b, TAck);
        int bits = 0, cum;
        lock (_l)
        {
            cum = _expected;
            // Bit i marks that _expected+1+i is held; with _expected 10 and 12 and 13 held, bits
            // is 0b110 = 6.
            for (int i = 0; i < 32; i++) if (_ooo.ContainsKey(_expected + 1 + i)) bits |= 1 << i;
        }
        Put(b, 9, cum); Put(b, 13, bits);
        Raw(b);
    }

    private void SendFin()
    {
        var b = new byte[17]; Head(b, TFin);
        int next, cum;
        lock (_l) { next = _nextSeq; cum = _expected; }
        // _nextSeq is one past the last segment assigned, which tells the peer where this stream
        // ends.
        Put(b, 9, next); Put(b, 13, cum);
        Raw(b);
    }

    private void RxLoop()
    {
        var buf = new byte[2048];
        while (true)
        {
            lock (_l) { if (_closed) break; }
            int n; EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                // Half-second poll, so the closed flag is rechecked at least that often.
                if (!_sock.Poll(500_000, SelectMode.SelectRead)) continue;
                n = _sock.ReceiveFrom(buf, ref ep);
            }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { Fail("socket closed"); break; }
            // Drops short packets, foreign magic, other connection ids and other senders.
            if (n < 17 || buf[0] != 'F' || buf[1] != 'R' || buf[2] != 'L' || buf[3] != 'U') continue;
            if (Get(buf, 5) != _cid || !_peer.Equals(ep)) continue;
            _lastRx = Environment.TickCount64;
            switch (buf[4])
            {
                case TData:
                    // Data and FIN packets carry a cumulative ack without a bitmap.
                    OnAck(Get(buf, 13), 0, false);
                    OnData(Get(buf, 9), buf, 17, n - 17);
                    break;
                case TAck:
                    OnAck(Get(buf, 9), Get(buf, 13), true);
                    break;
                case TFin:
                    OnAck(Get(buf, 13), 0, false);
                    OnFin(Get(buf, 9));
                    break;
            }
        }
    }

    private void OnData(int seq, byte[] buf, int off, int len)
    {
        lock (_l)
        {
            if (seq >= _expected && seq < _expected + RecvWindow && !_ooo.ContainsKey(seq) && len > 0)
            {
                // Copied because buf is reused for the next receive.
                _ooo[seq] = buf.AsSpan(off, len).ToArray();
                while (_ooo.TryGetValue(_expected, out var d))
                {
                    _ooo.Remove(_expected);
                    _ready.Writer.TryWrite(d);
                    _expected++;
                }
                // Once all segments below the peer's FIN sequence are delivered, readers get end
                // of stream.
                if (_finSeq >= 0 && _expected >= _finSeq) _ready.Writer.TryComplete();
            }
        }
        // Acks even duplicates and out-of-window segments, so a lost ack is repaired.
        SendAck();
    }

    private void OnFin(int seq)
    {
        lock (_l)
        {
            _finSeq = seq;
            if (_expected >= _finSeq) _ready.Writer.TryComplete();
        }
        SendAck();
    }

    private void OnAck(int cum, int bits, bool hasBits)
    {
        Seg? fast = null;
        int acked = 0;
        lock (_l)
        {
            long now = Environment.TickCount64;
            // Iterates a copy because entries are removed during the loop.
            foreach (var s in _inflight.Values.ToList())
            {
                if (s.Seq < cum)
                {
                    // A selectively acked segment was already sampled when it was marked.
                    if (!s.Sacked) Sample(s, now);
                    _inflight.Remove(s.Seq);
                    acked++;
                }
                else if (hasBits && s.Seq > cum && s.Seq - cum - 1 < 32 &&
                         ((bits >> (s.Seq - cum - 1)) & 1) != 0 && !s.Sacked)
                {
                    s.Sacked = true;
                    Sample(s, now);
                }
            }
            // Example: inflight 5..8 with 6, 7, 8 marked; segment 5 is unmarked with three marked
            // after it, so it is resent once if more than 20 ms old.
            if (hasBits && _inflight.Count > 0)
            {
                var first = _inflight.First().Value;
                int sackedAfter = _inflight.Values.Count(x => x.Sacked && x.Seq > first.Seq);
                if (!first.Sacked && sackedAfter >= 3 && now - first.SentAt > 20) fast = first;
            }
        }
        // Only cumulative acks free window slots.
        if (acked > 0) _window.Release(acked);
        if (fast != null) Transmit(fast);
    }

    private void Sample(Seg s, long now)
    {
        // Resent segments give no sample, because the ack cannot be tied to one send.
        if (s.Tx != 1) return;
        double rtt = now - s.SentAt;
        _srtt = _srtt == 0 ? rtt : 0.875 * _srtt + 0.125 * rtt;
        // First sample of 100 gives srtt 100 and rto 240; a next sample of 180 gives srtt 110 and
        // rto 260.
        _rto = Math.Max(120, Math.Min(2000, (long)(_srtt * 2 + 40)));
    }

    private void TimerLoop()
    {
        while (true)
        {
            Thread.Sleep(25);
            var resend = new List<Seg>();
            lock (_l)
            {
                if (_closed) break;
                long now = Environment.TickCount64;
                if (now - _lastRx > DeadMs) { FailLocked("the other side stopped answering"); break; }
                foreach (var s in _inflight.Values)
                {
                    if (s.Sacked) continue;
                    // Doubles per resend, capped at a factor of 32 and 4 s: with rto 300, Tx 3
                    // waits 1200 and Tx 6 waits 4000.
                    long backoff = Math.Min(4_000, _rto << Math.Min(5, s.Tx - 1));
                    if (now - s.SentAt >= backoff)
                    {
                        // The return leaves the loop as well as the lock.
                        if (s.Tx > 40) { FailLocked("the other side stopped answering"); return; }
                        resend.Add(s);
                    }
                }
            }
            foreach (var s in resend) Transmit(s);
            // Keepalive after 2 s without sending, so the peer's DeadMs timer does not fire.
            if (Environment.TickCount64 - _lastTx > KeepaliveMs) SendAck();
        }
    }

    private void Fail(string why) { lock (_l) FailLocked(why); }
    private void FailLocked(string why)
    {
        // The first reason wins, and none is recorded after close.
        if (_failure != null || _closed) return;
        _failure = why;
        // Readers see the failure once queued data is read.
        _ready.Writer.TryComplete(new IOException(why));
    }

    protected override void Dispose(bool disposing)
    {
        // What is still unacknowledged goes on being resent until the other side has it, stops answering or closes too.
        SpinWait.SpinUntil(() => { lock (_l) return _inflight.Count == 0 || _failure != null || _closed || _finSeq >= 0; }, DeadMs);
        lock (_l)
        {
            // A repeated Dispose skips the FIN and the socket disposal.
            if (_closed) { base.Dispose(disposing); return; }
            _closed = true;
            _ready.Writer.TryComplete();
        }
        // FIN is never acknowledged or resent, so it is sent three times against loss.
        for (int i = 0; i < 3; i++) SendFin();
        // The stream owns the socket; disposing it also ends RxLoop's receive.
        try { _sock.Dispose(); } catch { }
        base.Dispose(disposing);
    }
}
