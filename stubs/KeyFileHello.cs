// Stand-in for Windows Hello: an RSA key kept in a file signs the vault's challenge
// (PKCS#1 v1.5, SHA-256, so the same challenge always gives the same signature).
using System.Security.Cryptography;
using RemoteLaptop.Core;

public sealed class KeyFileHello(string keyPath) : IHelloKeySource
{
    public Task<bool> IsAvailableAsync() => Task.FromResult(true);

    public Task<byte[]> SignAsync(byte[] challenge, string prompt)
    {
        using var rsa = RSA.Create(2048);
        if (File.Exists(keyPath)) rsa.ImportRSAPrivateKey(File.ReadAllBytes(keyPath), out _);
        else File.WriteAllBytes(keyPath, rsa.ExportRSAPrivateKey());
        return Task.FromResult(rsa.SignData(challenge, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    public Task DeleteAsync()
    {
        File.Delete(keyPath);
        return Task.CompletedTask;
    }
}
