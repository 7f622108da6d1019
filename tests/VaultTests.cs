/*
 * Tests run a ClientVault against files in a fresh temporary directory, with a fake millisecond
 * clock so lockout waits can pass without sleeping. Most steps reopen the vault from disk, so
 * failure counts, unlock methods and phones are checked as stored state rather than in-memory
 * state. The last test joins two RudpStreams over loopback UDP, each dropping some of its outgoing
 * datagrams, and checks that every byte arrives in order.
 */
using System.Net;
using System.Net.Sockets;
using RemoteLaptop.Core;

/// <summary>The vault's unlock methods and phones, and the reliable UDP stream the punched sessions run on.</summary>
public class VaultTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, and Dispose deletes it. Errors from the delete
    /// are swallowed, so a file that is still held open cannot fail the test.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("rl-vault-").FullName;
    /// <summary>
    /// This is the clock every vault reads through Now, in milliseconds. Tests move it forward to
    /// end a lockout.
    /// </summary>
    long _now = 1_000_000;
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    /// <summary>
    /// Each call builds a new vault over the same three files, so a reopened vault knows only what
    /// was written to them. Iterations = 1000 keeps key derivation quick.
    /// </summary>
    ClientVault Open() => new(Path.Combine(_dir, "vault.dat"), new FileProtector(Path.Combine(_dir, "device.key")),
        new KeyFileHello(Path.Combine(_dir, "hello.key"))) { Iterations = 1000, Now = () => _now };

    [Fact]
    public async Task A_PIN_locks_out_after_wrong_tries_and_is_wiped_after_twenty()
    {
        await Open().SetUpAsync(new HashSet<string> { ClientVault.ClientPin, ClientVault.ClientPassword }, "PC", "1234", "long password");
        var vault = Open();
        Assert.False(vault.IsUnlocked);
        // The first FreeTries wrong PINs cost no wait, as the next assertion checks.
        for (var i = 0; i < RateLimit.FreeTries; i++) Assert.False(vault.UnlockWithSecret(ClientVault.ClientPin, "0000"));
        Assert.Equal(0, vault.WaitMs(ClientVault.ClientPin));
        // The next wrong try still returns false but starts a 30 000 ms wait. During that wait
        // even the right PIN throws LockedOutException instead of being checked.
        Assert.False(vault.UnlockWithSecret(ClientVault.ClientPin, "0000"));
        Assert.Equal(30_000, Assert.Throws<ClientVault.LockedOutException>(() => vault.UnlockWithSecret(ClientVault.ClientPin, "1234")).WaitMs);
        // Moving the clock by exactly the wait ends the lockout.
        _now += 30_000;
        Assert.True(vault.UnlockWithSecret(ClientVault.ClientPin, "1234"));
        Assert.Equal(0, vault.Failures(ClientVault.ClientPin)); // a right PIN clears the count
        vault.Lock();

        // Each try uses a freshly opened vault after MaxMs has passed, so the count comes back
        // from disk and no lockout blocks it. After WipeAfter tries the PIN method is gone.
        for (var i = 0; i < RateLimit.WipeAfter; i++)
        {
            _now += RateLimit.MaxMs;
            Assert.False(Open().UnlockWithSecret(ClientVault.ClientPin, "9999"));
        }
        vault = Open();
        Assert.DoesNotContain(ClientVault.ClientPin, vault.Methods);
        Assert.Throws<InvalidOperationException>(() => vault.UnlockWithSecret(ClientVault.ClientPin, "1234"));
        // Only the PIN slot was wiped, so the password still opens the vault and its data.
        Assert.True(vault.UnlockWithSecret(ClientVault.ClientPassword, "long password"));
        Assert.Equal("PC", vault.ComputerName);
    }

    [Fact]
    public async Task Hello_device_unlock_methods_and_phones()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => Open().SetUpAsync(new HashSet<string> { ClientVault.ClientPin }, "PC", "12", null));
        var vault = Open();
        await vault.SetUpAsync(new HashSet<string> { ClientVault.WindowsHello }, "PC", null, null);
        using var phoneKey = Crypto.NewKeyPair();
        var pub = Crypto.EncodePublic(phoneKey);
        var phone = vault.AddPhone("  Pixel ", pub);
        vault.AddPhone("Other", Crypto.EncodePublic(Crypto.NewKeyPair()));
        vault.RenamePhone(pub, "Work phone");
        vault.Lock();
        // The phone list can only be read while the vault is unlocked.
        Assert.Throws<InvalidOperationException>(() => vault.Phones());

        vault = Open();
        Assert.True(await vault.UnlockWithHelloAsync());
        // Phones come back in the order they were added, and the rename survives reopening.
        Assert.Equal(["Work phone", "Other"], vault.Phones().Select(p => p.Name));
        vault.RemovePhone(phone.Id);
        Assert.False(vault.IsPaired(pub));

        vault.EnableDeviceUnlock();
        vault.Lock();
        Assert.True(vault.UnlockWithDevice());
        // Hello cannot be turned off while it is the only secret method. Once a PIN is added,
        // turning it off succeeds and deletes hello.key.
        await Assert.ThrowsAsync<InvalidOperationException>(() => vault.SetMethodAsync(ClientVault.WindowsHello, false, null));
        await vault.SetMethodAsync(ClientVault.ClientPin, true, "4321");
        await vault.SetMethodAsync(ClientVault.WindowsHello, false, null);
        Assert.False(File.Exists(Path.Combine(_dir, "hello.key")));
        vault.DisableDeviceUnlock();
        vault.Lock();
        // Once device unlock is disabled, UnlockWithDevice returns false instead of throwing.
        Assert.False(vault.UnlockWithDevice());
        var reopened = Open();
        Assert.True(reopened.UnlockWithSecret(ClientVault.ClientPin, "4321"));
        Assert.Equal(["Other"], reopened.Phones().Select(p => p.Name));

        await reopened.WipeAsync(); // set up with the device alone: its slot is the only way in and stays
        reopened.SetUpWithDevice("PC");
        Assert.Throws<InvalidOperationException>(reopened.DisableDeviceUnlock);
        Assert.True(Open().UnlockWithDevice());
    }

    [Fact]
    public async Task The_UDP_stream_delivers_everything_in_order_through_losses()
    {
        // Both sockets bind to ephemeral loopback ports. Each stream is given the other's address
        // and the same id, 77.
        Socket Bound() { var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp); s.Bind(new IPEndPoint(IPAddress.Loopback, 0)); return s; }
        var (a, b) = (Bound(), Bound());
        // DropOut is handed a running count n and discards that datagram when it returns true.
        // Here one in four of left's sends and one in five of right's are lost.
        using var left = new RudpStream(a, (IPEndPoint)b.LocalEndPoint!, 77) { DropOut = n => n % 4 == 1 };
        var right = new RudpStream(b, (IPEndPoint)a.LocalEndPoint!, 77) { DropOut = n => n % 5 == 2 };
        var data = Crypto.Random(300_000);
        // The write is not awaited yet, so the reads below can drain the data while it is still
        // being sent.
        var send = left.WriteAsync(data).AsTask();
        var got = new MemoryStream();
        var buf = new byte[4096];
        while (got.Length < data.Length)
            got.Write(buf, 0, await right.ReadAsync(buf, Phone.Soon(30)));
        await send;
        Assert.Equal(data, got.ToArray());

        var last = Crypto.Random(20_000);
        await right.WriteAsync(last);
        right.Dispose(); // what was lost on the way is still resent; then the other end sees the end of the stream
        got = new MemoryStream();
        // Reading stops when ReadAsync returns 0, which is the end of stream after right is
        // disposed.
        for (int n; (n = await left.ReadAsync(buf, Phone.Soon())) > 0;) got.Write(buf, 0, n);
        Assert.Equal(last, got.ToArray());
    }
}
