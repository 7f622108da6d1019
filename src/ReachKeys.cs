using System.Security.Cryptography;
using System.Text;

namespace RemoteLaptop.Core;

/// <summary>
/// Pairwise shared secret between a phone and a host.
///
/// It is symmetric, so either end can derive it without a round trip. Both already hold each
/// other's public key.
/// </summary>
public static class ReachKeys
{
    /// <summary>My private half against the peer's public half.</summary>
    public static byte[] Derive(ECDiffieHellman mine, byte[] theirPub, string label)
    {
        using var peer = Crypto.DecodePublic(theirPub);
        var shared = Crypto.Ecdh(mine, peer);

        // One key per purpose, so a MAC that checks out under one label can't be replayed
        // against another. Salt is fixed and not secret.
        return Crypto.Hkdf(Encoding.ASCII.GetBytes("FRL-reach-v1"), shared, "frl reach " + label, 32);
    }

    /// <summary>First 8 bytes of the SHA-256 of a public key.</summary>
    public static byte[] Tag(byte[] pub) => Crypto.Sha256(pub)[..8];
}
