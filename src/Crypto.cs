using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace RemoteLaptop.Core;

/// <summary>
/// The cryptographic boundary. Everything in the system that needs keys, fingerprints, KDF or AEAD goes
/// through here, and this file must stay small enough to audit in one sitting.
/// </summary>
public static class Crypto
{
    /// <summary>P-256 public key as SEC1 uncompressed: 0x04 || X || Y.</summary>
    public const int PubLen = 65;

    public static byte[] Random(int n) => RandomNumberGenerator.GetBytes(n);

    public static ECDiffieHellman NewKeyPair() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public static byte[] EncodePublic(ECDiffieHellman k)
    {
        var p = k.ExportParameters(false);
        var b = new byte[PubLen];
        b[0] = 0x04;
        Pad32(p.Q.X!).CopyTo(b, 1);
        Pad32(p.Q.Y!).CopyTo(b, 33);
        return b;
    }

    private static byte[] Pad32(byte[] v)
    {
        if (v.Length == 32) return v;
        var o = new byte[32];
        if (v.Length > 32) Array.Copy(v, v.Length - 32, o, 0, 32);
        else v.CopyTo(o, 32 - v.Length);
        return o;
    }

    public static ECDiffieHellman DecodePublic(byte[] b)
    {
        if (b == null || b.Length != PubLen || b[0] != 0x04)
            throw new CryptographicException("bad public key");
        var p = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = b[1..33], Y = b[33..] },
        };
        p.Validate();   // throws on a point off the curve
        var k = ECDiffieHellman.Create();
        k.ImportParameters(p);
        return k;
    }

    /// <summary>Private key encoded as d || Q.</summary>
    public static byte[] EncodePrivate(ECDiffieHellman k)
    {
        var p = k.ExportParameters(true);
        // D is 32 bytes for P-256. ExportParameters can drop leading zeros, so pad it back to fixed
        // width.
        return Concat(Pad32(p.D!), EncodePublic(k));
    }

    public static ECDiffieHellman DecodePrivate(byte[] b)
    {
        if (b.Length != 32 + PubLen) throw new CryptographicException("bad private key");
        var p = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = b[..32],
            Q = new ECPoint { X = b[33..PubLen], Y = b[PubLen..] },
        };
        var k = ECDiffieHellman.Create();
        k.ImportParameters(p);
        return k;
    }

    /// <summary>Raw ECDH shared secret. The curve point itself is never the key: always run it
    /// through <see cref="Hkdf"/> with a context string.</summary>
    public static byte[] Ecdh(ECDiffieHellman mine, ECDiffieHellman theirs)
        => mine.DeriveRawSecretAgreement(theirs.PublicKey);

    public static byte[] Sha256(params byte[][] parts)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var p in parts) h.AppendData(p);
        return h.GetHashAndReset();
    }

    public static byte[] Hmac(byte[] key, params byte[][] parts)
    {
        using var h = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key.Length == 0 ? new byte[32] : key);
        foreach (var p in parts) h.AppendData(p);
        return h.GetHashAndReset();
    }

    public static byte[] Hkdf(byte[] salt, byte[] ikm, string info, int len)
    {
        var prk = HKDF.Extract(HashAlgorithmName.SHA256, ikm, salt);
        return HKDF.Expand(HashAlgorithmName.SHA256, prk, len, Encoding.UTF8.GetBytes(info));
    }

    /// <summary>
    /// Stretch a LOW-ENTROPY secret into a sealing key, for secrets typed by a human: the master
    /// passphrase and any user passphrase. Iterated, because a phrase can be guessed offline against
    /// whatever this is used to protect.
    /// </summary>
    public static byte[] Pbkdf2(byte[] secretUtf8, byte[] salt, int iterations, int len)
        => Rfc2898DeriveBytes.Pbkdf2(secretUtf8, salt, iterations, HashAlgorithmName.SHA256, len);

    // --- AEAD for the data channel -----------------------------------------
    //
    // A 12-byte GCM nonce: 4 zero bytes, then an 8-byte big-endian frame counter.

    public static byte[] GcmNonce(ulong counter)
    {
        var n = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(n.AsSpan(4), counter);
        return n;
    }

    /// <summary>Output is ciphertext || 16-byte tag. The caller puts any plaintext prefix (the frame
    /// header) into <paramref name="aad"/>, never into <paramref name="plain"/>, so it is authenticated.</summary>
    public static byte[] Seal(byte[] key, byte[] nonce, byte[] aad, byte[] plain)
    {
        using var g = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        var outp = new byte[plain.Length + AesGcm.TagByteSizes.MaxSize];
        g.Encrypt(nonce, plain, outp.AsSpan(0, plain.Length), outp.AsSpan(plain.Length, AesGcm.TagByteSizes.MaxSize), aad);
        return outp;
    }

    public static byte[] Open(byte[] key, byte[] nonce, byte[] aad, byte[] sealedData)
    {
        if (sealedData.Length < AesGcm.TagByteSizes.MaxSize) throw new CryptographicException("short");
        using var g = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        var ct = sealedData.AsSpan(0, sealedData.Length - AesGcm.TagByteSizes.MaxSize);
        var tag = sealedData.AsSpan(sealedData.Length - AesGcm.TagByteSizes.MaxSize);
        var outp = new byte[ct.Length];
        g.Decrypt(nonce, ct, tag, outp, aad);
        return outp;
    }

    /// <summary>AEAD with a fresh random 96-bit nonce prepended, for control messages that have no
    /// meaningful counter.</summary>
    public static byte[] Box(byte[] key, byte[] aad, byte[] plain)
    {
        var n = Random(12);
        return Concat(n, Seal(key, n, aad, plain));
    }

    public static byte[] Unbox(byte[] key, byte[] aad, byte[] boxed)
    {
        if (boxed.Length < 12 + AesGcm.TagByteSizes.MaxSize) throw new CryptographicException("short box");
        return Open(key, boxed[..12], aad, boxed[12..]);
    }

    /// <summary>Constant-time, for fingerprints and confirmation MACs.</summary>
    public static bool Equal(byte[] a, byte[] b)
        => a != null && b != null && CryptographicOperations.FixedTimeEquals(a, b);

    public static byte[] Concat(params byte[][] parts)
    {
        var o = new byte[parts.Sum(p => p.Length)];
        int at = 0;
        foreach (var p in parts) { p.CopyTo(o, at); at += p.Length; }
        return o;
    }

    public static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>Human-checkable fingerprint of a public key, for the pair screen. 16 hex, grouped.</summary>
    public static string KeyFingerprint(byte[] pub)
    {
        var h = Convert.ToHexString(Sha256(pub))[..16];
        return $"{h[..4]} {h[4..8]} {h[8..12]} {h[12..16]}";
    }
}
