/*
 * Builds and parses the fixed-length byte messages of the Android sharing protocol. Each message
 * starts with its type byte, multi-byte fields are big-endian, and positions travel as 16-bit
 * fractions of the screen. Builders clamp, mask or truncate inputs to fit their fields. Parsers
 * check the exact length and type byte, and throw IOException on a mismatch or an out-of-range
 * field.
 */
using System.Buffers.Binary;

namespace RemoteLaptop.Core;

/// <summary>
/// The Android sharing protocol. Every first byte here is distinctive (0x60..0x65),
/// apart from the other message types on the same channel.
/// </summary>
public static class AndroidProtocol
{
    public const byte THello = 0x60, TAccept = 0x61, TTouch = 0x62, TNav = 0x63, TStatus = 0x64, TScroll = 0x65;

    public const int Version = 1;

    /// <summary>
    /// HelloMsg stores caps in a single byte, so only bits 0..7 survive the trip; all seven flags
    /// here fit.
    /// </summary>
    public const int CapTouchA11y = 1 << 0;
    public const int CapRootInput = 1 << 1;
    public const int CapKeyEvents = 1 << 2;
    public const int CapText = 1 << 3;
    public const int CapAudio = 1 << 4;
    public const int CapClipboard = 1 << 5;
    public const int CapFiles = 1 << 6;

    public const int ReasonOk = 0, ReasonOff = 1, ReasonLocked = 2, ReasonBusy = 3;
    public const int TouchDown = 0, TouchMove = 1, TouchUp = 2, TouchCancel = 3;
    public const int NavBack = 1, NavHome = 2, NavRecents = 3, NavNotifications = 4,
                     NavQuickSettings = 5, NavPowerMenu = 6, NavLock = 7, NavScreenshot = 8,
                     NavWake = 9, NavVolumeUp = 10, NavVolumeDown = 11;
    /// <summary>
    /// ParseNav and AndroidSession.Nav both reject anything above this, so a new nav action needs
    /// this raised with it.
    /// </summary>
    public const int NavMax = 11;
    /// <summary>
    /// Status travels as one byte (see Status and ParseStatus), so at most eight flags fit.
    /// </summary>
    public const int StatusInputReady = 1, StatusRootInput = 2, StatusScreenOff = 4, StatusProtected = 8, StatusPaused = 16;

    /// <summary>Position normalized 0..1 onto the 16-bit grid the protocol uses.</summary>
    private static ushort Norm(float v) => (ushort)MathF.Round(Math.Clamp(v, 0f, 1f) * 65535f);
    /// <summary>
    /// Saturates instead of wrapping: a delta of 40000 is sent as 32767, not as a negative value.
    /// </summary>
    private static short Clamp16(int v) => (short)Math.Clamp(v, short.MinValue, short.MaxValue);

    public static byte[] HelloMsg(int caps, int width, int height, int dpi, int rotation)
    {
        // Layout is type, version, caps, then width, height and dpi at two bytes each, then
        // rotation: 10 bytes, the length ParseHello demands.
        var b = new byte[10];
        b[0] = THello; b[1] = Version; b[2] = (byte)caps;
        // TWO bytes — one truncated the width on any panel over 255px
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(3), (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(5), (ushort)height);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(7), (ushort)dpi);
        // Masks rotation to 0..3, so 5 is sent as 1.
        b[9] = (byte)(rotation & 3);
        return b;
    }

    public static byte[] Accept(bool ok, int reason) => new[] { TAccept, ok ? (byte)1 : (byte)0, (byte)reason };
    public static byte[] Touch(int action, float x, float y)
    {
        // The action is cast to a byte unchecked; ParseTouch rejects anything above TouchCancel.
        var b = new byte[6]; b[0] = TTouch; b[1] = (byte)action;
        // Example: x = 0.5 gives 32767.5, which rounds to 32768; the receiver divides by 65535 and
        // gets about 0.500008.
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2), Norm(x));
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(4), Norm(y));
        return b;
    }
    public static byte[] Nav(int action) => new[] { TNav, (byte)action };
    public static byte[] Status(int flags) => new[] { TStatus, (byte)flags };

    public static byte[] Scroll(float x, float y, int dx, int dy)
    {
        // Layout is type, x, y, signed dx, signed dy.
        var b = new byte[9]; b[0] = TScroll;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(1), Norm(x));
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(3), Norm(y));
        BinaryPrimitives.WriteInt16BigEndian(b.AsSpan(5), Clamp16(dx));
        BinaryPrimitives.WriteInt16BigEndian(b.AsSpan(7), Clamp16(dy));
        return b;
    }

    public sealed record Hello(int Version, int Caps, int Width, int Height, int Dpi, int Rotation);

    /// <summary>
    /// Checks only the first byte; ParseHello does the full validation.
    /// </summary>
    public static bool IsHello(byte[] raw) => raw is { Length: >= 1 } && raw[0] == THello;

    public static Hello ParseHello(byte[] raw)
    {
        if (raw.Length != 10 || raw[0] != THello) throw new IOException("bad android hello");
        var s = raw.AsSpan(1);
        // Offsets are relative to byte 1: version, caps, width at 2, height at 4, dpi at 6,
        // rotation at 8.
        var h = new Hello(s[0], s[1], BinaryPrimitives.ReadUInt16BigEndian(s[2..]), BinaryPrimitives.ReadUInt16BigEndian(s[4..]),
            BinaryPrimitives.ReadUInt16BigEndian(s[6..]), s[8] & 3);
        // Newer versions pass; only older ones are refused.
        if (h.Version < Version) throw new IOException("bad android version");
        if (h.Width == 0 || h.Height == 0) throw new IOException("bad android screen");
        return h;
    }

    public static (bool Ok, int Reason) ParseAccept(byte[] raw)
    {
        if (raw.Length != 3 || raw[0] != TAccept) throw new IOException("bad accept");
        // Only a byte of exactly 1 counts as accepted; any other value reads as refused.
        return (raw[1] == 1, raw[2]);
    }

    public static (int Action, float X, float Y) ParseTouch(byte[] raw)
    {
        if (raw.Length != 6 || raw[0] != TTouch) throw new IOException("bad touch");
        var action = raw[1];
        if (action > TouchCancel) throw new IOException("bad touch action");
        // Dividing by 65535 maps 0 to 0.0 and 65535 to 1.0, inclusive.
        return (action, BinaryPrimitives.ReadUInt16BigEndian(raw.AsSpan(2)) / 65535f, BinaryPrimitives.ReadUInt16BigEndian(raw.AsSpan(4)) / 65535f);
    }

    public static int ParseNav(byte[] raw)
    {
        if (raw.Length != 2 || raw[0] != TNav) throw new IOException("bad nav");
        if (raw[1] is < NavBack or > NavMax) throw new IOException("bad nav action");
        return raw[1];
    }

    public static int ParseStatus(byte[] raw)
    {
        if (raw.Length != 2 || raw[0] != TStatus) throw new IOException("bad status");
        // No flag bits are checked, so unknown bits pass through to the caller.
        return raw[1];
    }

    public static (float X, float Y, int Dx, int Dy) ParseScroll(byte[] raw)
    {
        if (raw.Length != 9 || raw[0] != TScroll) throw new IOException("bad scroll");
        var s = raw.AsSpan(1);
        return (BinaryPrimitives.ReadUInt16BigEndian(s) / 65535f, BinaryPrimitives.ReadUInt16BigEndian(s[2..]) / 65535f,
            BinaryPrimitives.ReadInt16BigEndian(s[4..]), BinaryPrimitives.ReadInt16BigEndian(s[6..]));
    }
}
