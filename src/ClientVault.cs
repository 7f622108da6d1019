/*
 * Keeps the client's identity key, computer name and paired phones in one protected file, sealed
 * under a random vault key that each unlock method wraps separately. The constructor loads the
 * file model. SetUpAsync or SetUpWithDevice creates the key and contents; each Unlock method
 * derives or recovers a candidate key and hands it to Open, which decrypts the contents. Members
 * that read or change the identity, name or phones need an unlocked vault. Each change re-seals
 * the contents with WriteContents and then persists with SaveFile.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteLaptop.Core;

/// <summary>The Windows client's local identity and paired-phone key store.
///
/// At rest: one protected JSON file. A 32-byte random vault key boxes the identity and the pairings;
/// each unlock method holds its own wrap of that key (PIN and password via PBKDF2, Windows Hello via a
/// key derived from a signature over a stored challenge, device unlock via the data protector).
///
/// Lock drops the in-memory key; the Unlock methods put it back.</summary>
public sealed class ClientVault
{
    public const string WindowsHello = "windows_hello";
    public const string ClientPin = "client_pin";
    public const string ClientPassword = "client_password";
    public static readonly string[] AllMethods = { WindowsHello, ClientPin, ClientPassword };

    /// <summary>
    /// Default for new wraps only; each slot records its own count, so older wraps still open after
    /// Iterations changes.
    /// </summary>
    public const int KdfIterations = 600_000;
    public const int PinMin = 4, PinMax = 12, PasswordMin = 8;

    private readonly string _path;
    private readonly IDataProtector _protector;
    private readonly IHelloKeySource? _hello;
    private FileModel? _file;
    private byte[]? _vaultKey;
    private Contents? _contents;

    /// <summary>PBKDF2 iterations used for newly wrapped secrets.</summary>
    public int Iterations { get; set; } = KdfIterations;
    /// <summary>
    /// Injectable clock in Unix milliseconds, used for failure timestamps and PairedAt.
    /// </summary>
    public Func<long> Now { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public ClientVault(string path, IDataProtector protector, IHelloKeySource? hello)
    {
        _path = path;
        _protector = protector;
        _hello = hello;
        Load();
    }

    private void Load()
    {
        // With no file, _file stays null and IsSetUp is false; errors from reading or unprotecting
        // are not caught here.
        if (!File.Exists(_path)) { _file = null; return; }
        var bytes = _protector.Unprotect(File.ReadAllBytes(_path));
        _file = JsonSerializer.Deserialize<FileModel>(bytes);
    }

    private void SaveFile()
    {
        // GetFullPath makes a bare file name resolve to a real directory before it is created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        // Writes a .tmp sibling first and then moves it over the target, so an interrupted write
        // only affects the temporary file.
        File.WriteAllBytes(tmp, _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(_file)));
        File.Move(tmp, _path, true);
    }

    // ---- state ----

    public bool IsSetUp => _file is { Vault.Length: > 0 };
    public bool IsUnlocked => _vaultKey != null;
    /// <summary>
    /// Device unlock lives in its own slot and never appears in Methods.
    /// </summary>
    public bool HasDeviceUnlock => _file?.Device is { Blob.Length: > 0 };
    public IReadOnlyList<string> Methods => _file?.Methods ?? new();
    /// <summary>
    /// Only the Hello, PIN and password entries count; the device slot does not.
    /// </summary>
    public bool HasSecretMethod => Methods.Any(m => m is WindowsHello or ClientPin or ClientPassword);

    // ---- first run ----

    public static bool ValidPin(string? p) => p != null && p.Length is >= PinMin and <= PinMax && p.All(char.IsAsciiDigit);
    /// <summary>
    /// Whitespace counts toward the length, but an all-whitespace password such as eight spaces is
    /// rejected.
    /// </summary>
    public static bool ValidPassword(string? p) => p != null && p.Length >= PasswordMin && p.Trim().Length > 0;

    /// <summary>
    /// Gives each sealed blob its own label, passed to every Box and Unbox of that slot: vault,
    /// hello, pin or pw.
    /// </summary>
    private static byte[] Aad(string slot) => Encoding.ASCII.GetBytes("FTRL-win-" + slot);

    public async Task SetUpAsync(ISet<string> methods, string computerName, string? pin, string? password)
    {
        // All arguments are checked before any state is touched.
        if (methods.Count == 0) throw new ArgumentException("pick at least one unlock method");
        if (methods.Contains(ClientPin) && !ValidPin(pin)) throw new ArgumentException("PIN must be 4-12 digits");
        if (methods.Contains(ClientPassword) && !ValidPassword(password)) throw new ArgumentException("password must be at least 8 characters");

        _vaultKey = Crypto.Random(32);
        using var id = Crypto.NewKeyPair();
        _contents = new Contents { Identity = Convert.ToHexString(Crypto.EncodePrivate(id)), ComputerName = computerName };
        // Filtering AllMethods keeps the canonical order and drops unknown names.
        _file = new FileModel { Methods = AllMethods.Where(methods.Contains).ToList() };
        WriteContents();

        // If Hello fails here, the in-memory key and model are already replaced but nothing has
        // been saved yet.
        if (methods.Contains(WindowsHello))
            _file.Hello = await WrapHelloAsync() ?? throw new InvalidOperationException("Windows Hello was cancelled or is not set up");
        if (methods.Contains(ClientPin)) _file.Pin = WrapSecret(pin!, "pin");
        if (methods.Contains(ClientPassword)) _file.Password = WrapSecret(password!, "pw");
        SaveFile();
    }

    private void WriteContents()
    {
        _file!.Vault = Convert.ToBase64String(Crypto.Box(_vaultKey!, Aad("vault"), JsonSerializer.SerializeToUtf8Bytes(_contents)));
    }

    private Slot WrapSecret(string secret, string slot)
    {
        // A fresh 16-byte salt per wrap; the PBKDF2 key over the secret's UTF-8 bytes seals the
        // vault key.
        var salt = Crypto.Random(16);
        var k = Crypto.Pbkdf2(Encoding.UTF8.GetBytes(secret), salt, Iterations, 32);
        try
        {
            return new Slot { Salt = Convert.ToBase64String(salt), Iterations = Iterations,
                Blob = Convert.ToBase64String(Crypto.Box(k, Aad(slot), _vaultKey!)) };
        }
        finally { CryptographicOperations.ZeroMemory(k); }
    }

    /// <summary>Challenge is stored; the wrap key is derived from Windows Hello's signature over it.</summary>
    private async Task<Slot?> WrapHelloAsync()
    {
        // Returns null when there is no source, Hello is unavailable or signing is cancelled;
        // callers turn null into an exception.
        if (_hello == null || !await _hello.IsAvailableAsync()) return null;
        var challenge = Crypto.Random(32);
        var sig = await _hello.SignAsync(challenge, "Set up Remote Laptop unlock");
        if (sig == null) return null;
        var k = Crypto.Hkdf(challenge, sig, "FTRL-win-hello", 32);
        try
        {
            // Salt holds the challenge here, and Iterations stays 0.
            return new Slot { Salt = Convert.ToBase64String(challenge),
                Blob = Convert.ToBase64String(Crypto.Box(k, Aad("hello"), _vaultKey!)) };
        }
        finally { CryptographicOperations.ZeroMemory(k); }
    }

    /// <summary>
    /// Re-signs the stored challenge; unsealing succeeds only when the new signature yields the
    /// same key as at setup. A cancel or a failed unseal returns false, and a disabled method
    /// throws.
    /// </summary>
    public async Task<bool> UnlockWithHelloAsync()
    {
        if (_file?.Hello is not { } s || _hello == null || !Methods.Contains(WindowsHello))
            throw new InvalidOperationException("Windows Hello unlock is off");
        var challenge = Convert.FromBase64String(s.Salt);
        var sig = await _hello.SignAsync(challenge, "Unlock Remote Laptop");
        if (sig == null) return false;
        var k = Crypto.Hkdf(challenge, sig, "FTRL-win-hello", 32);
        try { Open(Crypto.Unbox(k, Aad("hello"), Convert.FromBase64String(s.Blob))); return true; }
        catch (CryptographicException) { return false; }
        finally { CryptographicOperations.ZeroMemory(k); }
    }

    // ---- PIN / password ----

    public long WaitMs(string method) =>
        (method == ClientPin ? _file?.Pin : _file?.Password) is { } s
            ? RateLimit.RemainingMs(s.Failures, s.LastFailAt, Now()) : 0;
    /// <summary>
    /// Any method other than ClientPin reads the password slot; a missing slot gives 0.
    /// </summary>
    public int Failures(string method) =>
        (method == ClientPin ? _file?.Pin : _file?.Password)?.Failures ?? 0;

    /// <summary>
    /// The lockout check comes before PBKDF2, so a locked-out attempt costs no derivation. A
    /// failure is counted and saved. Success resets the counter and saves before Open.
    /// </summary>
    public bool UnlockWithSecret(string method, string secret)
    {
        var slot = method switch { ClientPin => "pin", ClientPassword => "pw", _ => throw new ArgumentException(method) };
        var s = method == ClientPin ? _file?.Pin : _file?.Password;
        if (s == null || !Methods.Contains(method)) throw new InvalidOperationException(method + " is off");

        var wait = RateLimit.RemainingMs(s.Failures, s.LastFailAt, Now());
        if (wait > 0) throw new LockedOutException(wait);

        var k = Crypto.Pbkdf2(Encoding.UTF8.GetBytes(secret), Convert.FromBase64String(s.Salt), s.Iterations, 32);
        byte[] vk;
        try
        {
            vk = Crypto.Unbox(k, Aad(slot), Convert.FromBase64String(s.Blob));
        }
        catch (CryptographicException)
        {
            s.Failures++;
            s.LastFailAt = Now();
            // Once RateLimit.Wipe agrees for this count, the slot and its method entry are
            // removed, and this secret can no longer unlock; other methods are untouched.
            if (RateLimit.Wipe(s.Failures)) { if (method == ClientPin) _file!.Pin = null; else _file!.Password = null; _file!.Methods.Remove(method); }
            SaveFile();
            return false;
        }
        finally { CryptographicOperations.ZeroMemory(k); }
        // Resetting here means the next wrong attempt starts again from a count of one.
        s.Failures = 0; s.LastFailAt = 0;
        SaveFile();
        Open(vk);
        return true;
    }

    /// <summary>
    /// _vaultKey is set only after the contents decrypt and parse, so a failing key leaves the
    /// state unchanged. The key array now belongs to the vault and is zeroed by Lock.
    /// </summary>
    private void Open(byte[] vk)
    {
        var plain = Crypto.Unbox(vk, Aad("vault"), Convert.FromBase64String(_file!.Vault));
        _contents = JsonSerializer.Deserialize<Contents>(plain) ?? throw new CryptographicException("vault damaged");
        CryptographicOperations.ZeroMemory(plain);
        _vaultKey = vk;
    }

    // ---- methods ----

    private void RequireOpen() { if (_vaultKey == null) throw new InvalidOperationException("locked"); }

    public async Task SetMethodAsync(string method, bool on, string? secret)
    {
        RequireOpen();
        // Blocks only turning off the sole listed method; the device slot does not count here.
        if (!on && Methods.Count <= 1 && Methods.Contains(method)) throw new InvalidOperationException("at least one unlock method is required");
        switch (method)
        {
            case WindowsHello:
                _file!.Hello = on ? await WrapHelloAsync() ?? throw new InvalidOperationException("Windows Hello was cancelled or is not set up") : null;
                break;
            // The when-guards reject a bad secret before the plain case below them is reached.
            case ClientPin when on && !ValidPin(secret): throw new ArgumentException("PIN must be 4-12 digits");
            case ClientPin: _file!.Pin = on ? WrapSecret(secret!, "pin") : null; break;
            case ClientPassword when on && !ValidPassword(secret): throw new ArgumentException("password must be at least 8 characters");
            case ClientPassword: _file!.Password = on ? WrapSecret(secret!, "pw") : null; break;
            default: throw new ArgumentException(method);
        }
        var set = new HashSet<string>(_file!.Methods);
        if (on) set.Add(method); else set.Remove(method);
        // Rebuilt from AllMethods so the stored order stays canonical.
        _file.Methods = AllMethods.Where(set.Contains).ToList();
        SaveFile();
        // Runs after the save; errors from deleting the Hello credential are ignored.
        if (method == WindowsHello && !on && _hello != null) { try { await _hello.DeleteAsync(); } catch { } }
    }

    public void SetUpWithDevice(string computerName)
    {
        // Creates a vault whose only way in is the device slot, with an empty Methods list.
        _vaultKey = Crypto.Random(32);
        using var id = Crypto.NewKeyPair();
        _contents = new Contents { Identity = Convert.ToHexString(Crypto.EncodePrivate(id)), ComputerName = computerName };
        _file = new FileModel { Methods = new List<string>() };
        WriteContents();
        EnableDeviceUnlock();
    }

    public void EnableDeviceUnlock()
    {
        RequireOpen();
        // The vault key is protected directly by the data protector, with no salt or iteration
        // count.
        _file!.Device = new Slot { Blob = Convert.ToBase64String(_protector.Protect(_vaultKey!)) };
        SaveFile();
    }

    public void DisableDeviceUnlock()
    {
        RequireOpen();
        // Requires a secret method to remain, so the vault always keeps some way to unlock.
        if (!HasSecretMethod) throw new InvalidOperationException("at least one unlock method is required");
        if (_file == null) return;
        _file.Device = null;
        SaveFile();
    }

    public bool UnlockWithDevice()
    {
        // A missing slot, a protector crypto failure or bad Base64 returns false; other exceptions
        // propagate.
        if (_file?.Device is not { } s || s.Blob.Length == 0) return false;
        try
        {
            var vk = _protector.Unprotect(Convert.FromBase64String(s.Blob));
            Open(vk);
            return true;
        }
        catch (CryptographicException) { return false; }
        catch (FormatException) { return false; }
    }

    public void Lock()
    {
        // Zeroes the key array in place; _file is kept so any Unlock method can reopen it.
        if (_vaultKey != null) CryptographicOperations.ZeroMemory(_vaultKey);
        _vaultKey = null;
        _contents = null;
    }

    public async Task WipeAsync()
    {
        // After this, IsSetUp is false; errors from deleting the Hello credential are ignored.
        Lock();
        _file = null;
        if (File.Exists(_path)) File.Delete(_path);
        if (_hello != null) { try { await _hello.DeleteAsync(); } catch { } }
    }

    // ---- identity / paired phones ----

    public ECDiffieHellman Identity()
    {
        RequireOpen();
        // Decodes the stored hex again on each call.
        return Crypto.DecodePrivate(Convert.FromHexString(_contents!.Identity));
    }

    public string ComputerName { get { RequireOpen(); return _contents!.ComputerName; } }

    public sealed class PairedPhone
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string PublicKey { get; set; } = "";
        public long PairedAt { get; set; }
        [JsonIgnore] public string Fingerprint => Crypto.KeyFingerprint(Convert.FromHexString(PublicKey));
    }

    /// <summary>
    /// Returns a new list that holds the same PairedPhone objects.
    /// </summary>
    public IReadOnlyList<PairedPhone> Phones() { RequireOpen(); return _contents!.Phones.ToList(); }

    public bool IsPaired(byte[] phonePub)
    {
        RequireOpen();
        var hex = Convert.ToHexString(phonePub);
        return _contents!.Phones.Any(p => string.Equals(p.PublicKey, hex, StringComparison.OrdinalIgnoreCase));
    }

    public PairedPhone AddPhone(string name, byte[] phonePub)
    {
        RequireOpen();
        var hex = Convert.ToHexString(phonePub);
        // Drops any entry with the same key first, so pairing again replaces rather than
        // duplicates.
        _contents!.Phones.RemoveAll(p => string.Equals(p.PublicKey, hex, StringComparison.OrdinalIgnoreCase));
        // Id is the first 16 hex characters of the key's SHA-256, so the same phone keeps its Id.
        // A name of "  Desk " becomes "Desk", and a blank one becomes "Phone".
        var phone = new PairedPhone { Id = Crypto.Hex(Crypto.Sha256(phonePub))[..16],
            Name = string.IsNullOrWhiteSpace(name) ? "Phone" : name.Trim(), PublicKey = hex, PairedAt = Now() };
        _contents.Phones.Add(phone);
        // Both steps are needed: WriteContents re-seals the whole contents into _file.Vault, and
        // SaveFile persists it.
        WriteContents(); SaveFile();
        return phone;
    }

    public void RenamePhone(byte[] phonePub, string name)
    {
        RequireOpen();
        var hex = Convert.ToHexString(phonePub);
        foreach (var p in _contents!.Phones)
            if (string.Equals(p.PublicKey, hex, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(name)) p.Name = name.Trim();
        WriteContents(); SaveFile();
    }

    public void RemovePhone(string id)
    {
        RequireOpen();
        // An unknown id removes nothing, yet the vault is still saved.
        _contents!.Phones.RemoveAll(p => p.Id == id);
        WriteContents(); SaveFile();
    }

    /// <summary>
    /// The model that is protected and written to disk. Vault is the Base64 sealed Contents, and
    /// each Slot holds one wrap of the vault key.
    /// </summary>
    private sealed class FileModel
    {
        public int V { get; set; } = 1;
        public List<string> Methods { get; set; } = new();
        public Slot? Hello { get; set; }
        public Slot? Pin { get; set; }
        public Slot? Password { get; set; }
        public Slot? Device { get; set; }
        public string Vault { get; set; } = "";
    }

    /// <summary>
    /// Failures and LastFailAt are used only by the PIN and password slots.
    /// </summary>
    private sealed class Slot
    {
        public string Salt { get; set; } = "";
        public int Iterations { get; set; }
        public string Blob { get; set; } = "";
        public int Failures { get; set; }
        public long LastFailAt { get; set; }
    }

    /// <summary>
    /// Exists only in decrypted form while the vault is open.
    /// </summary>
    private sealed class Contents
    {
        public string Identity { get; set; } = "";
        public string ComputerName { get; set; } = "";
        public List<PairedPhone> Phones { get; set; } = new();
    }

    /// <summary>
    /// Carries the remaining wait, in milliseconds, from RateLimit.
    /// </summary>
    public sealed class LockedOutException(long waitMs) : Exception($"wait {waitMs} ms") { public long WaitMs { get; } = waitMs; }
}
