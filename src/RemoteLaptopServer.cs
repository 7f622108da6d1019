using System;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteLaptop.Core;

/// <summary>
/// RemoteLaptop's peer. Streams this PC's screen and sound to a phone and takes mouse and keys
/// back. Phones pair once with a code and are then recognised by their public key.
/// </summary>
public sealed class RemoteLaptopServer : Protocol.IServerPolicy, IDisposable
{
    public int Port { get; init; } = Protocol.DefaultPort;
    public bool AllowAnyAddress { get; set; }
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public SelfGuard Guard { get; init; } = SelfGuard.ForThisProcess();

    /// <summary>Optional WoL: Macs of the PCs this one can wake, sent into the session.</summary>
    public Func<IReadOnlyList<byte[]>> WakeMacs { get; init; } = () => Array.Empty<byte[]>();

    readonly ClientVault _vault;
    readonly IScreenSource _screen;
    readonly IInputSink _input;
    readonly System.Security.Cryptography.ECDiffieHellman _identity;

    TcpListener? _listener;
    DiscoveryResponder? _discovery;
    CancellationTokenSource? _cts;
    volatile string? _code;
    DateTime _codeExpires;
    int _pairFailures;

    public event Action<string>? Log;
    /// <summary>Fires when a client introduces itself on a session, and again with null when the session ends.</summary>
    public event Action<string?>? SessionChanged;
    public IProcessSource? Processes { get; init; }
    public IPowerControl? Power { get; init; }
    public IClipboard? Clipboard { get; init; }
    public IMonitorSelect? Monitors { get; init; }
    public bool AllowPower { get; set; } = true;
    public bool AllowClipboard { get; set; }
    public bool AllowTaskManager { get; set; } = true;

    /// <summary>
    /// How long to wait for a connected client's first message after the handshake. The client
    /// always speaks first, so waiting longer than this only ties up a thread.
    /// </summary>
    public TimeSpan FirstMessageTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public event Action<AndroidSession>? AndroidSessionOpened;
    public bool AllowRemoteAndroid { get; set; } = true;
    public bool AllowRemoteLaptop { get; set; } = true;
    public bool AllowScreenDuo { get; set; } = true;

    /// <summary>
    /// Hands an accepted Screen Duo request to whatever will run it.
    /// </summary>
    public Action<ScreenDuoPairing.Offer, string /*v4|v6 peer*/>? ScreenDuoStart { get; set; }

    /// <summary>When it answers true, Screen Duo requests are refused as busy.</summary>
    public Func<bool>? ScreenDuoBusy { get; set; }

    /// <summary>Which network the streams the PC opens should claim first.</summary>
    public Func<ScreenDuoLink> ScreenDuoLinkChoice { get; set; } = () => ScreenDuoLink.Auto;

    /// <summary>Reports each Remote Android hello: the phone's screen size, whether it was accepted, and why not.</summary>
    public event Action<string, bool, string>? AndroidHelloReceived;

    // One client holds the session at a time.
    int _active;
    readonly IAudioSource? _audio;
    readonly List<CancellationTokenSource> _sessions = new();

    public RemoteLaptopServer(ClientVault vault, IScreenSource screen, IInputSink input,
        IAudioSource? audio = null)
    {
        _vault = vault; _screen = screen; _input = input; _audio = audio;
        _identity = vault.Identity();
    }

    public byte[] PublicKey => Crypto.EncodePublic(_identity);
    public string Fingerprint => Crypto.KeyFingerprint(PublicKey);
    public int BoundPort => (_listener?.LocalEndpoint as IPEndPoint)?.Port ?? Port;

    /// <summary>
    /// Bound to an address rather than the whole machine when the caller asked for one. Binding to
    /// 0.0.0.0 is what exposes the port on a hotspot, a VPN and the corporate LAN at once.
    /// </summary>
    public void Start(IPAddress? bind = null)
    {
        _cts = new CancellationTokenSource();
        var address = bind ?? IPAddress.Any;
        _listener = new TcpListener(address, Port);
        // An IPv6 listener takes IPv4 clients as well.
        if (address.AddressFamily == AddressFamily.InterNetworkV6) _listener.Server.DualMode = true;
        _listener.Start();
        try
        {
            _discovery = new DiscoveryResponder(_vault, _identity, () => BoundPort, () => AllowAnyAddress);
            _discovery.Log += m => Log?.Invoke("discovery: " + m);
            _discovery.Start(BoundPort, address);
        }
        catch (Exception ex) { _discovery = null; Log?.Invoke("discovery off: " + ex.Message); }
        _ = AcceptLoop(_cts.Token);
        Log?.Invoke($"listening on port {BoundPort}");
    }

