namespace RemoteLaptop.Core;

/// <summary>A single captured frame (already JPEG-encoded).</summary>
public sealed record CapturedFrame(int Width, int Height, byte[] Jpeg, float CursorX, float CursorY);
