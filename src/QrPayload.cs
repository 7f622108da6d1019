using System.Net;
using System.Text;
using QRCoder;

namespace RemoteLaptop.Core;

/// <summary>
/// What the computer shows as a QR code while pairing: its public key (which is what
/// makes the phone able to trust it), a fresh pairing code, and connection hints.
/// The hints are UNTRUSTED, like discovery's reply; SAS confirmation still applies.
/// </summary>
/// <param name="Port">Zero uses <see cref="Protocol.DefaultPort"/> on the far end.</param>
/// <param name="Macs">
/// Ethernet MACs for Wake-on-LAN, one 12-hex-char string each.
/// Hints only: trust is still the SAS.
/// </param>
public sealed record QrPayload(
    byte[] PublicKey,
    string Code,
    string Name,
    int Port,
    IReadOnlyList<string> Addresses,
    string Host,
    IReadOnlyList<string> Macs
)
{
    public const string Prefix = "FRL1?";

    public string Encode()
    {
        var sb = new StringBuilder(Prefix);
        sb.Append("k=").Append(Crypto.Hex(PublicKey));
        sb.Append("&c=").Append(Code);
        sb.Append("&n=").Append(Uri.EscapeDataString(Name));
        sb.Append("&p=").Append(Port);
        if (Addresses.Count > 0)
            sb.Append("&a=").Append(string.Join(",", Addresses));
        if (!string.IsNullOrEmpty(Host))
            sb.Append("&h=").Append(Uri.EscapeDataString(Host));
        if (Macs.Count > 0)
            sb.Append("&m=").Append(string.Join(",", Macs));
        return sb.ToString();
    }

    /// <summary>Parse what the scanner read. Null for anything that is not one of ours.</summary>
    public static QrPayload? TryDecode(string? text)
    {
        if (text == null || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return null;
        var kv = new Dictionary<string, string>();
        foreach (var part in text[Prefix.Length..].Split('&'))
        {
            var i = part.IndexOf('=');
            if (i > 0)
                kv[part[..i]] = Uri.UnescapeDataString(part[(i + 1)..]);
        }
        try
        {
            var key = Convert.FromHexString(kv["k"]);
            // Uncompressed public point: 0x04 + 64 bytes (PROTOCOL.md §3).
            if (key.Length != Crypto.PubLen || key[0] != 0x04)
                return null;
            var code = Protocol.NormalizeCode(kv["c"]);
            if (code == null)
                return null;
            var port = int.Parse(kv["p"]);
            if (port is < 0 or > 65_535)
                return null;
            // Re-parse addresses so a malicious QR cannot smuggle odd strings around.
            var addrs = new List<string>();
            foreach (var a in (kv.GetValueOrDefault("a") ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (IPAddress.TryParse(a, out _) && addrs.Count < 8)
                    addrs.Add(a);
            // Same discipline for MACs: 12 chars, at most 8.
            var macs = new List<string>();
            foreach (var m in (kv.GetValueOrDefault("m") ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (m.Length == 12 && macs.Count < 8)
                    macs.Add(m);
            return new QrPayload(
                key,
                code,
                kv.GetValueOrDefault("n") ?? "",
                port,
                addrs,
                kv.GetValueOrDefault("h") ?? "",
                macs
            );
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The code as a matrix for drawing, so the core stays drawing-free.</summary>
    public static bool[,] Matrix(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var m = data.ModuleMatrix;
        var n = m.Count;
        var bits = new bool[n, n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
                bits[y, x] = m[y][x];
        return bits;
    }
}
