using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RemoteLaptop.Core;

/// <summary>
/// Replies to the phones' "where are you" beacon, so a phone on the same LAN can pair and connect
/// without the user typing down numbers.
///
/// This is a standalone socket, not part of the command connection.
///
/// 1. Only answers phones whose public key we hold.
///
/// 2. The reply is bound to the query by an HMAC under a key shared with that phone ONLY.
///
/// Rate-limited, because a responder IS an amplifier in both directions.
/// </summary>
public sealed class DiscoveryResponder : IDisposable
{
    public const byte Version = 1;
    public const int QueryLen = 5 + 8 + 8 + 16; // FRLQ, ver, tag, nonce, mac = 37
    public const int ReplyLen = 5 + 8 + 2 + 16; // FRLR, ver, nonce echo, port, mac = 31

    private readonly ClientVault _vault;
    private readonly ECDiffieHellman _identity;
    private readonly Func<int> _port;
    private readonly Func<bool> _allowAny;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;

    public event Action<string>? Log;

    // Per-source limits are keyed by address. The global cap is what bounds the whole thing.
    private readonly Dictionary<string, (long Window, int Count)> _perSource = new();
    // Kept for the defaults and for tests.
    public int PerSourcePerSecond { get; init; } = 5;
    public int GlobalPerSecond { get; init; } = 40;

    public DiscoveryResponder(ClientVault vault, ECDiffieHellman identity,
                              Func<int> tcpPort, Func<bool> allowAny)
    {
        _vault = vault; _identity = identity; _port = tcpPort; _allowAny = allowAny;
    }

    public int BoundPort => (_udp?.Client.LocalEndPoint as IPEndPoint)?.Port ?? 0;

    public void Start(int udpPort, IPAddress? bind = null)
    {
        _cts = new CancellationTokenSource();
        _udp = new UdpClient(new IPEndPoint(bind ?? IPAddress.Any, udpPort));
        _ = Loop(_cts.Token);
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { /* already disposed */ }
        try { _udp?.Dispose(); } catch { /* already disposed */ }
    }

    private async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp!.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }    // ICMP unreachable surfacing on the socket
            catch (ObjectDisposedException) { break; }

            var reply = Handle(r.Buffer, r.RemoteEndPoint.Address);
            if (reply != null)
            {
                try { await _udp!.SendAsync(reply, reply.Length, r.RemoteEndPoint); }
                catch { /* best effort */ }
            }
        }
    }

    private bool RateOk(IPAddress from)
    {
        long now = Environment.TickCount64;
        long window = now / 1000;

        lock (_perSource)
        {
            if (_globalWindow != window) { _globalWindow = window; _globalCount = 0; }
            if (++_globalCount > GlobalPerSecond) return false;

            var key = from.IsIPv4MappedToIPv6 ? from.MapToIPv4().ToString() : from.ToString();
            _perSource.TryGetValue(key, out var w);
            if (w.Window != window) w = (window, 0);
            w.Count++;
            _perSource[key] = w;
            if (_perSource.Count > 256) _perSource.Clear();   // bounded, and attackers cause a clear
            return w.Count <= PerSourcePerSecond;
        }
    }

    private long _globalWindow;
    private int _globalCount;

    /// <summary>Returns the reply to a query, or null if it gets none. Exposed for tests.</summary>
    public byte[]? Handle(byte[] d, IPAddress from)
    {
        if (d.Length != QueryLen || d[0] != 0x46 || d[1] != 0x52 || d[2] != 0x4C || d[3] != 0x51 || d[4] != Version)
            return null;   // wrong size, magic, or version

        if (!_vault.IsUnlocked || !AddressPolicy.Allowed(from, _allowAny())) return null;
        if (!RateOk(from)) return null;

        var tag = d[5..13];
        var nonce = d[13..21];
        var theirMac = d[21..QueryLen];

        // Find which phone this is for by its tag, then check the MAC under that phone's key.
        foreach (var p in _vault.Phones())
        {
            byte[] pub;
            try { pub = Convert.FromHexString(p.PublicKey); } catch { continue; }
            if (!Crypto.Equal(ReachKeys.Tag(pub), tag)) continue;

            byte[] key;
            try { key = ReachKeys.Derive(_identity, pub, "disc"); }
            catch { continue; }

            if (!Crypto.Equal(Crypto.Hmac(key, new byte[] { 0x71 }, tag, nonce)[..16], theirMac))
                return null;

            int port = _port();
            var port2 = new[] { (byte)(port >> 8), (byte)port };
            var mac = Crypto.Hmac(key, new byte[] { 0x72 }, nonce, port2)[..16];
            Log?.Invoke($"answered {p.Name} at {from}");
            return Crypto.Concat(
                new byte[] { 0x46, 0x52, 0x4C, 0x52, Version },    // FRLR
                nonce, port2, mac);
        }
        return null;
    }

    // --- Client side -------------------------------------------------------

    public static byte[] BuildQuery(byte[] discKey, byte[] myPub, byte[] nonce)
    {
        var tag = ReachKeys.Tag(myPub);
        var mac = Crypto.Hmac(discKey, new byte[] { 0x71 }, tag, nonce)[..16];
        return Crypto.Concat(
            new byte[] { 0x46, 0x52, 0x4C, 0x51, Version },    // FRLQ
            tag, nonce, mac);
    }

    /// <summary>The port the reply names, or -1 if it is not a valid reply to this nonce under this key.</summary>
    public static int ParseReply(byte[] d, byte[] nonce, byte[] discKey)
    {
        if (d.Length != ReplyLen || d[0] != 0x46 || d[1] != 0x52 || d[2] != 0x4C || d[3] != 0x52 || d[4] != Version)
            return -1;
        if (!Crypto.Equal(d[5..13], nonce)) return -1;

        var port2 = d[13..15];
        if (!Crypto.Equal(Crypto.Hmac(discKey, new byte[] { 0x72 }, nonce, port2)[..16], d[15..ReplyLen]))
            return -1;
        return port2[0] << 8 | port2[1];
    }
}
