namespace RemoteLaptop.Core;

/// <summary>A validated update statement: version, setup download, its SHA-256, notes and declared size (0 = unknown).</summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256, string Notes, long Size);
