using System.Net;
using System.Net.Sockets;

namespace RemoteLaptop.Core;

/// <summary>
/// Which peers may connect: loopback, the private LAN ranges, link-local and the
/// 100.64/10 shared range, plus IPv6 unique-local and link-local.
/// </summary>
public static class AddressPolicy
{
    public static bool IsLocalOrTailnet(IPAddress a)
    {
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (IPAddress.IsLoopback(a)) return true;

        if (a.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = a.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
        }

        if (a.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = a.GetAddressBytes();
            // fc00::/7 unique local, fe80::/10 link-local
            return (b[0] & 0xFE) == 0xFC || (b[0] == 0xFE && (b[1] & 0xC0) == 0x80);
        }

        return false;
    }

    public static bool Allowed(IPAddress a, bool allowAny) => allowAny || IsLocalOrTailnet(a);
}
