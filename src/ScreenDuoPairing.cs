/*
 * Builds and reads the pairing handshake frames, each a single type byte followed by UTF-8 JSON.
 * ParseHello checks an incoming hello and turns it into an Offer, or throws RejectException with a
 * reason code. Accept, Reject and HelloJson build outgoing frames through Wrap. ParseReply reads
 * accept and reject frames and checks that the type byte matches t. Targets turns an Offer and a
 * chosen link into the ordered connect attempts; no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RemoteLaptop.Core;

/// <summary>Pure pairing wire format (resolution, hint, back-compat for the
/// handshake extensions).</summary>
public static class ScreenDuoPairing
{
    public const byte TypeHello = (byte)'p', TypeAccept = (byte)'q', TypeReject = (byte)'r';
    /// <summary>
    /// Limit on the JSON body in bytes, not counting the type byte; only ParseHello enforces it.
    /// </summary>
    public const int MaxJson = 4096;

    /// <summary>
    /// Accepts a frame that has only the type byte, while ParseHello needs at least two bytes so
    /// the JSON body is not empty.
    /// </summary>
    public static bool IsHello(byte[] raw) => raw is { Length: >= 1 } && raw[0] == TypeHello;

    /// <summary>
    /// Matches after trimming and lowercasing, so " WI-FI " gives Wifi; null or any other text
    /// gives null.
    /// </summary>
    public static ScreenDuoLink? ParseLink(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "auto" => ScreenDuoLink.Auto,
        "usb" => ScreenDuoLink.Usb,
        "wifi" or "wi-fi" => ScreenDuoLink.Wifi,
        _ => null,
    };

    /// <summary>
    /// Any value other than Usb or Wifi is written as "auto", so the output always parses back
    /// through ParseLink.
    /// </summary>
    public static string LinkName(ScreenDuoLink l) =>
        l == ScreenDuoLink.Usb ? "usb" : l == ScreenDuoLink.Wifi ? "wifi" : "auto";

    /// <summary>
    /// Screen fields are 0 and PhoneLink and PhoneName are null when the hello leaves them out.
    /// </summary>
    public sealed record Offer(int Version, string Token, int Port, IReadOnlyList<string> Hosts,
        int ScreenW, int ScreenH, int Dpi, ScreenDuoLink? PhoneLink, bool Prefixed, string? PhoneName);

    /// <summary>SD1 hello -> offer, enforcing the spec's reject rules
    /// (missing field / unknown major -> reject). Unknown fields are ignored.</summary>
    public static Offer ParseHello(byte[] raw)
    {
        if (raw.Length < 2 || raw[0] != TypeHello) throw new RejectException("bad_request", "not SD_HELLO");
        if (raw.Length - 1 > MaxJson) throw new RejectException("bad_request", "SD_HELLO too long");
        bool prefixed = true;
        JsonDocument doc;
        // Parses from offset 1 so the type byte is skipped; only JSON syntax errors become a
        // bad_request reject.
        try { doc = JsonDocument.Parse(raw.AsMemory(1)); }
        catch (JsonException) { throw new RejectException("bad_request", "SD_HELLO is not JSON"); }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("t", out var tv) || tv.ValueKind != JsonValueKind.String
                || tv.GetString() != "SD_HELLO")
                throw new RejectException("bad_request", "type byte and t disagree");
            if (!root.TryGetProperty("v", out var vv) || vv.ValueKind != JsonValueKind.Number)
                throw new RejectException("bad_request", "no v");
            // A v that is not an integer, or any integer other than 1, rejects with code "version"
            // rather than bad_request, e.g. v 2 or 1.5.
            if (!vv.TryGetInt32(out int v) || v != 1) throw new RejectException("version", $"SD_HELLO v{vv}");
            string token = root.TryGetProperty("token", out var tk) && tk.ValueKind == JsonValueKind.String
                ? tk.GetString()! : "";
            // A missing or non-string token becomes "", so it fails the same 1 to 16 character
            // check as an overlong one.
            if (token.Length == 0 || token.Length > 16) throw new RejectException("bad_request", "bad token");
            // The port must be an integer from 1024 to 65535, so 80 or 70000 is rejected.
            if (!root.TryGetProperty("port", out var pv) || pv.ValueKind != JsonValueKind.Number
                || !pv.TryGetInt32(out int port) || port is < 1024 or > 65535)
                throw new RejectException("bad_request", "bad port");
            // hosts and screen are optional, but if present they must have the right JSON kind.
            if (root.TryGetProperty("hosts", out var hv) && hv.ValueKind != JsonValueKind.Array)
                throw new RejectException("bad_request", "bad hosts");
            if (root.TryGetProperty("screen", out var sv) && sv.ValueKind != JsonValueKind.Object)
                throw new RejectException("bad_request", "bad screen");
            var hosts = new List<string>();
            // Entries that are not strings, or are blank, are dropped; the rest are stored
            // trimmed.
            if (root.TryGetProperty("hosts", out var hj) && hj.ValueKind == JsonValueKind.Array)
                foreach (var h in hj.EnumerateArray())
                {
                    string? hs = h.ValueKind == JsonValueKind.String ? h.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(hs)) hosts.Add(hs.Trim());
                }
            int w = 0, ht = 0, dpi = 0;
            // Rejects screen numbers that do not fit an Int32, such as 1.5; members with a
            // non-number value are skipped and stay 0.
            int Int(JsonElement e) => e.TryGetInt32(out var i) ? i : throw new RejectException("bad_request", "bad screen");
            if (root.TryGetProperty("screen", out var sj) && sj.ValueKind == JsonValueKind.Object)
            {
                if (sj.TryGetProperty("w", out var a) && a.ValueKind == JsonValueKind.Number) w = Int(a);
                if (sj.TryGetProperty("h", out var b) && b.ValueKind == JsonValueKind.Number) ht = Int(b);
                if (sj.TryGetProperty("dpi", out var c) && c.ValueKind == JsonValueKind.Number) dpi = Int(c);
            }
            // An unrecognised link string ends up null, exactly as if it were absent.
            ScreenDuoLink? link = root.TryGetProperty("link", out var lv) && lv.ValueKind == JsonValueKind.String
                ? ParseLink(lv.GetString()) : null;
            string? name = root.TryGetProperty("name", out var nv) && nv.ValueKind == JsonValueKind.String
                ? nv.GetString() : null;
            return new Offer(v, token, port, hosts, w, ht, dpi, link, prefixed, name);
        }
    }

    /// <summary>
    /// Code carries the machine-readable reason ("bad_request" or "version"), separate from the
    /// human message; deriving from IOException lets IO error handlers catch it.
    /// </summary>
    public sealed class RejectException : IOException
    {
        public string Code { get; }
        public RejectException(string code, string msg) : base(msg) { Code = code; }
    }

    private static byte[] Wrap(byte type, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var raw = new byte[body.Length + 1];
        raw[0] = type;
        body.CopyTo(raw, 1);
        return raw;
    }

    /// <summary>
    /// The hint key appears in the JSON only when a hint is given.
    /// </summary>
    public static byte[] Accept(ScreenDuoLink pcLink, string? hint = null)
    {
        var o = new Dictionary<string, object> { ["t"] = "SD_ACCEPT", ["link"] = LinkName(pcLink) };
        if (hint != null) o["hint"] = hint;
        return Wrap(TypeAccept, JsonSerializer.Serialize(o));
    }

    public static byte[] Reject(string reason, string? message = null)
    {
        var o = new Dictionary<string, object> { ["t"] = "SD_REJECT", ["reason"] = reason };
        if (message != null) o["message"] = message;
        return Wrap(TypeReject, JsonSerializer.Serialize(o));
    }

    /// <summary>Hello JSON carrying the resolution and an optional link (v stays 1).</summary>
    public static byte[] HelloJson(string token, int port, IEnumerable<string> hosts,
        int w, int h, int dpi, string? link = null)
    {
        // v is fixed at 1, the only version ParseHello accepts.
        var o = new Dictionary<string, object>
        {
            ["t"] = "SD_HELLO", ["v"] = 1, ["token"] = token, ["port"] = port,
            ["hosts"] = hosts.ToArray(),
            ["screen"] = new Dictionary<string, int> { ["w"] = w, ["h"] = h, ["dpi"] = dpi },
        };
        if (link != null) o["link"] = link;
        return Wrap(TypeHello, JsonSerializer.Serialize(o));
    }

    /// <summary>Parse an accept/reject envelope: (t, reason?, link?).</summary>
    public static (string t, string? reason, string? link) ParseReply(byte[] raw)
    {
        // Expects at least the type byte and a JSON object with a string t; there is no MaxJson
        // check here.
        using var doc = JsonDocument.Parse(raw.AsMemory(1));
        var root = doc.RootElement;
        string t = root.GetProperty("t").GetString() ?? "";
        // == binds tighter than !=, so each clause compares the byte's claim with t's claim, e.g.
        // byte 'q' with t "SD_REJECT" fails the first clause.
        if (raw[0] == TypeAccept != (t == "SD_ACCEPT") || raw[0] == TypeReject != (t == "SD_REJECT"))
            throw new IOException("type byte and t disagree");
        return (t,
            root.TryGetProperty("reason", out var r) ? r.GetString() : null,
            root.TryGetProperty("link", out var l) ? l.GetString() : null);
    }

    /// <summary>The ordered, labelled connect attempts for a chosen link: the
    /// adb tunnel on 127.0.0.1 and the USB-labelled hosts come first, the Wi-Fi
    /// hosts after them. usb -> USB attempts only; wifi -> Wi-Fi hosts only;
    /// auto -> both. With no Wi-Fi host offered, the observed peer is appended
    /// last as a Wi-Fi fallback.</summary>
    public static IReadOnlyList<Target> Targets(Offer o, ScreenDuoLink link, string? peer = null)
    {
        var wifiHosts = new List<string>();
        var usbHosts = new List<string>();
        for (int i = 0; i < o.Hosts.Count; i++)
        {
            string h = o.Hosts[i];
            if (h is "127.0.0.1" or "localhost" or "::1") continue;
            bool usb = o.PhoneLink switch
            {
                ScreenDuoLink.Usb => true,
                ScreenDuoLink.Wifi => false,
                // auto: any host after the first, or one on the tethering subnet, is USB.
                _ => i >= 1 || h.StartsWith("192.168.42.", StringComparison.Ordinal),
            };
            (usb ? usbHosts : wifiHosts).Add(h);
        }
        // No Wi-Fi host offered: the observed peer is offered last as a labelled
        // Wi-Fi fallback. The wire token still gates every reply.
        if (wifiHosts.Count == 0 && !string.IsNullOrEmpty(peer) && peer != "127.0.0.1"
            && !usbHosts.Contains(peer)) wifiHosts.Add(peer);
        var list = new List<Target>();
        if (link != ScreenDuoLink.Wifi)
        {
            list.Add(new Target("127.0.0.1", true, "USB (adb)"));
            foreach (var h in usbHosts) list.Add(new Target(h, true, "USB"));
        }
        if (link != ScreenDuoLink.Usb)
            foreach (var h in wifiHosts) list.Add(new Target(h, false, "Wi-Fi"));
        return list;
    }

    /// <summary>
    /// IsUsb is true for the adb and USB entries and false for Wi-Fi ones, so callers can test it
    /// without parsing Label.
    /// </summary>
    public sealed record Target(string Host, bool IsUsb, string Label);
}
