using System.Net;
using System.Security.Cryptography;
using System.Text;
using RemoteLaptop.Core;

/// <summary>A small web server on loopback that serves files by path and counts the requests.</summary>
sealed class WebFiles : IDisposable
{
    readonly HttpListener _http = new();
    /// <summary>
    /// Keyed by the request's absolute path, such as /latest.json.
    /// </summary>
    public readonly Dictionary<string, byte[]> Files = new();
    public readonly Dictionary<string, string> Redirects = new();
    /// <summary>
    /// Incremented with Interlocked from the handler loop, once for each accepted request.
    /// </summary>
    public int Requests;
    public readonly string Base;

    public WebFiles()
    {
        Base = $"http://127.0.0.1:{Started.FreePort()}/";
        _http.Prefixes.Add(Base);
        _http.Start();
        // Serves one request at a time until Dispose closes the listener; the failing
        // GetContextAsync then ends the loop.
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                try { c = await _http.GetContextAsync(); } catch { return; }
                Interlocked.Increment(ref Requests);
                var path = c.Request.Url!.AbsolutePath;
                // A redirect wins over a file at the same path, and any other path gets 404.
                if (Redirects.TryGetValue(path, out var to)) { c.Response.StatusCode = 302; c.Response.RedirectLocation = to; }
                else if (Files.TryGetValue(path, out var body)) c.Response.OutputStream.Write(body);
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        });
    }

    /// <summary>A setup file, and a manifest that names it with its hash and size.</summary>
    public static (WebFiles Web, byte[] Setup) WithRelease(string version, byte[]? setup = null)
    {
        var web = new WebFiles();
        // The default body is the MZ executable header followed by 1.2 MB of zeros, so it passes
        // the executable check until a test overwrites its first byte.
        setup ??= Encoding.ASCII.GetBytes("MZ").Concat(new byte[1_200_000]).ToArray();
        web.Files["/setup.exe"] = setup;
        // The hash is the uppercase hex SHA-256 of the body, and the url points back at this
        // server.
        web.Files["/latest.json"] = Encoding.UTF8.GetBytes(
            $"{{\"version\":\"{version}\",\"url\":\"{web.Base}setup.exe\",\"sha256\":\"{Convert.ToHexString(SHA256.HashData(setup))}\",\"size\":{setup.Length},\"notes\":\"faster\"}}");
        return (web, setup);
    }

    public void Dispose() => _http.Close();
}

public class UpdateTests
{
    static UpdateOptions Local => new() { AllowLoopbackHttp = true, AllowedHosts = ["127.0.0.1"] };

    [Fact]
    public async Task A_newer_release_is_offered_and_downloads_checked()
    {
        var (web, setup) = WebFiles.WithRelease("1.2.0");
        using var _ = web;
        using var client = new UpdateClient(Local);
        var m = await client.FetchManifestAsync(web.Base + "latest.json");
        Assert.Equal(("1.2.0", "faster", (long)setup.Length), (m!.Version, m.Notes, m.Size));
        // An older installed version is offered the release, and the same version gets None.
        Assert.Equal(UpdateRules.Action.Offer, UpdateRules.Decide("1.0.0", m, false, true));
        Assert.Equal(UpdateRules.Action.None, UpdateRules.Decide("1.2.0", m, true, true));

        var dir = Directory.CreateTempSubdirectory("rl-upd-").FullName;
        var got = await client.DownloadAsync(m, dir);
        Assert.Equal(DownloadStatus.Ok, got.Status);
        Assert.Equal(setup, File.ReadAllBytes(got.Path!));
        Assert.Equal(DownloadStatus.AlreadyHave, (await client.DownloadAsync(m, dir)).Status);

        // Each failing case has its own version; the NotAnExe case recomputes the hash after the
        // first byte changes, so only the executable check fails, and none of them leaves a file
        // behind.
        Assert.Equal(DownloadStatus.HashMismatch, (await client.DownloadAsync(m with { Version = "1.2.1", Sha256 = new string('0', 64) }, dir)).Status);
        Assert.Equal(DownloadStatus.BadSize, (await client.DownloadAsync(m with { Version = "1.2.2", Size = setup.Length - 1 }, dir)).Status);
        web.Files["/setup.exe"][0] = (byte)'X';
        var notExe = m with { Version = "1.2.3", Sha256 = Convert.ToHexString(SHA256.HashData(web.Files["/setup.exe"])) };
        Assert.Equal(DownloadStatus.NotAnExe, (await client.DownloadAsync(notExe, dir)).Status);
        Assert.Single(Directory.GetFiles(dir));
    }

