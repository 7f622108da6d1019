// Stand-in for the Windows desktop: two monitors whose picture is ffmpeg's testsrc2 pattern,
// captured as JPEG at the asked width and quality, with a pointer that the phone's input moves.
// Input is printed, not sent to a real mouse or keyboard.
using System.Diagnostics;
using RemoteLaptop.Core;

public sealed class StandInDesktop : IScreenSource, IInputSink, IMonitorSelect, IPointerOverlay
{
    private static readonly (int W, int H)[] Monitors = { (1920, 1080), (1280, 1024) };
    private float _x = 0.5f, _y = 0.5f;

    public int MonitorCount => Monitors.Length;
    public int Current { get; private set; }
    public bool DrawPointer { get; set; } = true;
    public (int Width, int Height) DesktopSize => Monitors[Current];

    public void Select(int index)
    {
        if (index >= 0 && index < Monitors.Length) Current = index;
        Console.WriteLine($"monitor {Current + 1} of {MonitorCount}");
    }

    /// <summary>The picture source for Screen Duo's encoder: the same pattern at the asked size and rate, read in real time as a screen is.</summary>
    public string InputArgs(int w, int h, int fps) => $"-re -f lavfi -i testsrc2=size={w}x{h}:rate={fps}";

    public CapturedFrame Capture(int maxWidth, int quality)
    {
        var (sw, sh) = DesktopSize;
        var w = Math.Min(sw, maxWidth) & ~1;
        var h = (int)Math.Round(sh * (double)w / sw) & ~1;
        var pointer = DrawPointer ? $"drawbox=x={(int)(_x * sw)}:y={(int)(_y * sh)}:w=16:h=16:color=white:t=fill," : "";
        var q = Math.Clamp((100 - quality) * 31 / 100, 2, 31);
        var psi = new ProcessStartInfo("ffmpeg",
            $"-hide_banner -loglevel error -nostdin {InputArgs(sw, sh, 1)} -frames:v 1 -vf {pointer}scale={w}:{h} -q:v {q} -f mjpeg -")
        { RedirectStandardOutput = true, UseShellExecute = false };
        using var p = Process.Start(psi)!;
        using var jpeg = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(jpeg);
        p.WaitForExit();
        return new CapturedFrame(w, h, jpeg.ToArray(), _x, _y);
    }

    public void Apply(InputAction action)
    {
        var (sw, sh) = DesktopSize;
        switch (action)
        {
            case InputAction.MoveTo m: _x = m.X; _y = m.Y; break;
            case InputAction.MoveBy m:
                _x = Math.Clamp(_x + (float)m.Dx / sw, 0, 1);
                _y = Math.Clamp(_y + (float)m.Dy / sh, 0, 1);
                break;
        }
        Console.WriteLine($"input: {action}");
    }
}
