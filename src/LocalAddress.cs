using System.Net;
using System.Net.Sockets;

namespace RemoteLaptop.Core;

/// One network address the laptop is actually answering on, with what it worked out about it.
public sealed record LocalAddress(IPAddress Ip, string Adapter, bool Private, bool Tailnet, bool Primary)
{
    public string With(int port) => $"{Ip}:{port}";
}

public static class LocalAddresses
{
    /// The adapters whose names give away that they are a hypervisor, a tunnel or a radio rather
    /// than a network anyone would connect to – their addresses rank below the real ones.
    static readonly string[] VirtualMarks =
    {
        "vethernet", "virtualbox", "vmware", "hyper-v", "wsl", "docker", "loopback",
        "bluetooth", "vpn", "tap-", "npcap", "pseudo",
    };

    public static bool LooksVirtual(string adapterNameOrDescription)
    {
        var n = adapterNameOrDescription.ToLowerInvariant();
        return VirtualMarks.Any(n.Contains);
    }

    // The standard home‑network block: everything in it is an ordinary NAT'd network,
    // everything outside it is either a carrier‑grade‑NAT range (see IsTailnet) or someone's
    // real public address.
    public static bool IsPrivate(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }

    // 100.64.0.0/10‑style CGNAT – and the exact range Tailscale hands its own addresses out of.
    public static bool IsTailnet(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 100 && b[1] >= 64 && b[1] <= 127;
    }

    public static bool IsLinkLocal(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 169 && b[1] == 254;
    }

    /// The pure ranking behind <see cref="Enumerate"/>, separated from the interface enumeration
    /// so that it can be tested with addresses this machine cannot be asked for.
    /// De‑duplicated, loopback and link‑local removed, best first.
    public static IReadOnlyList<LocalAddress> Pick(IEnumerable<Candidate> input)
    {
        var list = input
            .Where(c => c.Ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(c.Ip)
                        && c.Ip.GetAddressBytes()[0] != 0)
            .GroupBy(c => c.Ip.ToString()).Select(g => g.First()).ToList();
        if (list.Any(c => !IsLinkLocal(c.Ip))) list = list.Where(c => !IsLinkLocal(c.Ip)).ToList();

        static int Rank(Candidate c)
        {
            if (IsPrivate(c.Ip) && !c.Virtual && c.HasGateway) return 0;
            if (IsPrivate(c.Ip) && !c.Virtual) return 1;
            if (IsPrivate(c.Ip)) return 2;
            if (IsTailnet(c.Ip)) return 3;
            return 4;
        }
        var ordered = list.OrderBy(Rank).ThenBy(c => c.Ip.ToString(), StringComparer.Ordinal).ToList();

        var result = new List<LocalAddress>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var c = ordered[i];
            result.Add(new LocalAddress(
                c.Ip, c.Adapter,
                IsPrivate(c.Ip), IsTailnet(c.Ip),
                Primary: i == 0 && Rank(c) <= 2));
        }
        return result;
    }

    /// One raw address from the OS with enough about it to rank it – deliberately not part of
    /// the network code, so the ranking can be exercised without that code.
    public sealed record Candidate(IPAddress Ip, string Adapter, bool HasGateway, bool Virtual);

    /// The laptop's own addresses right now, best first, taken from the interfaces that are up.
    /// Never the loopback, never link‑local, never the all‑zero address.
    public static IReadOnlyList<LocalAddress> Enumerate()
    {
        var raw = new List<Candidate>();
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                var props = ni.GetIPProperties();
                var gateway = props.GatewayAddresses.Any(g =>
                    g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                var virt = LooksVirtual(ni.Name) || LooksVirtual(ni.Description);
                foreach (var info in props.UnicastAddresses)
                    raw.Add(new Candidate(info.Address, ni.Name, gateway, virt));
            }
        }
        catch
        {
            // A caller should never have to catch anything for a status line.
        }
        return Pick(raw);
    }

    /// What the settings window shows for one address – one line, because the window is narrow.
    public static string Describe(LocalAddress a, int port) =>
        $"{a.With(port)}   {a.Adapter}{(a.Tailnet ? " (Tailscale)" : a.Private ? "" : " (not a home address)")}{(a.Primary ? "   <- use this one at home" : "")}";
}
