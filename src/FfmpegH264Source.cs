using System.Diagnostics;
using System.IO;

namespace RemoteLaptop.Core;

/// <summary>
/// One ffmpeg process per encoded size; each Start replaces the running process.
/// </summary>
public sealed class FfmpegH264Source : IH264Source, IDisposable
{
    private readonly string _ffmpeg;
    private readonly Func<int, int, int, string> _inputArgs;
    private AnnexBSplitter _split = new();
    private readonly Queue<AccessUnit> _ready = new();
    private readonly byte[] _buf = new byte[256 << 10];
    private Process? _p;

    public event Action<string>? Log;

    public FfmpegH264Source(string ffmpegPath, Func<int, int, int, string> inputArgs)
    {
        _ffmpeg = ffmpegPath;
        _inputArgs = inputArgs;
    }

    public static string EncodeArgs(int w, int h, int fps)
    {
        return
            $"-vf \"scale={w}:{h}:force_original_aspect_ratio=decrease,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2,format=yuv420p\" " +
            $"-c:v libx264 -preset ultrafast -tune zerolatency -profile:v baseline -bf 0 -g {fps} -keyint_min {fps} " +
            $"-x264-params repeat-headers=1:sliced-threads=0:slices=1 -b:v 8M -maxrate 10M -bufsize 1M -f h264 -";
    }

    public void Start(int w, int h, int fps)
    {
        var psi = new ProcessStartInfo(_ffmpeg,
            "-hide_banner -loglevel error -nostdin " + _inputArgs(w, h, fps) + " " + EncodeArgs(w, h, fps))
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        var p = Process.Start(psi) ?? throw new IOException("ffmpeg did not start");
        p.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data))
                return;
            Log?.Invoke("ffmpeg: " + e.Data);
        };
        p.BeginErrorReadLine();
        // Nothing of the old size goes on into the new stream. The new process is in
        // place before the old one stops, so a reader waiting on the old one moves on to it.
        _ready.Clear();
        _split = new();
        Stop(Interlocked.Exchange(ref _p, p));
    }

    public async Task<AccessUnit?> NextAsync(CancellationToken ct)
    {
        while (_ready.Count == 0)
        {
            var p = _p;
            if (p is null) return null;
            int n;
            try { n = await p.StandardOutput.BaseStream.ReadAsync(_buf, ct).ConfigureAwait(false); }
            catch when (p != _p) { continue; } // Start stopped and disposed this process meanwhile
            if (p != _p) continue; // Start replaced the process meanwhile: what it gave is the old size's
            if (n <= 0)
            {
                foreach (var last in _split.Push(ReadOnlySpan<byte>.Empty, true))
                    _ready.Enqueue(last);
                if (_ready.Count != 0) break;
                return null;
            }
            foreach (var au in _split.Push(_buf.AsSpan(0, n), false))
                _ready.Enqueue(au);
        }
        return _ready.Dequeue();
    }

    public void RequestKeyframe() { /* the next keyframe from the pipeline arrives on its own */ }

    private static void Stop(Process? p)
    {
        if (p is null) return;
        try { if (!p.HasExited) p.Kill(true); } catch { }
        p.Dispose();
    }

    public void Dispose()
    {
        Stop(Interlocked.Exchange(ref _p, null));
    }
}
