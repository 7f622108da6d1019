/*
 * Holds the tunable limits and host allow list that UpdateClient and UpdateRules read: size caps,
 * redirect count and timeouts.
 */
namespace RemoteLaptop.Core;

/// <summary>Limits and allow list for the update path.</summary>
public sealed class UpdateOptions
{
    public const string ManifestUrl = "https://updates.example/downloads/RemoteLaptop-latest.json";

    /// <summary>
    /// Off by default; when on, plain http is accepted only for loopback hosts.
    /// </summary>
    public bool AllowLoopbackHttp { get; set; }

    public string[] AllowedHosts { get; set; } = { "updates.example", "www.updates.example" };

    /// <summary>
    /// MinSetupBytes and MaxSetupBytes bound both a manifest's declared size and the bytes actually
    /// downloaded.
    /// </summary>
    public long MinSetupBytes { get; set; } = 1_000_000L;

    public long MaxSetupBytes { get; set; } = 600_000_000L;

    public long MaxManifestBytes { get; set; } = 65536L;

    public bool RequireExeMagic { get; set; } = true;

    public int MaxRedirects { get; set; } = 3;

    public TimeSpan ManifestTimeout { get; set; } = TimeSpan.FromSeconds(20);

    public TimeSpan DownloadTimeout { get; set; } = TimeSpan.FromMinutes(20);
}
