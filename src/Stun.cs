using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace RemoteLaptop.Core;

/// <summary>The one STUN exchange the punch needs (RFC 5389 Binding): what address and port the
/// far side sees a socket's packets come from.</summary>
public static class Stun
{
    public const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001, BindingResponse = 0x0101;
    private const ushort MappedAddress = 0x0001, XorMappedAddress = 0x0020;

    /// <summary>The socket's public endpoint as the server saw it, or null when no answer came in time.</summary>
    public static IPEndPoint? Mapped(Socket sock, string host, int port, int timeoutMs)
    {
        var ip = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == sock.AddressFamily);
        if (ip is null) return null;
        var server = new IPEndPoint(ip, port);

        var request = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(request, BindingRequest);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
        var tid = Crypto.Random(12);
        tid.CopyTo(request, 8);

        var buf = new byte[1500];
        var deadline = Environment.TickCount64 + timeoutMs;
        long nextSend = 0;
        while (Environment.TickCount64 < deadline)
        {
            if (Environment.TickCount64 >= nextSend)
            {
                sock.SendTo(request, server);
                nextSend = Environment.TickCount64 + 500; // UDP: ask again until the time is up
            }
            if (!sock.Poll(50_000, SelectMode.SelectRead)) continue;
            EndPoint from = new IPEndPoint(sock.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            int n;
            try { n = sock.ReceiveFrom(buf, ref from); }
            catch (SocketException) { continue; }
            if (n < 20 || BinaryPrimitives.ReadUInt16BigEndian(buf) != BindingResponse
                || BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(4)) != MagicCookie
                || !buf.AsSpan(8, 12).SequenceEqual(tid))
                continue;
            var found = Parse(buf.AsSpan(0, Math.Min(n, 20 + BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(2)))));
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>XOR-MAPPED-ADDRESS when present, else MAPPED-ADDRESS; IPv4 only, as the punch signals carry.</summary>
    private static IPEndPoint? Parse(ReadOnlySpan<byte> msg)
    {
        IPEndPoint? plain = null;
        for (var o = 20; o + 4 <= msg.Length;)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(msg[o..]);
            var len = BinaryPrimitives.ReadUInt16BigEndian(msg[(o + 2)..]);
            var v = msg.Slice(o + 4, Math.Min(len, msg.Length - o - 4));
            if (v.Length >= 8 && v[1] == 0x01)
            {
                var p = BinaryPrimitives.ReadUInt16BigEndian(v[2..]);
                var a = BinaryPrimitives.ReadUInt32BigEndian(v[4..]);
                if (type == XorMappedAddress)
                {
                    var ip = new byte[4];
                    BinaryPrimitives.WriteUInt32BigEndian(ip, a ^ MagicCookie);
                    return new IPEndPoint(new IPAddress(ip), p ^ (ushort)(MagicCookie >> 16));
                }
                if (type == MappedAddress)
                    plain = new IPEndPoint(new IPAddress(v.Slice(4, 4)), p);
            }
            o += 4 + (len + 3) / 4 * 4; // attributes are padded to 4 bytes
        }
        return plain;
    }
}
