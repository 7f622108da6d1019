using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteLaptop.Core;

/// <summary>
/// Pure rules for the private update path: no I/O beyond reading a local file, no clock, no
/// timers, so there is exactly one way each answer is computed.
/// </summary>
public static class UpdateRules
{
    // -- versions ---------------------------------------------------------

    /// <summary>Strict dotted numbers only: every number must be all ASCII digits (so Unicode digits and decimal places are rejected), at most 5 digits, 2 to 4 parts.</summary>
    public static bool TryParseVersion(string? s, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V')) s = s[1..];
        var parts = s.Split('.');
        if (parts.Length < 2 || parts.Length > 4) return false;
        var nums = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0 || parts[i].Length > 5 || !parts[i].All(char.IsAsciiDigit)) return false;
            nums[i] = int.Parse(parts[i]);
        }
        version = new Version(nums[0], nums[1], nums[2], nums[3]);
        return true;
    }

    public static int Compare(Version a, Version b) => a.CompareTo(b);

    /// <summary>True only when BOTH parse and candidate is strictly greater. Equal or unknown => false (no downgrade, no reinstall loop).</summary>
    public static bool IsNewer(string? current, string? candidate)
        => TryParseVersion(current, out var cur) && TryParseVersion(candidate, out var cand) && cand > cur;

    // -- url policy -------------------------------------------------------

    static bool IsLoopback(Uri u) => u.IsLoopback;

    /// <summary>
    /// Absolute URI, no userinfo, https, or http only to loopback (so tests can run a local server
    /// without weakening anything live), 1000-char ceiling, and - when the caller wants it - the
    /// host is on the allow list.
    /// </summary>
    public static bool IsAllowedUrl(string? url, UpdateOptions o, bool requireAllowedHost)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 1000) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        return IsAllowedUri(u, o, requireAllowedHost);
    }

    public static bool IsAllowedUri(Uri u, UpdateOptions o, bool requireAllowedHost)
    {
        if (!string.IsNullOrEmpty(u.UserInfo)) return false;
        var https = u.Scheme == Uri.UriSchemeHttps;
        var lo = o.AllowLoopbackHttp && u.Scheme == Uri.UriSchemeHttp && IsLoopback(u);
        if (!https && !lo) return false;
        if (requireAllowedHost && o.AllowedHosts.Length > 0 &&
            !o.AllowedHosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase))
            return false;
        return true;
    }

    /// <summary>A digest we cannot verify is not a digest we trust: exactly 64 hex chars or nothing.</summary>
    public static bool IsHex64(string? s)
        => s is { Length: 64 } && s.All(Uri.IsHexDigit);

    // -- manifest ---------------------------------------------------------

    /// <summary>
    /// Parse and validate the small JSON manifest. Strict: bad version/url/sha/size => null, and a
    /// caller that gets null must treat it exactly like a timeout - no prompt, no fallback.
    /// </summary>
    public static UpdateManifest? ParseManifest(string? json, UpdateOptions o)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > o.MaxManifestBytes) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!(Str("version", root) is { } ver)) return null;
            if (!(Str("url", root) is { } url)) return null;
            if (!(Str("sha256", root) is { } sha)) return null;
            var notes = Str("notes", root) ?? "";
            if (!TryParseVersion(ver, out var parsed)) return null;
            if (!IsAllowedUrl(url, o, requireAllowedHost: true)) return null;
            if (!IsHex64(sha)) return null;
            if (notes.Length > 2000) return null;
            long size = 0;
            if (root.TryGetProperty("size", out var sizeEl))
            {
                if (sizeEl.ValueKind != JsonValueKind.Number ||
                    !sizeEl.TryGetInt64(out size) ||
                    size < o.MinSetupBytes || size > o.MaxSetupBytes)
                    return null;
            }
            // Normalize so a parsed "1.2.0" == its own ToString()
            return new UpdateManifest(
                parsed.ToString(3 + (parsed.Revision > 0 ? 1 : 0)),
                url, sha.ToLowerInvariant(), notes, size);
        }
        catch (JsonException) { return null; }
    }

    static string? Str(string name, JsonElement root)
        => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    public static bool SizeSane(long bytes, long declared, UpdateOptions o)
        => bytes >= o.MinSetupBytes && bytes <= o.MaxSetupBytes && (declared <= 0 || bytes == declared);

    /// <summary>Lowercase hex - one form everywhere, so no case/shape mismatch between what was checked and what is compared.</summary>
    public static string Sha256Hex(string path)
    {
        using var f = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }

    public static bool HashMatches(string path, string expectedHex)
        => IsHex64(expectedHex) && string.Equals(Sha256Hex(path), expectedHex, StringComparison.OrdinalIgnoreCase);

    /// <summary>Two bytes ("MZ"). A gate on our own cache, not a claim that an HTTP stream is genuine.</summary>
    public static bool LooksLikeExe(string path)
    {
        using var f = File.OpenRead(path);
        return f.ReadByte() == 0x4D && f.ReadByte() == 0x5A;
    }

    /// <summary>
    /// Only the silent-capable path installs; everything else is an offer. Two independent things
    /// must be true for DownloadAndInstall.
    /// Null manifest is deliberately Action.None, never an offer: a manifest that does not
    /// verify is indistinguishable from an attacker's, so it must not even nag.
    /// </summary>
    public enum Action { None, Offer, DownloadAndInstall }

    public static Action Decide(string? current, UpdateManifest? m, bool autoUpdate, bool canInstallSilently)
    {
        if (m is null || !IsNewer(current, m.Version)) return Action.None;
        return autoUpdate && canInstallSilently ? Action.DownloadAndInstall : Action.Offer;
    }

    /// <summary>May a verified installer be applied right now? Never while a phone leg is connected (that ends the session).</summary>
    public static bool MayInstallNow(bool phoneSessionActive, bool verifiedFileReady)
        => !phoneSessionActive && verifiedFileReady;
}
