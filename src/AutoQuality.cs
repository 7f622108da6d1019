namespace RemoteLaptop.Core;

/// <summary>Latency-driven quality agent. One <see cref="Observe"/> per measured round trip.
/// Repeatedly slow round trips step the level up (lower quality); a long run of fast ones steps it
/// back down. Each level lowers frame rate, quality and width from their caps.</summary>
public sealed class AutoQuality
{
    public const int MaxLevel = 4;

    public int Level { get; private set; }
    public int Fps => Math.Max(5, CapFps - Level * CapFps / 6);
    public int Quality => Math.Max(25, CapQuality - Level * 12);
    public int Width => Math.Max(640, CapWidth - Level * CapWidth / 6);

    public int CapFps { get; private set; } = 30;
    public int CapQuality { get; private set; } = 80;
    public int CapWidth { get; private set; } = 1920;

    public void SetCaps(int fps, int quality, int width)
    {
        CapFps = fps;
        CapQuality = quality;
        CapWidth = width;
    }

    /// <summary>Feeds one measured round-trip time, in milliseconds.</summary>
    public void Observe(long ackMs)
    {
        if (ackMs > 250) { _slow++; _fast = 0; }
        else if (ackMs < 90) { _fast++; _slow = 0; }
        else _slow = _fast = 0;

        if (_slow >= 3 && Level < MaxLevel) { Level++; _slow = 0; }
        if (_fast >= 30 && Level > 0) { Level--; _fast = 0; }
    }

    private int _slow, _fast;
}
