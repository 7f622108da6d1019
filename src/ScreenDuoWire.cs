/*
 * Frames and unframes a length-prefixed binary protocol, and builds or parses each message
 * payload. Every builder passes its payload through Encode, which puts a 10-byte header in front
 * of it. ReadAsync reverses this off a stream, checking magic, version and length before handing
 * back the type byte and the raw payload. Parsers such as ParseWelcome, ParsePointer and
 * ParseScroll take that payload, check its length and read big-endian fields at fixed offsets.
 * Strings travel as a 16-bit big-endian byte count followed by UTF-8, written and read by the
 * paired Str helpers.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteLaptop.Core;

/// <summary>
/// Screen Duo wire protocol version 2. No platform imports — the bytes are
/// declared, not assumed from the C# framework.
/// </summary>
public static class ScreenDuoWire
{
    // Transport-layer constants.
    public const int Version = 2;
    /// <summary>
    /// 10 is 4 magic bytes, a version byte, a type byte and a 4-byte payload length, matching the
    /// offsets Encode writes and ReadAsync checks.
    /// </summary>
    public const int Header = 10;
    /// <summary>
    /// This limit is enforced both when encoding and when reading, so a length field above
    /// 4,194,304 is refused before any payload buffer is allocated.
    /// </summary>
    public const int MaxPayload = 4 * 1024 * 1024;
    public const int DefaultPort = 17890;

    // Message types.
    public const int TConfig = 1;
    public const int TVideo = 2;
    public const int THello = 16; // client → phone
    public const int TPointer = 3;
    public const int TScroll = 6;
    public const int TKeyframeRequest = 8;
    public const int TWelcome = 17; // phone → client
    public const int TDisplay = 18;
    public const int TPing = 4, TPong = 5, TBye = 7;

    public const int CodecAvc = 1;         // WELCOME.codec: H.264 Annex B in VIDEO
    public const int AuthToken = 1;
    public const int AuthResume = 2;       // token = the phone's one-time resume key
    public const int TransportWifi = 1;
    public const int TransportUsbTether = 2;
    public const int TransportUsbAdb = 3;

    /// <summary>
    /// These are the values carried in the first byte of a POINTER payload, which ParsePointer
    /// returns as Action.
    /// </summary>
    public const int PointerDown = 0, PointerMove = 1, PointerUp = 2, PointerCancel = 3;

    // VIDEO flags.
    public const int VideoFlagKey = 1;       // keyframe
    public const int VideoFlagConfig = 2;    // leads with H.264 SPS+PPS

    // BYE reasons — the status codes you'll see go by.
    public const int ByeNormal = 0;
    public const int ByeBadToken = 1;        // auth failed — pair again
    public const int ByeBusy = 2;            // another client holds the phone
    public const int ByeVersion = 3;
    public const int ByeTimeout = 4;
    public const int ByeSwitchedToUsb = 5;
    public const int ByePhoneClosed = 6;
    public const int ByeProtocol = 7;

    // Capability bits (HELLO).
    public const int CapPointer = 1, CapScroll = 2;

    public const int TimeoutMs = 5_000;
    public const int PingIntervalMs = 1_000;

    // "FDUO"
    public static readonly byte[] Magic = { 70, 68, 85, 79 };

    public static byte[] Encode(int type, byte[]? payload)
    {
        // A null payload becomes an empty one, giving a header-only frame whose length field is
        // zero.
        payload ??= Array.Empty<byte>();
        if (payload.Length > MaxPayload) throw new ArgumentException("payload too big");
        var b = new byte[Header + payload.Length];
        Magic.CopyTo(b, 0);
        b[4] = Version;
        b[5] = (byte)type;
        // For example, an 8-byte PING payload gives an 18-byte frame with 00 00 00 08 at offsets 6
        // to 9.
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(6), payload.Length);
        payload.CopyTo(b, Header);
        return b;
    }

    /// <summary>One whole frame off the stream; null at a clean end between frames.</summary>
    public static async Task<Frame?> ReadAsync(Stream s, CancellationToken ct)
    {
        var head = new byte[Header];
        var got = 0;
        // A stream read can return fewer bytes than asked for, so the header is gathered in a loop
        // until all 10 bytes are in.
        while (got < Header)
        {
            var n = await s.ReadAsync(head.AsMemory(got), ct).ConfigureAwait(false);
            // An end of stream before any header byte counts as a clean close and yields null,
            // while an end partway through a header is an error.
            if (n <= 0) { if (got == 0) return null; throw new EndOfStreamException(); }
            got += n;
        }
        if (head[0] != Magic[0] || head[1] != Magic[1] || head[2] != Magic[2] || head[3] != Magic[3])
            throw new IOException("bad FDUO magic");
        if (head[4] != Version) throw new IOException($"FDUO version {head[4]}");
        var len = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(6));
        // The length is read as a signed value, so a set high bit shows up as negative and is
        // rejected here along with oversized values.
        if (len < 0 || len > MaxPayload) throw new IOException("bad FDUO length");
        var payload = new byte[len];
        // ReadExactlyAsync throws if the stream ends before the buffer is full, so a truncated
        // payload is never returned.
        await s.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        // The payload is not interpreted here; the caller chooses a parser by Type.
        return new Frame(head[5], payload);
    }

    /// <summary>
    /// Type holds the header's type byte (0 to 255), and Payload holds the bytes after the header.
    /// </summary>
    public sealed record Frame(int Type, byte[] Payload);

    // ---- encode ----

    /// <summary>16-bit length + UTF-8. Rejects over 64 KB rather than writing a corrupt header.</summary>
    private static void Str(MemoryStream m, string? s)
    {
        var b = Encoding.UTF8.GetBytes(s ?? "");
        // 65,535 is the largest count a 16-bit field can hold.
        if (b.Length > 65_535) throw new ArgumentException("string");
        // The count is written big-endian, high byte first; a 300-byte string writes 0x01 0x2C.
        m.WriteByte((byte)(b.Length >> 8));
        m.WriteByte((byte)b.Length);
        m.Write(b);
    }

    /// <summary>
    /// Reads at position i and moves i past both the count and the text, so consecutive fields are
    /// read in turn. It throws when the declared count runs past the end of the array.
    /// </summary>
    private static string Str(byte[] p, ref int i)
    {
        var n = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(i));
        i += 2;
        if (i + n > p.Length) throw new IOException("short string");
        var s = Encoding.UTF8.GetString(p, i, n);
        i += n;
        return s;
    }

    /// <summary>
    /// The payload is a version byte, an auth byte, the secret string, the client name string and a
    /// 4-byte big-endian caps word. A secret "ab" is encoded as 00 02 61 62.
    /// </summary>
    public static byte[] Hello(int auth, string secret, string clientName, int caps)
    {
        using var m = new MemoryStream();
        m.WriteByte(Version);
        m.WriteByte((byte)auth);
        Str(m, secret);
        Str(m, clientName);
        var c = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(c, caps);
        m.Write(c);
        return Encode(THello, m.ToArray());
    }

    public static byte[] Config(int w, int h, int fps, int codec = CodecAvc)
    {
        var p = new byte[6];
        // Width and height take two bytes each and fps and codec one byte each, so the payload is
        // always 6 bytes.
        BinaryPrimitives.WriteUInt16BigEndian(p, (ushort)w);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)h);
        p[4] = (byte)fps;
        p[5] = (byte)codec;
        return Encode(TConfig, p);
    }

    public static byte[] Video(int flags, long ptsMicros, ReadOnlySpan<byte> accessUnit)
    {
        // The 9-byte prefix is a flags byte plus an 8-byte timestamp. The access unit can be at
        // most MaxPayload minus 9 bytes, or Encode throws.
        var p = new byte[9 + accessUnit.Length];
        p[0] = (byte)flags;
        BinaryPrimitives.WriteInt64BigEndian(p.AsSpan(1), ptsMicros);
        accessUnit.CopyTo(p.AsSpan(9));
        return Encode(TVideo, p);
    }

    public static byte[] Ping(long stamp)
    {
        var p = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(p, stamp);
        return Encode(TPing, p);
    }

    /// <summary>
    /// The ping payload is echoed unchanged, so the 8-byte stamp written by Ping comes back to its
    /// sender.
    /// </summary>
    public static byte[] Pong(byte[] pingPayload) => Encode(TPong, pingPayload);
    /// <summary>
    /// The payload is a reason byte followed by the text as a length-prefixed string.
    /// </summary>
    public static byte[] ByeMsg(int reason, string text)
    {
        using var m = new MemoryStream();
        m.WriteByte((byte)reason);
        Str(m, text);
        return Encode(TBye, m.ToArray());
    }

    public sealed record Screen(int ScreenW, int ScreenH, int Dpi, int PaneW, int PaneH, int RefreshHz, int Posture);

    public sealed record Welcome(int Status, int Transport, Screen Screen, string ResumeKey);

    /// <summary>
    /// A screen block is 12 bytes from offset i: five 16-bit values in record order, then a refresh
    /// byte and a posture byte.
    /// </summary>
    private static Screen ScreenAt(byte[] p, int i)
    {
        if (p.Length < i + 12) throw new IOException("short screen");
        var s = p.AsSpan(i);
        return new Screen(BinaryPrimitives.ReadUInt16BigEndian(s), BinaryPrimitives.ReadUInt16BigEndian(s[2..]),
            BinaryPrimitives.ReadUInt16BigEndian(s[4..]), BinaryPrimitives.ReadUInt16BigEndian(s[6..]),
            BinaryPrimitives.ReadUInt16BigEndian(s[8..]), p[i + 10], p[i + 11]);
    }

    /// <summary>Status, transport, screen, resume key.</summary>
    public static Welcome ParseWelcome(byte[] p)
    {
        // 16 covers the status and transport bytes, the 12-byte screen block and the resume key's
        // 2-byte count; the key's text is checked by Str.
        if (p.Length < 16) throw new IOException("short WELCOME");
        var screen = ScreenAt(p, 2);
        var i = 14;
        return new Welcome(p[0], p[1], screen, Str(p, ref i));
    }

    /// <summary>
    /// A DISPLAY payload is a screen block alone at offset 0, and its length is checked by
    /// ScreenAt.
    /// </summary>
    public static Screen ParseDisplay(byte[] p) => ScreenAt(p, 0);

    public sealed record Pointer(int Action, int PointerId, float X, float Y, int Buttons);

    public static Pointer ParsePointer(byte[] p)
    {
        // The 11 bytes are action, pointer id, X and Y as big-endian floats at offsets 2 and 6,
        // and buttons at offset 10. Any extra bytes are ignored.
        if (p.Length < 11) throw new IOException("short POINTER");
        return new Pointer(p[0], p[1],
            BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(2)), BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(6)),
            p[10]);
    }

    public sealed record Scroll(float X, float Y, float Dx, float Dy);

    public static Scroll ParseScroll(byte[] p)
    {
        // The 16 bytes are four big-endian floats: position X and Y, then deltas Dx and Dy.
        if (p.Length < 16) throw new IOException("short SCROLL");
        var s = p.AsSpan();
        return new Scroll(BinaryPrimitives.ReadSingleBigEndian(s), BinaryPrimitives.ReadSingleBigEndian(s[4..]),
            BinaryPrimitives.ReadSingleBigEndian(s[8..]), BinaryPrimitives.ReadSingleBigEndian(s[12..]));
    }

    /// <summary>Reason + text. Never null: an empty BYE is BYE_PROTOCOL; a BYE without text has empty text.</summary>
    public sealed record Bye(int Reason, string Text);

    public static Bye ParseBye(byte[] p)
    {
        if (p.Length < 1) return new Bye(ByeProtocol, "");
        // One or two bytes cannot hold a string count, so only the reason is kept and the text is
        // left empty.
        if (p.Length < 3) return new Bye(p[0], "");
        var i = 1;
        return new Bye(p[0], Str(p, ref i));
    }

    /// <summary>Human text for a BYE reason.</summary>
    public static string ByeText(int reason) => reason switch
    {
        ByeNormal => "ended",
        ByeBadToken => "the phone did not accept this PC's code (pair again)",
        ByeBusy => "the phone is busy with another computer",
        ByeVersion => "the phone's Screen Duo version does not match",
        ByeTimeout => "the connection went quiet",
        ByeSwitchedToUsb => "moved to USB",
        ByePhoneClosed => "Screen Duo was closed on the phone",
        ByeProtocol => "protocol error",
        _ => $"reason {reason}",
    };

    /// <summary>Turns a SCROLL delta into wheel units (120 per notch), scaled by the monitor size:
    /// vertical from dy and the monitor height, horizontal from -dx and the monitor width.</summary>
    public static (double Vertical, double Horizontal) WheelFor(float dx, float dy, int monW, int monH)
        => (dy * monH / 40.0 * 120.0, -dx * monW / 40.0 * 120.0);
}
