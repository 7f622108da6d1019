/*
 * Builds and parses the binary messages peers exchange. Each builder returns an array holding a
 * one-byte type tag and then a fixed payload layout of big-endian integers, flag bytes and
 * length-prefixed UTF-8. Decode reverses those layouts into a Msg whose general fields A, B, C, D,
 * T, S and Data mean different things for each type. Most builders go through M, which reserves
 * the tag byte and hands the payload span to a Body callback, while Audio writes its array
 * directly. Text payloads are cut by Utf8Max to the byte limits that the matching Decode branches
 * check.
 */
using System.Buffers.Binary;
using System.Text;

namespace RemoteLaptop.Core;

/// <summary>Binary message envelope + every byte layout. One byte type tag, then the payload.</summary>
public static class Messages
{
    /// <summary>
    /// Saturates instead of wrapping, so a relative move of 40000 is sent as 32767 rather than as a
    /// wrapped negative short.
    /// </summary>
    private static short Clamp16(int v) => (short)Math.Clamp(v, short.MinValue, short.MaxValue);

    /// <summary>
    /// Receives the payload span starting just past the tag byte, so offset 0 here is byte 1 of the
    /// message.
    /// </summary>
    public delegate void Body(Span<byte> b);

    /// <summary>
    /// Allocates the tag plus len bytes and lets body fill the payload; with no body the payload
    /// stays zeroed. The len given must cover everything body writes, or the span write throws.
    /// </summary>
    private static byte[] M(byte type, int len, Body? body = null)
    {
        var a = new byte[1 + len];
        a[0] = type;
        body?.Invoke(a.AsSpan(1));
        return a;
    }

    /// <summary>UTF-8 encode s, dropping a multi-byte char cut by the byte limit.</summary>
    public static byte[] Utf8Max(string s, int max)
    {
        var b = Encoding.UTF8.GetBytes(s);
        if (b.Length <= max)
        {
            return b;                        // most short texts don't pay for a copy
        }
        // When b is longer than max, b[max] exists, so the loop first checks the byte that would
        // be cut off. Example: "aaaaé" encodes to 6 bytes and max is 5; b[5] is a continuation
        // byte (10xxxxxx), so n drops to 4, b[4] is the lead byte of é, and the result is "aaaa"
        // without a half character.
        int n = max;
        while (n > 0 && (b[n] & 0xC0) == 0x80) n--; // never split a multi-byte character
        return b[..n];
    }

