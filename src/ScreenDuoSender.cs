using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace RemoteLaptop.Core;

/// <summary>
/// The PC's half of Screen Duo: dials the phone, says hello, asks for a screen size, then
/// streams H.264 and reports whatever the phone does with its finger. A class rather
/// than a loop so the window can watch it (who answered, how many frames went out) and
/// stop it with a Task.
/// </summary>
public sealed class ScreenDuoSender : IDisposable
{
    private const int TypePointer = 3;
    private const int TypePing = 4;
    private const int TypePong = 5;
    private const int TypeScroll = 6;
    private const int TypeBye = 7;
    private const int TypeRequestKeyframe = 8;
    private const int TypeWelcome = 17;
    private const int TypeDisplay = 18;

    private readonly IH264Source _source;
    private readonly SemaphoreSlim _write = new(1, 1);
    private TcpClient? _tcp;
    private Stream? _s;
    public long FramesSent;

    public event Action<string>? Log;
    public event Action<ScreenDuoWire.Welcome, ScreenDuoPairing.Target>? Connected;
    /// <summary>The phone's new resolution; the caller restarts the source.</summary>
    public event Action<ScreenDuoWire.Screen>? DisplayChanged;
    public event Action<ScreenDuoWire.Pointer>? Pointer;
    public event Action<ScreenDuoWire.Scroll>? Scroll;
    /// <summary>Why it ended.</summary>
    public event Action<string>? Ended;

    public ScreenDuoWire.Welcome? Welcome { get; private set; }
    public ScreenDuoPairing.Target? Link { get; private set; }
    public string ClientName { get; init; } = Environment.MachineName;
    public int Fps { get; init; } = 30;
    /// <summary>How long each dial attempt may take before the next path is tried.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// For a USB target: make the path work if it can (adb forward), and say yes only if
    /// it can. A target it says no to is skipped without dialling.
    /// </summary>
    public Func<int, bool>? PrepareLoopback { get; init; }
    /// <summary>Which size to ask for, given the phone's screen. Default: PaneW x PaneH.</summary>
    public Func<ScreenDuoWire.Screen, (int W, int H)>? SizeFor { get; init; }

    public ScreenDuoSender(IH264Source source) => _source = source;

    /// <summary>PaneW x PaneH is the size the phone draws in; pick that.</summary>
    public static (int W, int H) DefaultSize(ScreenDuoWire.Screen s)
    {
        int w = s.PaneW > 0 ? s.PaneW : s.ScreenW;
        int h = s.PaneH > 0 ? s.PaneH : s.ScreenH;
        if (w <= 0 || h <= 0)
        {
            w = 1920;
            h = 1080;
        }
        // No reason to encode more pixels than any phone panel has.
        if (w > 2560)
        {
            h = (int)Math.Round(h * 2560.0 / w);
            w = 2560;
        }
        return (w & ~1, h & ~1);
    }

    /// <summary>
    /// Try each target in order; the first one that accepts a TCP connection within
    /// <see cref="ConnectTimeout"/> wins.
    /// </summary>
    public async Task<(TcpClient Tcp, ScreenDuoPairing.Target Target)?> DialAsync(
        IReadOnlyList<ScreenDuoPairing.Target> targets, int port, CancellationToken ct)
    {
        foreach (var t in targets)
        {
            if (t.Host == "127.0.0.1" && PrepareLoopback is not null && !PrepareLoopback(port))
            {
                Log?.Invoke($"USB (adb): no adb device, skipped");
                continue;
            }
            var client = new TcpClient { NoDelay = true };
            try
            {
                using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
                to.CancelAfter(ConnectTimeout);
                await client.ConnectAsync(t.Host, port, to.Token).ConfigureAwait(false);
                Log?.Invoke($"{t.Label} {t.Host}:{port} answered");
                return (client, t);
            }
            catch (Exception e) when (e is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                client.Dispose();
                Log?.Invoke($"{t.Label} {t.Host}:{port}: {e.Message}");
            }
            catch { client.Dispose(); throw; }
        }
        return null;
    }

