/*
 * Defines the length-prefixed record framing, the pairing-code helpers, the key handshake and the
 * encrypted channel that share one stream between the computer and the phone. Every message in the
 * shown code travels as a 4-byte big-endian length followed by its body, written by
 * WriteRecordAsync and read by ReadRecordAsync. A connection first runs a handshake: each side
 * sends a Hello record, both hash the two raw Hellos into a transcript, feed ECDH results (plus a
 * code-derived key when pairing) into Schedule, and exchange Confirm MACs, with the server sending
 * first. The resulting Keys then seed a Channel, whose per-direction counters must advance in step
 * on both ends because each record's nonce comes from its counter.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace RemoteLaptop.Core;

/// <summary>
/// The wire protocol, ported constant-for-constant from ../docs/PROTOCOL.md. Changes
/// there are changes here; the byte layout must stay identical because the phone is a
/// separate build.
/// </summary>
public static class Protocol
{
    public const int Version = 1;
    public const int DefaultPort = 17_900;

    /// <summary>
    /// 4 MiB (4,194,304 bytes) caps the body on both write and read; the reader checks it before
    /// allocating, so an oversized or corrupted length prefix is rejected without a large buffer.
    /// </summary>
    public const int MaxRecord = 4 * 1024 * 1024;
    /// <summary>
    /// Both ends must use the same count, or they derive different code keys and every pairing
    /// fails at the confirm step.
    /// </summary>
    public const int PairKdfIterations = 100_000;

    public const int ModePair = 1;
    public const int ModeConnect = 2;

    /// <summary>
    /// Sent in byte 6 of the server's Hello, and also reused as HandshakeException.Status for
    /// failures detected locally after the Hellos.
    /// </summary>
    public const int StatusOk = 0;
    public const int StatusUnknownPhone = 1;
    public const int StatusPairingClosed = 2;
    public const int StatusBusy = 3;
    public const int StatusLocked = 4;
    public const int StatusBadVersion = 5;

    /// <summary>
    /// Values are grouped in numeric ranges rather than in declaration order; TCursorMode (49) sits
    /// next to TSettings (48) numerically though it is declared last, so check for clashes by value
    /// before adding one.
    /// </summary>
    public const byte THelloInfo = 1;
    public const byte TScreenInfo = 2;
    public const byte TFrame = 3;
    public const byte TFrameAck = 4;
    public const byte TMouseRel = 16;
    public const byte TMouseAbs = 17;
    public const byte TMouseButton = 18;
    public const byte TScroll = 19;
    public const byte TKey = 20;
    public const byte TText = 21;
    public const byte TCursor = 22;
    public const byte TPing = 32;
    public const byte TPong = 33;
    public const byte TSettings = 48;
    public const byte TBye = 127;
    public const byte TAudioFormat = 64;
    public const byte TAudioCtrl = 65;
    public const byte TAudio = 66;
    public const byte TComputerInfo = 80;
    public const byte TMonitor = 81;
    public const byte TClipboard = 82;
    public const byte TPower = 83;
    public const byte TProcessSub = 84;
    public const byte TProcessList = 85;
    public const byte TEndTask = 86;
    public const byte TResult = 87;
    public const byte TCursorMode = 49;

    public const int ResultPower = 1;
    public const int ResultEndTask = 2;

    public const int PowerLock = 1;
    public const int PowerSleep = 2;
    public const int PowerRestart = 3;
    public const int PowerShutdown = 4;
    public const int PowerSignOut = 5;

    /// <summary>Phone-local permissions, carried in each phone's record (PROTOCOL.md §8).</summary>
    public const int AllowPower = 1;
    /// <summary>
    /// Each permission is its own bit, so a record can combine several: AllowPower | AllowClipboard
    /// = 3.
    /// </summary>
    public const int AllowClipboard = 2;
    public const int AllowOwnCursor = 4;

    public const int MonitorAll = 0xFF;
    public const int MaxClipBytes = 16 * 1024;

    public const int CodecPcm16 = 1;
    public const int CodecOpus = 2;
    /// <summary>
    /// These are bit flags for a set of codecs (both together = 3), while CodecPcm16 and CodecOpus
    /// name a single codec; keep the two kinds apart even where the numbers coincide.
    /// </summary>
    public const int CodecsPcm16 = 1 << 0;
    public const int CodecsOpus = 1 << 1;
    public const int MaxAudioBytes = 64 * 1024;

    public const int ButtonLeft = 1;
    public const int ButtonRight = 2;
    public const int ButtonMiddle = 3;

    public const int FormatJpeg = 1;

    public const int MaxTextBytes = 4096;
    /// <summary>
    /// 32 symbols give 5 bits per character; I, L, O and U are absent, and NormalizeCode folds O to
    /// 0 and I/L to 1.
    /// </summary>
    public const string CodeAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Must open every Hello; Hello.Decode rejects any record whose first 4 bytes differ.
    /// </summary>
    public static readonly byte[] Magic = "FTRL"u8.ToArray();

    // -- framing ----------------------------------------------------------

    public static async Task WriteRecordAsync(
        Stream s,
        byte[] body,
        CancellationToken ct = default
    )
    {
        if (body.Length > MaxRecord)
            throw new IOException("record too large");
        // Length and body go into one buffer so they leave in a single write; for a 5-byte body
        // the frame is 9 bytes starting 00 00 00 05.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await s.WriteAsync(frame, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>null on a clean close between records; throws on truncation or oversize.</summary>
    public static async Task<byte[]?> ReadRecordAsync(
        Stream s,
        CancellationToken ct = default
    )
    {
        // Only the length read allows end of stream, so a close exactly between records yields
        // null while a close mid-record throws.
        var len = new byte[4];
        if (!await ReadExactAsync(s, len, ct, allowEof: true).ConfigureAwait(false))
            return null;
        var n = BinaryPrimitives.ReadInt32BigEndian(len);
        // The prefix is read as a signed int, so a prefix with the top bit set (0x80000000) comes
        // out negative and is rejected here.
        if (n < 0 || n > MaxRecord)
            throw new IOException($"bad record length {n}");
        var body = new byte[n];
        // Once the length has arrived the record must be complete.
        if (!await ReadExactAsync(s, body, ct, allowEof: false).ConfigureAwait(false))
            throw new EndOfStreamException();
        return body;
    }

    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than asked; returns false only when the
    /// stream ends before the first byte and allowEof is set. A zero-length buffer returns true at
    /// once, so an empty record yields an empty body.
    /// </summary>
    private static async Task<bool> ReadExactAsync(
        Stream s,
        byte[] b,
        CancellationToken ct,
        bool allowEof
    )
    {
        var at = 0;
        while (at < b.Length)
        {
            var got = await s.ReadAsync(b.AsMemory(at), ct).ConfigureAwait(false);
            if (got == 0)
            {
                // A partial prefix, such as 2 of 4 bytes, still throws even when allowEof is true.
                if (at == 0 && allowEof)
                    return false;
                throw new EndOfStreamException();
            }
            at += got;
        }
        return true;
    }

    // -- pairing code helpers ----------------------------------------------

    /// <summary>Normalize what the user typed. null if unusable.</summary>
    public static string? NormalizeCode(string? raw)
    {
        if (raw == null)
            return null;
        var sb = new StringBuilder();
        // Uppercasing first makes lowercase input match the alphabet; for example "o1l2i-34567"
        // becomes "0112134567".
        foreach (var c in raw.ToUpperInvariant())
        {
            if (c is ' ' or '-')
                continue;
            var ch = c;
            if (ch == 'O')
                ch = '0';
            if (ch is 'I' or 'L')
                ch = '1';
            // Any remaining character outside the alphabet, such as 'U' or '.', makes the whole
            // code unusable rather than being skipped.
            if (CodeAlphabet.IndexOf(ch) < 0)
                return null;
            sb.Append(ch);
        }
        // Exactly 10 symbols must remain after separators are dropped; 9 or 11 give null.
        return sb.Length == 10 ? sb.ToString() : null;
    }

    /// <summary>5+5 chars from a 32-symbol alphabet: 50 bits, shown as ABCDE-FGHJK.</summary>
    public static string NewCode()
    {
        // GetInt32 picks each index uniformly, and the ABCDE-FGHJK result passes NormalizeCode
        // because the dash is dropped there.
        var sb = new StringBuilder();
        for (var i = 0; i < 10; i++)
            sb.Append(CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]);
        var s = sb.ToString();
        return s[..5] + "-" + s.Substring(5, 5);
    }

    /// <summary>
    /// The key that wraps the pairing key halves. Derived from the code AND the
    /// transcript, so PBKDF2 is spent per pairing attempt, not stored per device.
    /// </summary>
    public static byte[] PairCodeKey(string code, byte[] transcript)
    {
        // Normalizing first lets both sides hash identical bytes however the code was typed; an
        // unusable code throws ArgumentException.
        var n = NormalizeCode(code) ?? throw new ArgumentException("bad code");
        // Salting with the transcript makes the derived key differ for every handshake, even when
        // the same code is reused.
        var salt = Crypto.Sha256(Encoding.ASCII.GetBytes("FTRL-pair-salt"), transcript);
        return Crypto.Pbkdf2(Encoding.ASCII.GetBytes(n), salt, PairKdfIterations, 32);
    }

    /// <summary>
    /// Split one handshake secret into the four pairwise keys (PROTOCOL.md §4).
    /// Directions are named from the server's point of view.
    /// </summary>
    public static byte[][] Schedule(byte[] transcript, byte[] ikm, int mode)
    {
        // 128 output bytes are sliced into four 32-byte keys; any mode other than ModePair takes
        // the connect label, so pair and connect keys differ for the same inputs.
        var okm = Crypto.Hkdf(
            transcript,
            ikm,
            mode == ModePair ? "FTRL v1 pair" : "FTRL v1 connect",
            128
        );
        // Both handshakes index these slices by position, so reordering them changes which key
        // each end uses.
        return
        [
            okm[..32], // 0 kServerToClient
            okm[32..64], // 1 kClientToServer
            okm[64..96], // 2 confirm client->server
            okm[96..128], // 3 confirm server->client
        ];
    }

    /// <summary>Separate keys per direction means the two sides' nonces can never collide.</summary>
    public static byte[] Confirm(byte[] key, string who, byte[] transcript) =>
        Crypto.Hmac(key, Encoding.ASCII.GetBytes(who), transcript);

    // -- handshake ----------------------------------------------------------

    /// <summary>What both ends got from one handshake.</summary>
    public sealed class Keys
    {
        public int Mode;
        /// <summary>
        /// Each end's SendKey is the other's RecvKey: the client sends with k[0] and the server
        /// with k[1].
        /// </summary>
        public byte[] SendKey = [];
        public byte[] RecvKey = [];
        public byte[] Transcript = [];
        public byte[] PeerStaticPub = [];
    }

    /// <summary>Raised when either side refuses; <see cref="Status"/> is the wire code.</summary>
    public sealed class HandshakeException(string message, int status) : IOException(message)
    {
        /// <summary>
        /// On the server this can also carry a code that was never sent, such as StatusUnknownPhone
        /// after a bad client confirm.
        /// </summary>
        public int Status { get; } = status;
    }

    /// <summary>First bytes on the wire: magic, versions, keys, nonce. PROTOCOL.md §3.</summary>
    public sealed class Hello
    {
        /// <summary>
        /// 169 bytes: 4 magic, then version, mode and status bytes, two 65-byte uncompressed
        /// points, and a 32-byte nonce.
        /// </summary>
        public const int Length = 4 + 1 + 1 + 1 + 65 + 65 + 32;

        public int Version;
        public int Mode;
        public int Status;
        public byte[] StaticPub = [];
        public byte[] EphPub = [];
        public byte[] Nonce = [];

        /// <summary>
        /// Version, Mode and Status are narrowed to one byte each; the arrays are copied at fixed
        /// offsets, so each must match its slot length.
        /// </summary>
        public byte[] Encode()
        {
            var b = new byte[Length];
            Magic.CopyTo(b, 0);
            b[4] = (byte)Version;
            b[5] = (byte)Mode;
            b[6] = (byte)Status;
            StaticPub.CopyTo(b, 7);
            EphPub.CopyTo(b, 7 + 65);
            Nonce.CopyTo(b, 7 + 130);
            return b;
        }

        /// <summary>
        /// Only length and magic are checked here; version and mode are checked by the handshake
        /// methods, and the points by DecodePublic.
        /// </summary>
        public static Hello Decode(byte[]? raw)
        {
            if (raw == null || raw.Length != Length)
                throw new IOException("bad hello");
            if (!raw.AsSpan(0, 4).SequenceEqual(Magic))
                throw new IOException("bad magic");
            return new Hello
            {
                Version = raw[4],
                Mode = raw[5],
                Status = raw[6],
                StaticPub = raw[7..72],
                EphPub = raw[72..137],
                Nonce = raw[137..169],
            };
        }
    }

    /// <summary>
    /// What the server half of the handshake asks about pairings and the current
    /// mode / code.
    /// </summary>
    public interface IServerPolicy
    {
        int Admit(int mode, byte[] clientStaticPub);
        string? PairingCode { get; }

        /// <summary>Called only when pairing is open and the client sent a code that did not verify.</summary>
        void PairFailed();
    }

    public static async Task<Keys> ServerHandshakeAsync(
        Stream s,
        ECDiffieHellman identity,
        IServerPolicy policy,
        CancellationToken ct
    )
    {
        var chRaw =
            await ReadRecordAsync(s, ct).ConfigureAwait(false)
            ?? throw new EndOfStreamException();
        var ch = Hello.Decode(chRaw);
        using var eph = Crypto.NewKeyPair();
        // Version is checked first, then mode; an unknown mode such as 3 is answered with
        // StatusBadVersion and Admit is never called.
        var admitted =
            ch.Version != Version ? StatusBadVersion
            : ch.Mode != ModePair && ch.Mode != ModeConnect ? StatusBadVersion
            : policy.Admit(ch.Mode, ch.StaticPub);
        // The server replies even when refusing, echoing the client's mode, so the client learns
        // the status before the server throws.
        var sh = new Hello
        {
            Version = Version,
            Mode = ch.Mode,
            Status = admitted,
            StaticPub = Crypto.EncodePublic(identity),
            EphPub = Crypto.EncodePublic(eph),
            Nonce = Crypto.Random(32),
        };
        var shRaw = sh.Encode();
        await WriteRecordAsync(s, shRaw, ct).ConfigureAwait(false);
        if (admitted != StatusOk)
            throw new HandshakeException("refused", admitted);

        // The hash runs over the client Hello then the server Hello, the same order the client
        // uses, so both ends hold an identical transcript.
        var th = Crypto.Sha256(chRaw, shRaw);
        // If pairing has no open code, the server throws StatusPairingClosed after already sending
        // an OK Hello.
        using var cEph = Crypto.DecodePublic(ch.EphPub);
        // In connect mode the four ECDH terms line up with the client's: (eph,cEph)↔(eph,sEph),
        // (identity,cEph)↔(eph,sStatic), (eph,cStatic)↔(identity,sEph),
        // (identity,cStatic)↔(identity,sStatic).
        using var cStatic = Crypto.DecodePublic(ch.StaticPub);
        // es/se on pairing, ss/ee added on connect (PROTOCOL.md §4).
        var ikm = ch.Mode == ModePair
            ? Crypto.Concat(
                Crypto.Ecdh(eph, cEph),
                PairCodeKey(
                    policy.PairingCode
                        ?? throw new HandshakeException("no code", StatusPairingClosed),
                    th
                )
            )
            : Crypto.Concat(
                Crypto.Ecdh(eph, cEph),
                Crypto.Ecdh(identity, cEph),
                Crypto.Ecdh(eph, cStatic),
                Crypto.Ecdh(identity, cStatic)
            );
        var k = Schedule(th, ikm, ch.Mode);
        // The server proves its key first; the client checks it before sending its own confirm, so
        // a wrong pairing code fails on the client side first.
        await WriteRecordAsync(s, Confirm(k[3], "server", th), ct).ConfigureAwait(false);
        var confirm = await ReadRecordAsync(s, ct).ConfigureAwait(false);
        // A clean close instead of a confirm yields null and counts as a failed confirm, including
        // for PairFailed.
        if (confirm == null || !Crypto.Equal(confirm, Confirm(k[2], "client", th)))
        {
            // Only pairing attempts are reported to the policy; a failed connect just throws.
            if (ch.Mode == ModePair)
                policy.PairFailed();
            throw new HandshakeException("bad client confirm", StatusUnknownPhone);
        }
        return new Keys
        {
            SendKey = k[1],
            RecvKey = k[0],
            Transcript = th,
            PeerStaticPub = ch.StaticPub,
            Mode = ch.Mode,
        };
    }

    /// <summary>
    /// Client half. <paramref name="pinnedServerPub"/> is the computer's key in
    /// connect mode and ignored while pairing. Throws HandshakeException with the
    /// server's status when refused.
    /// </summary>
    public static async Task<Keys> ClientHandshakeAsync(
        Stream s,
        ECDiffieHellman identity,
        int mode,
        string? code,
        byte[]? pinnedServerPub,
        CancellationToken ct
    )
    {
        using var eph = Crypto.NewKeyPair();
        var ch = new Hello
        {
            Version = Version,
            Mode = mode,
            StaticPub = Crypto.EncodePublic(identity),
            EphPub = Crypto.EncodePublic(eph),
            Nonce = Crypto.Random(32),
        };
        var chRaw = ch.Encode();
        await WriteRecordAsync(s, chRaw, ct).ConfigureAwait(false);
        // A close before the server's Hello is reported locally as StatusBusy.
        var shRaw =
            await ReadRecordAsync(s, ct).ConfigureAwait(false)
            ?? throw new HandshakeException("closed", StatusBusy);
        var sh = Hello.Decode(shRaw);
        // The status is checked before version and mode, so a refusal surfaces with the server's
        // own code.
        if (sh.Status != StatusOk)
            throw new HandshakeException("refused", sh.Status);
        // In connect mode pinnedServerPub must be non-null; the pinned key is compared before any
        // ECDH runs.
        if (sh.Version != Version || sh.Mode != mode)
            throw new HandshakeException("version", StatusBadVersion);
        // The computer's key is already decided by the time we know which mode we're in.
        if (mode == ModeConnect && !Crypto.Equal(sh.StaticPub, pinnedServerPub!))
            throw new HandshakeException("computer key changed", StatusUnknownPhone);

        var th = Crypto.Sha256(chRaw, shRaw);
        using var sEph = Crypto.DecodePublic(sh.EphPub);
        using var sStatic = Crypto.DecodePublic(sh.StaticPub);
        // In pair mode code must be non-null, and an unusable code throws ArgumentException from
        // PairCodeKey after the Hellos were exchanged.
        var ikm = mode == ModePair
            ? Crypto.Concat(Crypto.Ecdh(eph, sEph), PairCodeKey(code!, th))
            : Crypto.Concat(
                Crypto.Ecdh(eph, sEph),
                Crypto.Ecdh(eph, sStatic),
                Crypto.Ecdh(identity, sEph),
                Crypto.Ecdh(identity, sStatic)
            );
        var k = Schedule(th, ikm, mode);

        var serverConfirm = await ReadRecordAsync(s, ct).ConfigureAwait(false);
        if (
            serverConfirm == null
            || !Crypto.Equal(serverConfirm, Confirm(k[3], "server", th))
        )
            throw new HandshakeException(
                mode == ModePair ? "wrong code" : "bad confirm",
                StatusUnknownPhone
            );

        // Sent only after the server's confirm verified, so the server never receives a client
        // confirm for a mismatched key.
        await WriteRecordAsync(s, Confirm(k[2], "client", th), ct).ConfigureAwait(false);
        return new Keys
        {
            SendKey = k[0],
            RecvKey = k[1],
            Transcript = th,
            PeerStaticPub = sh.StaticPub,
            Mode = mode,
        };
    }

    // -- encrypted channel ----------------------------------------------------

    /// <summary>
    /// One established, encrypted TCP stream. Sends are serialized because the frame loop
    /// and the reader both send; receives need no lock (one reader task owns the socket).
    /// </summary>
    public sealed class Channel
    {
        private readonly Stream _s;
        private readonly byte[] _send;
        private readonly byte[] _recv;
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        /// <summary>
        /// The two counters start at 0 and each must match the peer's opposite counter; both ends
        /// count records in the order they cross the stream.
        /// </summary>
        private ulong _sendCtr;
        private ulong _recvCtr;

        public Channel(Stream s, Keys k)
        {
            _s = s;
            _send = k.SendKey;
            _recv = k.RecvKey;
        }

        public async Task SendAsync(byte[] msg, CancellationToken ct = default)
        {
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Stops at ulong.MaxValue so the counter never wraps and no nonce value is reused
                // under this key.
                if (_sendCtr == ulong.MaxValue)
                    throw new IOException("counter exhausted");
                // The counter advances inside the lock, so nonce order matches the order records
                // reach the stream.
                var rec = Crypto.Seal(_send, Crypto.GcmNonce(_sendCtr++), null, msg);
                await WriteRecordAsync(_s, rec, ct).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>null on a clean close. Throws if the peer tampered or got out of sync.</summary>
        public async Task<byte[]?> ReceiveAsync(CancellationToken ct = default)
        {
            var rec = await ReadRecordAsync(_s, ct).ConfigureAwait(false);
            if (rec == null)
                return null;
            try
            {
                // The counter advances even when Open throws, so a rejected record still uses up
                // its counter value.
                return Crypto.Open(_recv, Crypto.GcmNonce(_recvCtr++), null, rec);
            }
            catch (CryptographicException ex)
            {
                // Rethrown as IOException so callers treat a rejected record like any other stream
                // failure.
                throw new IOException("record rejected", ex);
            }
        }
    }
}