    public static byte[] HelloInfo(string name)
    {
        // A null name becomes empty. The name is capped at 128 bytes and sent behind a 16-bit
        // big-endian length.
        var u = Utf8Max(name ?? "", 128);
        return M(Protocol.THelloInfo, 2 + u.Length, b => { BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)u.Length); u.CopyTo(b[2..]); });
    }
    public static byte[] Text(string s)
    {
        var u = Utf8Max(s, Protocol.MaxTextBytes);
        // Same length-prefixed layout as HelloInfo; Decode parses both in one branch and rejects a
        // prefix that disagrees with the payload length.
        return M(Protocol.TText, 2 + u.Length, b => { BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)u.Length); u.CopyTo(b[2..]); });
    }
    /// <summary>
    /// Width and then height, each as an unsigned 16-bit value.
    /// </summary>
    public static byte[] ScreenInfo(int w, int h) => M(Protocol.TScreenInfo, 4, b => { BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)w); BinaryPrimitives.WriteUInt16BigEndian(b[2..], (ushort)h); });

    /// <summary>
    /// Payload: sequence (4 bytes), width (2), height (2), format byte, then the JPEG bytes, which
    /// gives the 9-byte header that Decode requires.
    /// </summary>
    public static byte[] Frame(int seq, int w, int h, byte[] jpeg) =>
        M(Protocol.TFrame, 9 + jpeg.Length, b => { BinaryPrimitives.WriteInt32BigEndian(b, seq); BinaryPrimitives.WriteUInt16BigEndian(b[4..], (ushort)w); BinaryPrimitives.WriteUInt16BigEndian(b[6..], (ushort)h); b[8] = Protocol.FormatJpeg; jpeg.CopyTo(b[9..]); });

    /// <summary>
    /// Carries back only the 4-byte sequence number of the acknowledged frame.
    /// </summary>
    public static byte[] FrameAck(int seq) => M(Protocol.TFrameAck, 4, b => BinaryPrimitives.WriteInt32BigEndian(b, seq));

    /// <summary>
    /// Each delta is clamped to the signed 16-bit range before it is written.
    /// </summary>
    public static byte[] MouseRel(int dx, int dy) => M(Protocol.TMouseRel, 4, b => { BinaryPrimitives.WriteInt16BigEndian(b, Clamp16(dx)); BinaryPrimitives.WriteInt16BigEndian(b[2..], Clamp16(dy)); });

    /// <summary>Absolute, normalized 0..1 over the sharing receiver's virtual screen.</summary>
    public static byte[] MouseAbs(float x, float y) => Norm(Protocol.TMouseAbs, x, y);
    public static byte[] Cursor(float x, float y) => Norm(Protocol.TCursor, x, y);

    private static byte[] Norm(byte t, float x, float y)
    {
        // Maps 0..1 onto 0..65535, with out-of-range input clamped first. Example: x = 0.5 gives
        // 32767.5, which MathF.Round rounds to the even 32768.
        ushort nx = (ushort)MathF.Round(Math.Clamp(x, 0f, 1f) * 65535f);
        ushort ny = (ushort)MathF.Round(Math.Clamp(y, 0f, 1f) * 65535f);
        return M(t, 4, b => { BinaryPrimitives.WriteUInt16BigEndian(b, nx); BinaryPrimitives.WriteUInt16BigEndian(b[2..], ny); });
    }

    /// <summary>
    /// Decode accepts `which` only within ButtonLeft..ButtonMiddle and keeps the down byte as sent.
    /// </summary>
    public static byte[] Button(int which, bool down) => M(Protocol.TMouseButton, 2, b => { b[0] = (byte)which; b[1] = (byte)(down ? 1 : 0); });
    public static byte[] Scroll(int dx, int dy) => M(Protocol.TScroll, 4, b => { BinaryPrimitives.WriteInt16BigEndian(b, Clamp16(dx)); BinaryPrimitives.WriteInt16BigEndian(b[2..], Clamp16(dy)); });

    /// <summary>
    /// The key code goes out as 16 bits, but Decode rejects 0 and anything above 254.
    /// </summary>
    public static byte[] Key(int vk, bool down) => M(Protocol.TKey, 3, b => { BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)vk); b[2] = (byte)(down ? 1 : 0); });

    /// <summary>
    /// Ping and Pong share the same 8-byte signed payload, so the value can be echoed back
    /// unchanged.
    /// </summary>
    public static byte[] Ping(long t) => M(Protocol.TPing, 8, b => BinaryPrimitives.WriteInt64BigEndian(b, t));
    public static byte[] Pong(long t) => M(Protocol.TPong, 8, b => BinaryPrimitives.WriteInt64BigEndian(b, t));

    /// <summary>len 7 = with auto flag + audio cap in kbit/s; 4 = manual-only (older peers).</summary>
    public static byte[] Settings(int fps, int quality, int maxWidth, bool auto = false, int audioKbps = 0) =>
        M(Protocol.TSettings, 7, b => { b[0] = (byte)Math.Clamp(fps, 1, 60); b[1] = (byte)Math.Clamp(quality, 10, 95); BinaryPrimitives.WriteUInt16BigEndian(b[2..], (ushort)Math.Clamp(maxWidth, 320, 3840)); b[4] = (byte)(auto ? 1 : 0); BinaryPrimitives.WriteUInt16BigEndian(b[5..], (ushort)Math.Clamp(audioKbps, 0, 510)); });

    /// <summary>on + codec bitmask (<see cref="Protocol.CodecsPcm16"/>, <see cref="Protocol.CodecsOpus"/>).</summary>
    public static byte[] AudioCtrl(bool on, int codecs) => M(Protocol.TAudioCtrl, 2, b => { b[0] = (byte)(on ? 1 : 0); b[1] = (byte)codecs; });

    /// <summary>
    /// Codec byte, sample rate as int32, channel byte, samples per frame as uint16. Decode accepts
    /// only the two known codecs, rates from 8000 to 192000, 1 or 2 channels and a nonzero frame
    /// size.
    /// </summary>
    public static byte[] AudioFormat(int codec, int rate, int channels, int frameSamples) =>
        M(Protocol.TAudioFormat, 8, b => { b[0] = (byte)codec; BinaryPrimitives.WriteInt32BigEndian(b[1..], rate); b[5] = (byte)channels; BinaryPrimitives.WriteUInt16BigEndian(b[6..], (ushort)frameSamples); });

    public static byte[] Audio(int seq, long ptsMicros, ReadOnlySpan<byte> data)
    {
        // 13 bytes = tag + 4-byte sequence + 8-byte timestamp. M is not used because data is a
        // ReadOnlySpan, which the Body lambda could not capture.
        var a = new byte[13 + data.Length];
        a[0] = Protocol.TAudio;
        BinaryPrimitives.WriteInt32BigEndian(a.AsSpan(1), seq);
        BinaryPrimitives.WriteInt64BigEndian(a.AsSpan(5), ptsMicros);
        data.CopyTo(a.AsSpan(13));
        return a;
    }

    /// <summary>ownPointer true = drawn by the host in cursor stream, false = baked into the frame.</summary>
    public static byte[] CursorMode(bool ownPointer) => M(Protocol.TCursorMode, 1, b => b[0] = (byte)(ownPointer ? 1 : 0));

    /// <summary>index = which monitor the receiver wants next.</summary>
    public static byte[] Monitor(int index) => M(Protocol.TMonitor, 1, b => b[0] = (byte)index);
    /// <summary>action = a power code, <see cref="Protocol.PowerLock"/> to <see cref="Protocol.PowerSignOut"/>.</summary>
    public static byte[] Power(int action) => M(Protocol.TPower, 1, b => b[0] = (byte)action);

    /// <summary>Whole clipboard text, both directions: truncated to 16 KiB on a char boundary, like Text.</summary>
    public static byte[] Clipboard(string text)
    {
        // A null text becomes empty; the 16-bit prefix holds the length after the MaxClipBytes
        // cut.
        var u = Utf8Max(text ?? "", Protocol.MaxClipBytes);
        return M(Protocol.TClipboard, 2 + u.Length, b => { BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)u.Length); u.CopyTo(b[2..]); });
    }

    /// <summary>Host metadata: count, current index, bit0 = remote control allowed, up to 8 MACs (6 bytes each).</summary>
    public static byte[] ComputerInfo(int monitors, int current, int allow, IReadOnlyList<byte[]> macs)
    {
        // At most 8 MACs are sent, and the count byte at b[3] lets Decode require a length of
        // exactly 4 + 6 × count. Every entry used must have at least 6 bytes or AsSpan throws;
        // bytes past the sixth are ignored.
        int n = Math.Min(8, macs.Count);
        return M(Protocol.TComputerInfo, 4 + 6 * n, b =>
        {
            b[0] = (byte)monitors;
            b[1] = (byte)current;
            b[2] = (byte)allow;
            b[3] = (byte)n;
            for (int i = 0; i < n; i++) macs[i].AsSpan(0, 6).CopyTo(b[(4 + 6 * i)..]);
        });
    }

    /// <summary>On = send ProcessList, off = stop.</summary>
    public static byte[] ProcessSub(bool on) => M(Protocol.TProcessSub, 1, b => b[0] = (byte)(on ? 1 : 0));

    /// <summary>pid plus the process name (≤64 bytes of UTF-8).</summary>
    public static byte[] EndTask(int pid, string name)
    {
        // The name is capped at 64 bytes, so its length fits the single length byte at b[4].
        var u = Utf8Max(name ?? "", 64);
        return M(Protocol.TEndTask, 5 + u.Length, b => { BinaryPrimitives.WriteInt32BigEndian(b, pid); b[4] = (byte)u.Length; u.CopyTo(b[5..]); });
    }
    public static byte[] Result(int kind, bool ok, string message)
    {
        // A message can reach 256 bytes, which is why this length prefix is 16-bit rather than one
        // byte.
        var u = Utf8Max(message ?? "", 256);
        return M(Protocol.TResult, 4 + u.Length, b => { b[0] = (byte)kind; b[1] = (byte)(ok ? 1 : 0); BinaryPrimitives.WriteUInt16BigEndian(b[2..], (ushort)u.Length); u.CopyTo(b[4..]); });
    }

    /// <summary>
    /// One reason byte; Decode reads it into A without checking its range.
    /// </summary>
    public static byte[] Bye(int reason) => M(Protocol.TBye, 1, b => b[0] = (byte)reason);

    /// <summary>Parse one decrypted message. Unknown types are delivered as Unknown with raw bytes for forward-compat/fuzzing.</summary>
    public static Msg Decode(byte[] raw)
    {
        // Every message needs at least its tag byte; an empty or null array is rejected before the
        // switch.
        if (raw == null || raw.Length < 1) throw new IOException("empty message");
        var m = new Msg { Type = raw[0] };
        // b is the payload only, so offsets below match the offsets the builders write at.
        var b = raw.AsSpan(1);
        // Reads and slices on a too-short span throw ArgumentOutOfRangeException, and the catch
        // turns that into IOException, so callers handle one exception type for malformed input.
        try
        {
            switch (m.Type)
            {
                case Protocol.THelloInfo:
                case Protocol.TText:
                    // A 1-byte payload makes this read throw, which becomes "short message".
                    // Requiring the prefix to equal the remaining length rejects both truncated
                    // and padded text.
                    int tn = BinaryPrimitives.ReadUInt16BigEndian(b);
                    if (tn > Protocol.MaxTextBytes || tn != b.Length - 2) throw new IOException("bad text");
                    m.S = Encoding.UTF8.GetString(b.Slice(2, tn));
                    break;
                case Protocol.TScreenInfo:
                    Exact(b, 4);
                    m.A = BinaryPrimitives.ReadUInt16BigEndian(b); m.B = BinaryPrimitives.ReadUInt16BigEndian(b[2..]);
                    break;
                case Protocol.TFrame:
                    // Only the 9-byte header is fixed, so a frame with an empty JPEG body still
                    // decodes.
                    if (b.Length < 9) throw new IOException("short frame");
                    m.A = BinaryPrimitives.ReadInt32BigEndian(b);
                    m.B = BinaryPrimitives.ReadUInt16BigEndian(b[4..]);
                    m.C = BinaryPrimitives.ReadUInt16BigEndian(b[6..]);
                    if (b[8] != Protocol.FormatJpeg) throw new IOException("bad frame format");
                    // Copies the JPEG out so Data does not depend on the raw buffer.
                    m.Data = b[9..].ToArray();
                    break;
                case Protocol.TFrameAck:
                    Exact(b, 4);
                    m.A = BinaryPrimitives.ReadInt32BigEndian(b);
                    break;
                case Protocol.TMouseRel:
                case Protocol.TScroll:
                    Exact(b, 4);
                    m.A = BinaryPrimitives.ReadInt16BigEndian(b); m.B = BinaryPrimitives.ReadInt16BigEndian(b[2..]);
                    break;
                case Protocol.TMouseAbs:
                case Protocol.TCursor:
                    Exact(b, 4);
                    m.A = BinaryPrimitives.ReadUInt16BigEndian(b); m.B = BinaryPrimitives.ReadUInt16BigEndian(b[2..]);
                    break;
                case Protocol.TMouseButton:
                    Exact(b, 2);
                    m.A = b[0]; m.B = b[1];
                    // A, B and C keep the raw byte values, so range checks like this one compare
                    // them directly.
                    if (m.A < Protocol.ButtonLeft || m.A > Protocol.ButtonMiddle) throw new IOException("bad button");
                    break;
                case Protocol.TKey:
                    Exact(b, 3);
                    m.A = BinaryPrimitives.ReadUInt16BigEndian(b); m.B = b[2];
                    // Key codes outside 1..254 are rejected even though the field is 16 bits wide.
                    if (m.A == 0 || m.A > 254) throw new IOException("bad key");
                    break;
                case Protocol.TPing:
                case Protocol.TPong:
                    Exact(b, 8);
                    m.T = BinaryPrimitives.ReadInt64BigEndian(b);
                    break;
                case Protocol.TSettings:
                    // A 7-byte payload adds D = auto flag and T = audio kbit/s. The clamps
                    // Settings applies are not checked again here.
                    if (b.Length != 4 && b.Length != 7) throw new IOException("bad settings");
                    m.A = b[0]; m.B = b[1]; m.C = BinaryPrimitives.ReadUInt16BigEndian(b[2..]);
                    if (b.Length == 7) { m.D = b[4]; m.T = BinaryPrimitives.ReadUInt16BigEndian(b[5..]); } // len 4 = older peer, manual only
                    break;
                case Protocol.TCursorMode:
                case Protocol.TBye:
                    Exact(b, 1);
                    m.A = b[0];
                    break;
                case Protocol.TAudioCtrl:
                    Exact(b, 2);
                    m.A = b[0]; m.B = b[1];
                    break;
                case Protocol.TMonitor:
                    Exact(b, 1);
                    m.A = b[0];
                    break;
                case Protocol.TProcessSub:
                    Exact(b, 1);
                    m.A = b[0];
                    break;
                case Protocol.TProcessList:
                    // The process list is kept as raw bytes with no length check here.
                    m.Data = b.ToArray();
                    break;
                case Protocol.TEndTask:
                    if (b.Length < 5) throw new IOException("short message");
                    m.A = BinaryPrimitives.ReadInt32BigEndian(b);
                    int nn = b[4];
                    // Both the 64-byte cap and an exact total length are enforced, so extra bytes
                    // after the name fail.
                    if (nn > 64 || b.Length != 5 + nn) throw new IOException("bad name");
                    m.S = Encoding.UTF8.GetString(b.Slice(5, nn));
                    break;
                case Protocol.TResult:
                    if (b.Length < 4) throw new IOException("short message");
                    m.A = b[0]; m.B = b[1];
                    int rn = BinaryPrimitives.ReadUInt16BigEndian(b[2..]);
                    // Same pattern as EndTask, but with a 16-bit length and a 256-byte cap.
                    if (rn > 256 || b.Length != 4 + rn) throw new IOException("bad result");
                    m.S = Encoding.UTF8.GetString(b.Slice(4, rn));
                    break;
                case Protocol.TPower:
                    Exact(b, 1);
                    m.A = b[0];
                    // Power codes outside PowerLock..PowerSignOut are refused.
                    if (m.A < Protocol.PowerLock || m.A > Protocol.PowerSignOut) throw new IOException("bad power action");
                    break;
                case Protocol.TClipboard:
                    int cn = BinaryPrimitives.ReadUInt16BigEndian(b);
                    if (cn > Protocol.MaxClipBytes || cn != b.Length - 2) throw new IOException("bad clipboard");
                    m.S = Encoding.UTF8.GetString(b.Slice(2, cn));
                    break;
                case Protocol.TComputerInfo:
                    if (b.Length < 4) throw new IOException("short message");
                    m.A = b[0]; m.B = b[1]; m.C = b[2];
                    int mc = b[3];
                    // Example: mc = 2 requires exactly 4 + 12 = 16 payload bytes; Data then holds
                    // the 12 MAC bytes back to back.
                    if (mc > 8 || b.Length != 4 + 6 * mc) throw new IOException("bad computer info");
                    m.Data = b[4..].ToArray();
                    break;
                case Protocol.TAudioFormat:
                    Exact(b, 8);
                    // A = codec, B = rate, C = channels, D = samples per frame, validated in the
                    // checks that follow.
                    m.A = b[0]; m.B = BinaryPrimitives.ReadInt32BigEndian(b[1..]); m.C = b[5]; m.D = BinaryPrimitives.ReadUInt16BigEndian(b[6..]);
                    if (m.A != Protocol.CodecPcm16 && m.A != Protocol.CodecOpus) throw new IOException("bad codec");
                    if (m.B < 8000 || m.B > 192000 || m.C < 1 || m.C > 2 || m.D == 0) throw new IOException("bad audio format");
                    break;
                case Protocol.TAudio:
                    // The 12-byte header is sequence plus timestamp; the audio body may be empty
                    // but may not exceed MaxAudioBytes.
                    if (b.Length < 12) throw new IOException("short message");
                    if (b.Length - 12 > Protocol.MaxAudioBytes) throw new IOException("audio too big");
                    m.A = BinaryPrimitives.ReadInt32BigEndian(b);
                    m.T = BinaryPrimitives.ReadInt64BigEndian(b[4..]);
                    m.Data = b[12..].ToArray();
                    break;
                default:
                    // Unknown types are not errors: their payload is copied as-is and Type keeps
                    // the tag.
                    m.Data = b.ToArray();
                    break;
            }
        }
        catch (ArgumentOutOfRangeException e) { throw new IOException("short message", e); }
        return m;
    }

    private static void Exact(ReadOnlySpan<byte> b, int n)
    {
        // Example: Exact(b, 4) on 3 bytes reports "short message", and on 5 bytes reports
        // "trailing bytes".
        if (b.Length != n) throw new IOException(b.Length < n ? "short message" : "trailing bytes");
    }
}