    public void Stop()
    {
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        try { _discovery?.Dispose(); } catch { }
        _discovery = null; _code = null;
    }

    public void DisconnectAll()
    {
        lock (_sessions)
        {
            foreach (var session in _sessions)
                try { session.Cancel(); } catch { }
        }
    }

    public void Dispose() { Stop(); _identity.Dispose(); }

    // ---------------- pairing window ----------------

    public string OpenPairing()
    {
        _code = Protocol.NewCode();
        _codeExpires = DateTime.UtcNow + PairWindow;
        _pairFailures = 0;
        return _code;
    }

    public void ClosePairing() { _code = null; }
    public bool PairingOpen => _code != null && DateTime.UtcNow < _codeExpires;
    public TimeSpan PairWindow { get; init; } = TimeSpan.FromMinutes(5);
    public int MaxPairFailures { get; init; } = 3;

    string? Protocol.IServerPolicy.PairingCode => PairingOpen ? _code : null;
    void Protocol.IServerPolicy.PairFailed()
    {
        if (++_pairFailures >= MaxPairFailures) { _code = null; Log?.Invoke("pairing closed after wrong codes"); }
    }

    int Protocol.IServerPolicy.Admit(int mode, byte[]? clientStaticPub)
    {
        if (!_vault.IsUnlocked) return Protocol.StatusLocked;
        if (mode == Protocol.ModePair) return PairingOpen ? Protocol.StatusOk : Protocol.StatusPairingClosed;
        return _vault.IsPaired(clientStaticPub!) ? Protocol.StatusOk : Protocol.StatusUnknownPhone;
    }

    // ---------------- network ----------------

