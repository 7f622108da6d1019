// Stand-in for the sound card's loopback capture: a 440 Hz stereo tone at 48 kHz, in 10 ms blocks.
using System.Diagnostics;
using RemoteLaptop.Core;

public sealed class ToneAudio : IAudioSource
{
    public int SampleRate => 48000;
    public int Channels => 2;
    private CancellationTokenSource? _run;

    public void Start(Action<short[], long> pcm)
    {
        Stop();
        var run = _run = new CancellationTokenSource();
        new Thread(() =>
        {
            var clock = Stopwatch.StartNew();
            long frames = 0;
            const int block = 480;
            while (!run.IsCancellationRequested)
            {
                var samples = new short[block * Channels];
                for (var i = 0; i < block; i++)
                {
                    var v = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (frames + i) / SampleRate));
                    samples[2 * i] = samples[2 * i + 1] = v;
                }
                pcm(samples, frames * 1_000_000 / SampleRate);
                frames += block;
                var due = frames * 1000 / SampleRate - clock.ElapsedMilliseconds;
                if (due > 0) Thread.Sleep((int)due);
            }
        }) { IsBackground = true, Name = "tone" }.Start();
    }

    public void Stop() => _run?.Cancel();
}
