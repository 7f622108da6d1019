/*
 * Reports the desktop size and captures a frame, given a maximum width and a quality value.
 */
namespace RemoteLaptop.Core;

public interface IScreenSource {
    (int Width, int Height) DesktopSize { get; }
    CapturedFrame Capture(int maxWidth, int quality);
}
