// Stand-in for Windows DPAPI (the data protector the real program gets from Windows):
// Crypto.Box/Unbox under a random key kept in a file beside the data it protects.
using RemoteLaptop.Core;

public sealed class FileProtector(string keyPath) : IDataProtector
{
    private static readonly byte[] Aad = "RemoteLaptop-device"u8.ToArray();

    public byte[] Protect(byte[] plain) => Crypto.Box(Key(), Aad, plain);

    public byte[] Unprotect(byte[] protectedData) => Crypto.Unbox(Key(), Aad, protectedData);

    private byte[] Key()
    {
        if (!File.Exists(keyPath)) File.WriteAllBytes(keyPath, Crypto.Random(32));
        return File.ReadAllBytes(keyPath);
    }
}