    async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(ct); }
            catch { break; }
            _ = Handle(client, ct);
        }
    }

    async Task Handle(TcpClient c, CancellationToken outer)
    {
        using (c)
        {
            var ip = (c.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
            if (!AddressPolicy.Allowed(ip, AllowAnyAddress))
            {
                Log?.Invoke($"refused {ip}: not a local or Tailscale address");
                return;
            }
            c.NoDelay = true;
            await HandleStream(c.GetStream(), ip.ToString(), outer);
        }
    }

    public async Task HandleStream(Stream s, string who, CancellationToken outer)
    {
        // Decide whether this connection owns the session before answering it. A second one is
        // refused after the handshake — its key is what proves who is being refused.
        var busy = Interlocked.CompareExchange(ref _active, 1, 0) != 0;
        for (int i = 0; busy && i < 40 && !outer.IsCancellationRequested; i++)
        {
            await Task.Delay(25, CancellationToken.None).ConfigureAwait(false);
            busy = Interlocked.CompareExchange(ref _active, 1, 0) != 0;
        }

        var planner = new InputPlanner();
        try
        {
            using var hs = CancellationTokenSource.CreateLinkedTokenSource(outer);
            hs.CancelAfter(HandshakeTimeout);   // a peer that will not finish must not hold a socket
            var keys = await Protocol.ServerHandshakeAsync(s, _identity,
                busy ? new BusyPolicy() : this, hs.Token);

            var ch = new Protocol.Channel(s, keys);

            if (keys.Mode == Protocol.ModePair)
            {
                await FinishPairing(ch, keys, outer);
                return;
            }

            // The client speaks first. Wait for whatever it is about to ask with — a hello from it,
            // or a request from the other agent ("what screens do you have?", a Screen Duo offer).
            // Bounded like the handshake: a peer that connects and then says nothing must not hold
            // a thread open indefinitely, the same as one that never finishes a handshake.
            byte[]? pending;
            using (var ctsRecv = CancellationTokenSource.CreateLinkedTokenSource(outer))
            {
                ctsRecv.CancelAfter(FirstMessageTimeout);
                pending = await ch.ReceiveAsync(ctsRecv.Token);
            }
            if (pending is null) return;

            if (AndroidProtocol.IsHello(pending))
            {
                await RunAndroidSession(ch, pending, outer);
                return;
            }

            if (ScreenDuoPairing.IsHello(pending))
            {
                await AnswerScreenDuo(ch, pending, who, outer);
                return;
            }

            if (!AllowRemoteLaptop)
            {
                Log?.Invoke($"{who}: Remote Laptop is off on this PC");
                await ch.SendAsync(Messages.Bye(2), outer);
                return;
            }

            await RunSession(ch, keys, planner, outer, pending);
        }
        catch (Protocol.HandshakeException ex) { Log?.Invoke($"{who}: {ex.Message} (status {ex.Status})"); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
                                   or System.Security.Cryptography.CryptographicException or SocketException)
        { Log?.Invoke($"{who}: {ex.Message}"); }
        finally
        {
            // Release any keys and buttons the client left held down.
            foreach (var a in planner.ReleaseAll())
                try { _input.Apply(a); } catch { }
            if (!busy)
            {
                Interlocked.Exchange(ref _active, 0);
                SessionChanged?.Invoke(null);
            }
        }
    }

    async Task FinishPairing(Protocol.Channel ch, Protocol.Keys keys, CancellationToken ct)
    {
        // A pairing window is for one phone, not for repeated guessing. Once somebody is in,
        // close it so the same code cannot be used again until the user re-opens pairing.
        _code = null;
        var raw = await ch.ReceiveAsync(ct);
        string name = "Phone";
        if (raw != null) { var m = Messages.Decode(raw); if (m.Type == Protocol.THelloInfo && !string.IsNullOrWhiteSpace(m.S)) name = m.S!; }
        var phone = _vault.AddPhone(name, keys.PeerStaticPub);
        await ch.SendAsync(Messages.HelloInfo(_vault.ComputerName), ct);
        Log?.Invoke($"paired {phone.Name} ({phone.Fingerprint})");
        Paired?.Invoke(phone);
    }

    public event Action<ClientVault.PairedPhone>? Paired;

    async Task AnswerScreenDuo(Protocol.Channel ch, byte[] raw, string who, CancellationToken outer)
    {
        ScreenDuoPairing.Offer offer;
        try { offer = ScreenDuoPairing.ParseHello(raw); }
        catch (ScreenDuoPairing.RejectException ex)
        {
            Log?.Invoke($"Screen Duo refused: {ex.Message}");
            await ch.SendAsync(ScreenDuoPairing.Reject(ex.Code), outer);
            return;
        }

        string? why = null;
        if (!_vault.IsUnlocked) why = "locked";
        else if (!AllowScreenDuo || ScreenDuoStart is null) why = "off";
        else if (ScreenDuoBusy?.Invoke() == true) why = "busy";

        if (why != null)
        {
            Log?.Invoke($"Screen Duo refused ({why})");
            await ch.SendAsync(ScreenDuoPairing.Reject(why), outer);
            return;
        }

        var link = ScreenDuoLinkChoice();
        await ch.SendAsync(ScreenDuoPairing.Accept(link), outer);
        Log?.Invoke($"Screen Duo: phone {offer.ScreenW}x{offer.ScreenH}, port {offer.Port}, {offer.Hosts.Count} address(es), token {offer.Token[..Math.Min(2, offer.Token.Length)]}..., link pc={ScreenDuoPairing.LinkName(link)} phone={(offer.PhoneLink is { } wanted ? ScreenDuoPairing.LinkName(wanted) : "-")}");
        ScreenDuoStart!(offer, who);
    }

    async Task RunAndroidSession(Protocol.Channel ch, byte[] helloRaw, CancellationToken outer)
    {
        var hello = AndroidProtocol.ParseHello(helloRaw);

        // A locked client never receives a screen, and a disabled one changes nothing — either way
        // the phone hears it and shows its state instead of a black picture.
        string why;
        int status = !_vault.IsUnlocked ? AndroidProtocol.ReasonLocked
                   : !AllowRemoteAndroid ? AndroidProtocol.ReasonOff
                   : AndroidProtocol.ReasonOk;
        await ch.SendAsync(AndroidProtocol.Accept(status == AndroidProtocol.ReasonOk, status), outer);
        if (status != AndroidProtocol.ReasonOk)
        {
            why = status == AndroidProtocol.ReasonLocked ? "this PC is locked"
                : status == AndroidProtocol.ReasonOff ? "Remote Android is switched off on this PC"
                : $"reason {status}";
            Log?.Invoke($"Remote Android refused (reason {status})");
            AndroidHelloReceived?.Invoke($"{hello.Width}x{hello.Height}", false, why);
            return;
        }

        AndroidHelloReceived?.Invoke($"{hello.Width}x{hello.Height}", true, "");
        await ch.SendAsync(Messages.HelloInfo(_vault.ComputerName), outer);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        lock (_sessions) _sessions.Add(cts);
        using var session = new AndroidSession(ch, hello, "Phone") { IdleTimeout = IdleTimeout };
        try
        {
            Log?.Invoke($"Remote Android: phone screen {hello.Width}x{hello.Height}, caps {hello.Caps}");
            AndroidSessionOpened?.Invoke(session);
            await session.RunAsync(cts.Token);
        }
        finally { lock (_sessions) _sessions.Remove(cts); }
    }

    async Task RunSession(Protocol.Channel ch, Protocol.Keys keys, InputPlanner planner,
        CancellationToken outer, byte[]? pending = null)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        lock (_sessions) _sessions.Add(cts);
        var ct = cts.Token;
        int fps = 30, quality = 70, maxWidth = 1920;
        bool procSub = false;
        Action<string>? clipHandler = null;
        bool auto = false; var autoQ = new AutoQuality(); int lastSent = 0, lastAcked = 0;
        var sentAt = new ConcurrentDictionary<int, long>();
        // Written by the receive loop and read by the frame loop; the idle timeout closes the
        // session when nothing has arrived in IdleTimeout, so a client that vanishes without a
        // reset cannot hold the slot forever.
        long lastHeard = Environment.TickCount64;
        string phoneName = "Phone";

        int audioKbps = 96, phoneCodecs = Protocol.CodecsPcm16;
        bool audioOn = false;
        AudioEncoder? encoder = null;              // built once a codec both sides decode is known
        var audioLock = new object();
        // Sound reaches the phone on its own bounded queue; a slow link drops the oldest packets.
        var audioQueue = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(8)
            { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        void AudioStart()
        {
            if (_audio is null) return;
            lock (audioLock)
            {
                var format = AudioEncoder.Choose(phoneCodecs, audioKbps);
                encoder = new AudioEncoder(format, _audio.SampleRate, _audio.Channels, audioKbps);
                audioQueue.Writer.TryWrite(Messages.AudioFormat(format.Codec, format.SampleRate,
                    format.Channels, format.FrameSamples));
                _audio.Start((pcm, pts) =>
                {
                    // Encoding happens on the capture callback; the socket write does not, so a
                    // slow link sheds frames from the queue instead of stalling playback here.
                    List<byte[]> chunks;
                    lock (audioLock)
                    {
                        if (encoder is null) return;
                        chunks = encoder.Push(pcm, pts);
                    }
                    foreach (var c in chunks) audioQueue.Writer.TryWrite(c);
                });
                Log?.Invoke($"sound on: {(format.Codec == Protocol.CodecOpus ? $"Opus {audioKbps} kbps" : "PCM")} {format.SampleRate} Hz x{format.Channels}");
            }
        }
        void AudioStop()
        {
            if (_audio is null) return;
            lock (audioLock)
            {
                if (encoder is null) return;
                encoder = null;
            }
            try { _audio.Stop(); } catch { }
            Log?.Invoke("sound off");
        }
        // Everything the phone asks of sound funnels through one method, so the option and the
        // capability it depends on cannot drift apart the way separate assignments can.
        void SetAudio(bool on, int kbps, int codecs)
        {
            bool want = on && kbps > 0 && _vault.IsUnlocked;
            bool refmt = false;
            lock (audioLock)
            {
                refmt = encoder != null && AudioEncoder.Choose(codecs, kbps) != encoder.Format;
                if (encoder != null && !refmt) encoder.SetBitrate(kbps);
            }
            phoneCodecs = codecs;
            audioKbps = kbps;
            if (!want || refmt) AudioStop();
            if (want && (refmt || encoder is null)) AudioStart();
            audioOn = want;
        }
        try
        {
            var (w, h) = _screen.DesktopSize;
            await ch.SendAsync(Messages.HelloInfo(_vault.ComputerName), ct);
            await ch.SendAsync(Messages.ScreenInfo(w, h), ct);

            // What this computer can be asked to do beyond looking at its screen. Built from the
            // local policy switches, so a switched-off feature does not exist on the wire at all.
            int caps = (AllowPower && Power != null ? Protocol.AllowPower : 0)
                     | (AllowClipboard && Clipboard != null ? Protocol.AllowClipboard : 0)
                     | (_screen is IPointerOverlay ? Protocol.AllowOwnCursor : 0);

            if (_screen is IPointerOverlay drawIntoFrame)
                drawIntoFrame.DrawPointer = true;

            await ch.SendAsync(Messages.ComputerInfo(Monitors?.MonitorCount ?? 1,
                Monitors?.Current ?? Protocol.MonitorAll, caps, WakeMacs()), ct);

            if (AllowClipboard && Clipboard != null)
            {
                clipHandler = t => { if (!ct.IsCancellationRequested) _ = ch.SendAsync(Messages.Clipboard(t), ct); };
                Clipboard.Changed += clipHandler;
            }

            async Task Frames()
            {
                // Ping every five seconds.
                long next = Environment.TickCount64 + 5000;
                while (!ct.IsCancellationRequested)
                {
                    bool la = Volatile.Read(ref auto);
                    int lw = la ? autoQ.Width   : Volatile.Read(ref maxWidth);
                    int lq = la ? autoQ.Quality : Volatile.Read(ref quality);
                    int lf = la ? autoQ.Fps     : Volatile.Read(ref fps);
                    if (lastSent - Volatile.Read(ref lastAcked) < 2)
                    {
                        var f = _screen.Capture(lw, lq);
                        if (f != null)
                        {
                            int id = Interlocked.Increment(ref lastSent);
                            sentAt[id] = Environment.TickCount64;
                            await ch.SendAsync(Messages.Frame(id, f.Width, f.Height, f.Jpeg), ct);
                            // A lone pointer position costs nothing and lets the phone follow
                            // the real mouse between captures.
                            await ch.SendAsync(Messages.Cursor(f.CursorX, f.CursorY), ct);
                        }
                    }
                    if (Environment.TickCount64 >= next)
                    {
                        await ch.SendAsync(Messages.Ping(Environment.TickCount64), ct);
                        next += 5000;
                    }
                    // A peer that has gone quiet has to be cut off: a connection that simply stops
                    // delivering would otherwise stay open on both ends indefinitely.
                    if (Environment.TickCount64 - Interlocked.Read(ref lastHeard) > IdleTimeout.TotalMilliseconds)
                    {
                        cts.Cancel();
                        break;
                    }
                    await Task.Delay(1000 / Math.Max(1, lf), ct);
                }
            }
            async Task TaskList()
            {
                // Once a second, and only while the phone has asked for the process list.
                while (!ct.IsCancellationRequested)
                {
                    if (Volatile.Read(ref procSub) && Processes != null && AllowTaskManager)
                    {
                        ProcSnapshot snap;
                        try { snap = Processes.Snapshot(); }
                        catch (Exception ex) { Log?.Invoke($"process read failed: {ex.Message}"); snap = new ProcSnapshot(); }
                        await ch.SendAsync(TaskManagerWire.Encode(Guard.Mark(snap)), ct);
                    }
                    await Task.Delay(1000, ct);
                }
            }

            var overlay = _screen as IPointerOverlay;
            async Task AudioSend()
            {
                await foreach (var payload in audioQueue.Reader.ReadAllAsync(ct))
                    await ch.SendAsync(payload, ct);
            }

            var frames = Task.Run(Frames, ct);
            var tasks = Task.Run(TaskList, ct);
            var sound = Task.Run(AudioSend, ct);
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The first message after a promotion arrived while deciding what this
                    // connection was and has to be worked like any other.
                    var raw = pending ?? await ch.ReceiveAsync(ct);
                    pending = null;
                    if (raw is null) break;
                    Interlocked.Exchange(ref lastHeard, Environment.TickCount64);
                    var m = Messages.Decode(raw);
                    switch (m.Type)
                    {
                        case Protocol.TBye: return;
                        case Protocol.THelloInfo:
                            if (!string.IsNullOrWhiteSpace(m.S)) phoneName = m.S!;
                            SessionChanged?.Invoke(phoneName);
                            Log?.Invoke($"{phoneName} connected");
                            break;
                        case Protocol.TSettings:
                            Volatile.Write(ref fps, Math.Clamp(m.A, 1, 60));
                            Volatile.Write(ref quality, Math.Clamp(m.B, 10, 95));
                            Volatile.Write(ref maxWidth, Math.Clamp(m.C, 320, 3840));
                            Volatile.Write(ref auto, m.D == 1);
                            autoQ.SetCaps(fps, quality, maxWidth);
                            if (m.T > 0 && (int)m.T != audioKbps)
                                SetAudio(audioOn, (int)m.T, phoneCodecs);
                            else if (m.T > 0) audioKbps = (int)m.T;
                            break;
                        case Protocol.TCursorMode:
                            if (overlay != null)
                            {
                                overlay.DrawPointer = m.A != 1;
                                Log?.Invoke(m.A == 1 ? "phone draws the pointer" : "pointer drawn into the picture");
                            }
                            break;
                        case Protocol.TAudioCtrl:
                            SetAudio(m.A == 1, audioKbps, m.B);
                            break;
                        case Protocol.TMonitor:
                            if (Monitors != null)
                            {
                                Monitors.Select(m.A);
                                var (sw, sh) = _screen.DesktopSize;
                                await ch.SendAsync(Messages.ScreenInfo(sw, sh), ct);
                            }
                            break;
                        case Protocol.TClipboard:
                            if (AllowClipboard && Clipboard != null && m.S != null) Clipboard.SetText(m.S);
                            break;
                        case Protocol.TPower:
                        {
                            string? r = !_vault.IsUnlocked ? "client locked"
                                      : !AllowPower || Power is null ? "power buttons are off on this PC"
                                      : Power.Do(m.A);
                            Log?.Invoke($"power {m.A} from {phoneName}: {r ?? "ok"}");
                            await ch.SendAsync(Messages.Result(Protocol.ResultPower, r == null, r ?? "ok"), ct);
                            break;
                        }
                        case Protocol.TProcessSub:
                            Volatile.Write(ref procSub, m.A == 1);
                            break;
                        case Protocol.TEndTask:
                        {
                            string? r = !_vault.IsUnlocked ? "client locked"
                                      : !AllowTaskManager || Processes is null ? "Task Manager is off on this PC"
                                      : Guard.Why(m.A, m.S ?? "") ?? Processes.EndTask(m.A, m.S ?? "");
                            Log?.Invoke($"end task {m.S} ({m.A}) from {phoneName}: {r ?? "ok"}");
                            await ch.SendAsync(Messages.Result(Protocol.ResultEndTask, r == null, r ?? "ok"), ct);
                            break;
                        }
                        case Protocol.TFrameAck:
                        {
                            // Clamp to frames actually sent, or a bogus ack would inflate lastAcked
                            // past lastSent and starve the backpressure window below forever.
                            if (m.A > Volatile.Read(ref lastAcked) && m.A <= Volatile.Read(ref lastSent))
                            {
                                Volatile.Write(ref lastAcked, m.A);
                                if (sentAt.TryRemove(m.A, out long t0))
                                    autoQ.Observe(Environment.TickCount64 - t0);
                                // Frames the phone skipped will never be acked.
                                foreach (var k in sentAt.Keys) if (k < m.A) sentAt.TryRemove(k, out _);
                            }
                            break;
                        }
                        case Protocol.TPing:
                            await ch.SendAsync(Messages.Pong(m.T), ct);
                            break;
                        case Protocol.TMouseRel:
                        case Protocol.TMouseAbs:
                        case Protocol.TMouseButton:
                        case Protocol.TScroll:
                        case Protocol.TKey:
                        case Protocol.TText:
                            foreach (var a in planner.Plan(m)) _input.Apply(a);
                            break;
                        case Protocol.TPong: break;
                    }
                }
            }
            finally
            {
                if (_screen is IPointerOverlay o) o.DrawPointer = true;
                if (clipHandler != null && Clipboard != null) Clipboard.Changed -= clipHandler;
                AudioStop();
                cts.Cancel();
                try { await tasks; } catch { }
                audioQueue.Writer.TryComplete();
                try { await frames; } catch { }
                try { await sound; } catch { }
            }
        }
        finally { lock (_sessions) _sessions.Remove(cts); cts.Dispose(); }
    }

    /// <summary>
    /// Used in place of this server for a connection that arrives while another client still holds
    /// the session.
    /// </summary>
    sealed class BusyPolicy : Protocol.IServerPolicy
    {
        public int Admit(int mode, byte[]? clientStaticPub) => Protocol.StatusBusy;
        public string? PairingCode => null;
        public void PairFailed() { }
    }
}