    [Fact]
    public async Task Manifests_from_elsewhere_are_refused()
    {
        var (web, _) = WebFiles.WithRelease("1.2.0");
        using var __ = web;
        using var strict = new UpdateClient();
        Assert.Null(await strict.FetchManifestAsync(web.Base + "latest.json")); // plain http, host not allowed
        // The redirect points to a host that is not allowed, and the single counted request shows
        // its target was never fetched.
        web.Redirects["/moved.json"] = "http://localhost:1/latest.json";
        using var client = new UpdateClient(Local);
        Assert.Null(await client.FetchManifestAsync(web.Base + "moved.json"));
        Assert.Equal(1, web.Requests); // neither the refused url nor the redirect's target was asked

        // ParseManifest refuses a short hash, a version with a non-numeric part and a host the
        // default options do not allow, and pads v1.2 to 1.2.0.
        Assert.Null(UpdateRules.ParseManifest("""{"version":"1.2","url":"https://updates.example/a.exe","sha256":"abc"}""", new UpdateOptions()));
        Assert.Null(UpdateRules.ParseManifest("""{"version":"1.2.x","url":"https://updates.example/a.exe","sha256":"%"}""".Replace("%", new string('a', 64)), new UpdateOptions()));
        Assert.Null(UpdateRules.ParseManifest("""{"version":"1.2","url":"https://evil.example/a.exe","sha256":"%"}""".Replace("%", new string('a', 64)), new UpdateOptions()));
        Assert.Equal("1.2.0", UpdateRules.ParseManifest("""{"version":"v1.2","url":"https://updates.example/a.exe","sha256":"%"}""".Replace("%", new string('a', 64)), new UpdateOptions())!.Version);
        // 1.0 counts as equal to 1.0.0, digits outside ASCII are refused, and parts compare as
        // numbers, so 10 beats 9.
        Assert.False(UpdateRules.IsNewer("1.0.0", "1.0"));
        Assert.False(UpdateRules.IsNewer("1.0.0", "1.٢.0"));
        Assert.True(UpdateRules.IsNewer("1.0.9", "1.0.10"));
    }

    [Fact]
    public void The_schedule_checks_daily_retries_hourly_and_not_on_every_launch()
    {
        // The arguments read as now, the last attempt and the last success: nine hours after a
        // success is not due but twenty-four is, an attempt with no success is retried exactly one
        // hour later, and a now before the attempt is due.
        const long h = 3_600_000;
        Assert.True(UpdateSchedule.IsDue(5 * h, 0, 0));
        Assert.False(UpdateSchedule.IsDue(10 * h, 1 * h, 1 * h));
        Assert.True(UpdateSchedule.IsDue(25 * h, 1 * h, 1 * h));
        Assert.False(UpdateSchedule.IsDue(2 * h - 1, 1 * h, 0)); // a failed attempt waits an hour
        Assert.True(UpdateSchedule.IsDue(2 * h, 1 * h, 0));
        Assert.True(UpdateSchedule.IsDue(0, 1 * h, 1 * h)); // clock moved back
        // One minute after the given time is not yet due at start, ten minutes is.
        Assert.False(UpdateSchedule.IsDueAtStart(h + 60_000, h));
        Assert.True(UpdateSchedule.IsDueAtStart(h + 600_000, h));
    }
}