    /// <summary>Run a Screen Duo session on an already-open connection. The sender does not own it.</summary>
    public async Task<string> RunAsync(Stream s, int auth, string secret, ScreenDuoPairing.Target? link, CancellationToken ct)
    {
        _s = s;
        Link = link;
        await SendAsync(ScreenDuoWire.Hello(auth, secret, ClientName, ScreenDuoWire.CapPointer | ScreenDuoWire.CapScroll), ct);

        ScreenDuoWire.Frame? first;
        using (var hto = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            hto.CancelAfter(TimeSpan.FromSeconds(5));
            try { first = await ScreenDuoWire.ReadAsync(s, hto.Token); }
            catch (OperationCanceledException)
            {
                return End(ct.IsCancellationRequested ? "stopped on this PC" : "the phone did not answer in 5 s");
            }
        }
        if (first is null)
            return End("the phone closed the connection");
        if (first.Type == TypeBye)
            return End(ScreenDuoWire.ByeText(ScreenDuoWire.ParseBye(first.Payload).Reason));
        if (first.Type != TypeWelcome)
            return End("the phone did not answer as Screen Duo");

        var welcome = ScreenDuoWire.ParseWelcome(first.Payload);
        if (welcome.Status != 0)
            return End($"the phone refused (status {welcome.Status})");
        Welcome = welcome;
        Connected?.Invoke(welcome, link ?? new ScreenDuoPairing.Target("?", false, "?"));

        var sizeFor = SizeFor ?? DefaultSize;
        var (vw, vh) = sizeFor(welcome.Screen);
        await SendAsync(ScreenDuoWire.Config(vw, vh, Fps, ScreenDuoWire.CodecAvc), ct);
        _source.Start(vw, vh, Fps);

        // Two directions run concurrently: the phone's replies (reader) and our pictures (loop here).
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        long lastHeard = Environment.TickCount64;
        string? reason = null;
        var reader = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    var f = await ScreenDuoWire.ReadAsync(s, cts.Token);
                    if (f is null)
                    {
                        // Clean EOF is the phone hanging up, unless the connection is
                        // already being torn down for another reason.
                        reason ??= "the phone closed the connection";
                        break;
                    }
                    Interlocked.Exchange(ref lastHeard, Environment.TickCount64);
                    switch (f.Type)
                    {
                        case TypePing: await SendAsync(ScreenDuoWire.Pong(f.Payload), cts.Token); break;
                        case TypePointer: Pointer?.Invoke(ScreenDuoWire.ParsePointer(f.Payload)); break;
                        case TypeScroll: Scroll?.Invoke(ScreenDuoWire.ParseScroll(f.Payload)); break;
                        case TypeRequestKeyframe: _source.RequestKeyframe(); break;
                        case TypeDisplay: DisplayChanged?.Invoke(ScreenDuoWire.ParseDisplay(f.Payload)); break;
                        case TypeBye: reason ??= ScreenDuoWire.ByeText(ScreenDuoWire.ParseBye(f.Payload).Reason); cts.Cancel(); return;
                        case TypePong: break;
                    }
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
            {
                reason ??= cts.IsCancellationRequested ? null : "connection lost: " + e.Message;
            }
            cts.Cancel();
        });

        // A dead pipe must be noticed without waiting for another frame to be
        // written into it - keep pinging, and treat silence as loss.
        var pinger = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    await Task.Delay(ScreenDuoWire.PingIntervalMs, cts.Token);
                    if (Environment.TickCount64 - Interlocked.Read(ref lastHeard) > ScreenDuoWire.TimeoutMs)
                    {
                        reason ??= "the phone went quiet for 5 s";
                        cts.Cancel();
                        return;
                    }
                    await SendAsync(ScreenDuoWire.Ping(Environment.TickCount64), cts.Token);
                }
            }
            catch { }
        });

        // The phone's clock is not this one's; stamp frames with our own.
        var swTime = Stopwatch.StartNew();
        bool sawKey = false;
        try
        {
            while (!cts.IsCancellationRequested)
            {
                var au = await _source.NextAsync(cts.Token);
                if (au is null) { reason ??= "the picture source stopped"; break; }
                // The decoder on the phone needs the first picture to be a keyframe.
                // Anything before it is thrown away.
                if (!sawKey && !au.Key) continue;
                sawKey = true;
                await SendAsync(ScreenDuoWire.Video(au.Key ? ScreenDuoWire.VideoFlagKey : 0,
                    swTime.Elapsed.Ticks / 10, au.Data), cts.Token);
                Interlocked.Increment(ref FramesSent);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
            reason ??= cts.IsCancellationRequested ? null : "connection lost: " + e.Message;
        }

        if (reason is null && ct.IsCancellationRequested)
        {
            reason = "stopped on this PC";
            // Best effort: say why, so the phone's screen comes back at once.
            try
            {
                using var hto = new CancellationTokenSource(500);
                await SendAsync(ScreenDuoWire.ByeMsg(0, "stopped"), hto.Token);
            }
            catch { }
        }
        cts.Cancel();
        try { await Task.WhenAll(reader, pinger).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        return End(reason ?? "ended");
    }

    /// <summary>Dial the phone over any available path, then run the session. The connection is closed on exit.</summary>
    public async Task<string> ConnectAndRunAsync(ScreenDuoPairing.Offer offer, ScreenDuoLink link,
        string? peer, int auth, string secret, CancellationToken ct)
    {
        var targets = ScreenDuoPairing.Targets(offer, link, peer);
        if (targets.Count == 0)
            return End(link == ScreenDuoLink.Wifi
                ? "Wi-Fi only is chosen, but the phone has no Wi-Fi address"
                : "no address to reach the phone");
        var hit = await DialAsync(targets, offer.Port, ct);
        if (hit is null)
            return End(link switch
            {
                ScreenDuoLink.Usb => "USB only is chosen, but the phone could not be reached over USB (plug in the cable, turn on USB debugging or USB tethering)",
                ScreenDuoLink.Wifi => "Wi-Fi only is chosen, but the phone could not be reached over Wi-Fi (same network? firewall?)",
                _ => "the phone could not be reached over USB or Wi-Fi",
            });
        _tcp = hit.Value.Tcp;
        using (_tcp)
            return await RunAsync(_tcp.GetStream(), auth, secret, hit.Value.Target, ct);
    }

    private string End(string r)
    {
        Ended?.Invoke(r);
        Log?.Invoke("Screen Duo ended: " + r);
        return r;
    }

    private async Task SendAsync(byte[] m, CancellationToken ct)
    {
        // Ping, pong and video go out from different tasks.
        await _write.WaitAsync(ct);
        try
        {
            await _s!.WriteAsync(m, ct);
            await _s.FlushAsync(ct);
        }
        finally { _write.Release(); }
    }

    public void Dispose()
    {
        try { _tcp?.Dispose(); } catch { }
        _source.Dispose();
    }
}
