using System.Threading.Channels;

namespace RemoteLaptop.Core;

/// <summary>An Android frame as it comes off the wire: the JPEG plus framebuffer dimensions.</summary>
public sealed record AndroidFrame(int Seq, int Width, int Height, byte[] Jpeg);

/// <summary>
/// One connected Android phone, as seen from the PC — the phone counterpart of
/// the server's Remote Laptop session. It does not own a socket: it reads and writes its
/// messages through a Protocol.Channel.
/// </summary>
public sealed class AndroidSession : IDisposable
{
    // Message type bytes this session switches on.
    private const byte MIdentify = 1, MScreen = 2, MFrame = 3, MPing = 32, MPong = 33, MBye = 127;

    private readonly Protocol.Channel _ch;

    public AndroidProtocol.Hello Hello { get; }
    public string PhoneName { get; private set; }
    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }
    public int Status { get; private set; }
    /// <summary>Frames received, which is the fact the status line reports (not a per-second
    /// rate).</summary>
    public int FramesReceived { get; private set; }

    /// <summary>A frame arrived — handed on at once. Nothing buffers or batches a frame:
    /// decoding IS the pacing. Raised on the reader loop.</summary>
    public event Action<AndroidFrame>? Frame;
    /// <summary>Something the UI renders changed: phone name, size or status.</summary>
    public event Action? Changed;
    /// <summary>Session ended, with a reason ("phone disconnected", "phone stopped sharing").</summary>
    public event Action<string>? Closed;

    // Own outbound queue and writer task, so a slow send never stalls the reader and the
    // ping keeps going while the reader waits on a large frame.
    private readonly Channel<byte[]> _out = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _cts = new();
    private long _lastHeard = Environment.TickCount64;

    /// <summary>Last ping round-trip in ms; -1 until one comes back. Rendered as-is.</summary>
    public long LastRttMs { get; private set; } = -1;

    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan PingEvery { get; init; } = TimeSpan.FromSeconds(5);

    public AndroidSession(Protocol.Channel ch, AndroidProtocol.Hello hello, string phoneName)
    {
        _ch = ch;
        Hello = hello;
        PhoneName = phoneName;
        ScreenWidth = hello.Width;
        ScreenHeight = hello.Height;
    }

    public bool InputReady => (Status & AndroidProtocol.StatusInputReady) != 0;
    public bool RootInput => (Status & AndroidProtocol.StatusRootInput) != 0;

    // try, not await: these are called from UI handlers that cannot await, and a frame of
    // mouse motion must never block the UI thread on a slow consumer.
    private void Send(byte[] m) { if (!_cts.IsCancellationRequested) _out.Writer.TryWrite(m); }

    public void Touch(int action, float x, float y) => Send(AndroidProtocol.Touch(action, x, y));
    public void Scroll(float x, float y, int dx, int dy)
    { if (dx != 0 || dy != 0) Send(AndroidProtocol.Scroll(x, y, dx, dy)); }
    public void Nav(int action) { if (action is >= AndroidProtocol.NavBack and <= AndroidProtocol.NavMax) Send(AndroidProtocol.Nav(action)); }
    public void Key(int vk, bool down) { if (vk > 0 && vk <= 254) Send(Messages.Key(vk, down)); }
    public void Text(string s) { if (!string.IsNullOrEmpty(s)) Send(Messages.Text(s)); }
    public void Settings(int fps, int quality, int maxWidth) => Send(Messages.Settings(fps, quality, maxWidth, false, 0));
    public void Stop() => Send(Messages.Bye(0));
    public void Dispose() { try { _cts.Cancel(); } catch { } _out.Writer.TryComplete(); }

    public async Task RunAsync(CancellationToken outer)
    {
        using var link = CancellationTokenSource.CreateLinkedTokenSource(outer, _cts.Token);
        var ct = link.Token;
        string reason = "closed";

        // The writer drains the queue AND owns the ping.
        var writer = Task.Run(async () =>
        {
            try
            {
                var nextPing = Environment.TickCount64 + (long)PingEvery.TotalMilliseconds;
                while (!ct.IsCancellationRequested)
                {
                    using var tick = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    tick.CancelAfter(500);
                    try
                    {
                        if (!await _out.Reader.WaitToReadAsync(tick.Token)) return;
                        while (_out.Reader.TryRead(out var m))
                        {
                            await _ch.SendAsync(m, ct);
                            if (m.Length == 2 && m[0] == MBye) { link.Cancel(); return; }
                        }
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* tick */ }

                    if (Environment.TickCount64 >= nextPing)
                    {
                        await _ch.SendAsync(Messages.Ping(Environment.TickCount64), ct);
                        nextPing += (long)PingEvery.TotalMilliseconds;
                    }
                    if (Environment.TickCount64 - Interlocked.Read(ref _lastHeard) > IdleTimeout.TotalMilliseconds)
                    { reason = "phone stopped answering"; link.Cancel(); return; }
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        }, CancellationToken.None);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var raw = await _ch.ReceiveAsync(ct);
                if (raw is null) { reason = "phone disconnected"; break; }
                Interlocked.Exchange(ref _lastHeard, Environment.TickCount64);
                if (raw.Length == 0) continue;

                switch (raw[0])
                {
                    // Hand the frame on at once — the read loop does nothing else, so the
                    // socket stays drained and decoding is what paces the phone. No
                    // decoded-bitmap slot, no queue, no drop counter.
                    case MFrame:
                    {
                        var f = Messages.Decode(raw);
                        FramesReceived++;
                        try { Frame?.Invoke(new AndroidFrame(f.A, f.B, f.C, f.Data)); } catch { }
                        // the phone counts acks against its own outstanding cap, so each frame
                        // is acked by its own sequence number
                        Send(Messages.FrameAck(f.A));
                        break;
                    }
                    case MScreen:
                    {
                        // the resolution changes mid-session — without this the view kept the
                        // handshake's size and the new frames were scaled against it
                        var s = Messages.Decode(raw);
                        if (s.A > 0 && s.B > 0) { ScreenWidth = s.A; ScreenHeight = s.B; Fire(); }
                        break;
                    }
                    case MIdentify:
                    {
                        var m = Messages.Decode(raw);
                        if (string.IsNullOrWhiteSpace(m.S)) break;
                        PhoneName = m.S; Fire();
                        break;
                    }
                    case AndroidProtocol.TStatus:
                        Status = AndroidProtocol.ParseStatus(raw);
                        Fire();
                        break;
                    case MPing:
                        Send(Messages.Pong(Messages.Decode(raw).T));
                        break;
                    case MPong:
                        LastRttMs = Environment.TickCount64 - Messages.Decode(raw).T;
                        break;
                    case MBye:
                        reason = "phone stopped sharing"; link.Cancel();
                        break;
                }
            }
        }
        catch (OperationCanceledException) { if (outer.IsCancellationRequested) reason = "disconnected on this PC"; }
        catch (IOException e) { reason = "network: " + e.Message; }
        finally
        {
            try { link.Cancel(); } catch { }
            _out.Writer.TryComplete();
            try { await writer; } catch { }
            try { Closed?.Invoke(reason); } catch { }
        }
    }

    private void Fire() { try { Changed?.Invoke(); } catch { } }
}
