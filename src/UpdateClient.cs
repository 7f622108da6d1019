/*
 * Fetches and verifies update manifests and setup installers over HTTP, following redirects by
 * hand. Both public methods check the URL against UpdateRules, link a per-call timeout to the
 * caller's token, and go through GetAsync, which re-checks each redirect hop. The manifest is read
 * into a bounded buffer and parsed by UpdateRules.ParseManifest. The installer is streamed to a
 * .partial file, checked for size, SHA-256 and optionally the MZ header, then renamed. Failures
 * come back as null or a DownloadResult status, not as exceptions.
 */
using System.Net.Http;

namespace RemoteLaptop.Core;

public enum DownloadStatus { Ok, AlreadyHave, HashMismatch, BadSize, NotAnExe, HttpError, Insecure, Failed }

public sealed record DownloadResult(DownloadStatus Status, string? Path, string? Detail = null)
{
    /// <summary>
    /// AlreadyHave counts as good because the file at the final path already matched the manifest
    /// hash.
    /// </summary>
    public bool Good => Status is DownloadStatus.Ok or DownloadStatus.AlreadyHave;
}

/// <summary>
/// Whole-update timeout (headers + body), redirect cap, and a manifest byte cap counted while
/// reading - so a server cannot make any of this wait forever or eat memory.
/// Redirects are followed by hand (HttpClientHandler.AllowAutoRedirect can go down without saying
/// which host it landed on, and 3xx != success) and every hop is checked against the policy.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    private readonly UpdateOptions _o;
    private readonly HttpClient _http;

    public UpdateClient(UpdateOptions? options = null, HttpMessageHandler? handler = null)
    {
        _o = options ?? new UpdateOptions();
        var h = handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        // There is no client-wide timeout: each call links a CancellationTokenSource with
        // CancelAfter, so one limit covers both the wait for headers and the body read.
        _http = new HttpClient(h) { Timeout = System.Threading.Timeout.InfiniteTimeSpan }; // per-call CTS carries the limit
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RemoteLaptop-Updater/1");
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// One request, redirects followed by hand, the destination re-checked on EVERY hop and capped
    /// at MaxRedirects. `hostRule` applies the allow list to the first url and to every hop.
    /// Returns null when a hop is refused or the cap is reached.
    /// </summary>
    async Task<HttpResponseMessage?> GetAsync(string url, bool hostRule, CancellationToken ct)
    {
        var uri = new Uri(url);
        // hop runs from 0 to MaxRedirects, so with the default of 3 at most four requests go out;
        // a redirect on the last one falls through to return null.
        for (var hop = 0; hop <= _o.MaxRedirects; hop++)
        {
            // Every URI, the first and each redirect target, must pass the scheme and userinfo
            // rules, and also the host allow list when hostRule is set.
            if (!UpdateRules.IsAllowedUri(uri, _o, requireAllowedHost: hostRule && hop == 0)) return null;
            if (hop > 0 && !UpdateRules.IsAllowedUri(uri, _o, requireAllowedHost: hostRule)) return null;
            var resp = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // 301, 302, 303, 307 and 308 are followed. Each redirect response is disposed before
            // moving on, and a relative Location is resolved against the current URI.
            if ((int)resp.StatusCode is >= 301 and <= 303 or 307 or 308)
            {
                var next = resp.Headers.Location;
                resp.Dispose();
                if (next is null) return null;
                uri = next.IsAbsoluteUri ? next : new Uri(uri, next);
                continue;
            }
            return resp;
        }
        return null;
    }

    public async Task<UpdateManifest?> FetchManifestAsync(string url, CancellationToken ct = default)
    {
        try
        {
            if (!UpdateRules.IsAllowedUrl(url, _o, requireAllowedHost: true)) return null;
            // The caller's cancellation and ManifestTimeout both end the request and the read.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_o.ManifestTimeout);
            using var resp = await GetAsync(url, hostRule: true, cts.Token).ConfigureAwait(false);
            if (resp is null || !resp.IsSuccessStatusCode) return null;
            if (resp.Content.Headers.ContentLength is { } cl && cl > _o.MaxManifestBytes) return null;
            await using var s = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            // The buffer is one byte larger than the cap, so an oversized body is caught without
            // reading all of it. With 65536, reading 65537 bytes makes total exceed the cap and
            // returns null.
            var buf = new byte[_o.MaxManifestBytes + 1];
            int total = 0, r;
            while (total < buf.Length && (r = await s.ReadAsync(buf.AsMemory(total), cts.Token).ConfigureAwait(false)) > 0)
                total += r;
            if (total > _o.MaxManifestBytes) return null;
            return UpdateRules.ParseManifest(System.Text.Encoding.UTF8.GetString(buf, 0, total), _o);
        }
        catch (Exception) { return null; } // timeout / IO: silent, same as "no update"
    }

    public async Task<DownloadResult> DownloadAsync(UpdateManifest m, string destDir, CancellationToken ct = default)
    {
        string? partial = null;
        try
        {
            if (!UpdateRules.IsAllowedUrl(m.Url, _o, requireAllowedHost: true))
                return new DownloadResult(DownloadStatus.Insecure, null, "url not allowed");
            if (!UpdateRules.TryParseVersion(m.Version, out var v))
                return new DownloadResult(DownloadStatus.Failed, null, "bad version");

            Directory.CreateDirectory(destDir);
            // The name uses the first three version parts: manifest version 2.1.0 gives
            // RemoteLaptop-Setup-2.1.0.exe.
            var final = Path.Combine(destDir, "RemoteLaptop-Setup-" + v.ToString(3) + ".exe");

            // An existing file with a matching hash is reused with no network request.
            if (File.Exists(final))
            {
                if (UpdateRules.HashMatches(final, m.Sha256)) return new DownloadResult(DownloadStatus.AlreadyHave, final);
                File.Delete(final); // equal version but different bytes: fetch again, verify again
            }

            // Bytes are written under a .partial name, so the final name is reached only after
            // every check passes.
            partial = final + ".partial";
            if (File.Exists(partial)) File.Delete(partial);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_o.DownloadTimeout);
            using var resp = await GetAsync(m.Url, hostRule: true, cts.Token).ConfigureAwait(false);
            if (resp is null) return new DownloadResult(DownloadStatus.Insecure, null, "refused (redirect or url)");
            if (!resp.IsSuccessStatusCode) return new DownloadResult(DownloadStatus.HttpError, null, $"{(int)resp.StatusCode}");
            // A declared size of 0 means unknown, so only MaxSetupBytes applies. Content-Length is
            // checked up front, and the running total is checked again while streaming because the
            // header may be absent or wrong.
            var limit = m.Size > 0 ? m.Size : _o.MaxSetupBytes;
            if (resp.Content.Headers.ContentLength is { } cl && (cl > limit || cl > _o.MaxSetupBytes))
                return new DownloadResult(DownloadStatus.BadSize, null, $"content-length {cl}");

            long total = 0;
            await using (var src = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false))
            await using (var dst = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buf = new byte[81920];
                int r;
                while ((r = await src.ReadAsync(buf, cts.Token).ConfigureAwait(false)) > 0)
                {
                    total += r;
                    if (total > limit || total > _o.MaxSetupBytes)
                    {
                        // The stream is closed before the delete because it was opened with
                        // FileShare.None.
                        dst.Close();
                        File.Delete(partial);
                        return new DownloadResult(DownloadStatus.BadSize, null, "too many bytes");
                    }
                    await dst.WriteAsync(buf.AsMemory(0, r), cts.Token).ConfigureAwait(false);
                }
            }

            // SizeSane also enforces MinSetupBytes and an exact match with a declared size, which
            // the running cap does not.
            if (!UpdateRules.SizeSane(total, m.Size, _o)) { File.Delete(partial); return new DownloadResult(DownloadStatus.BadSize, null, $"size {total}"); }
            if (!UpdateRules.HashMatches(partial, m.Sha256)) { File.Delete(partial); return new DownloadResult(DownloadStatus.HashMismatch, null, "sha256 differs"); }
            if (_o.RequireExeMagic && !UpdateRules.LooksLikeExe(partial)) { File.Delete(partial); return new DownloadResult(DownloadStatus.NotAnExe, null); }

            // overwrite replaces any file already at the final name.
            File.Move(partial, final, overwrite: true);
            return new DownloadResult(DownloadStatus.Ok, final);
        }
        catch (Exception ex)
        {
            // Cleanup is best effort and its own errors are swallowed, so the Failed result, which
            // carries only the exception type name, is still returned.
            try { if (partial is not null && File.Exists(partial)) File.Delete(partial); } catch { }
            return new DownloadResult(DownloadStatus.Failed, null, ex.GetType().Name);
        }
    }
}
