using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using RemoteLaptop.Core;

// One test at a time: the sessions stream sound and pictures in real time on a two-core machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The phone's side, played with the core's own client calls.</summary>
sealed class Phone : IDisposable
{
    public readonly ECDiffieHellman Key = Crypto.NewKeyPair();
    public byte[] Pub => Crypto.EncodePublic(Key);
    public Protocol.Channel Ch = null!;
    public Protocol.Keys Keys = null!;
    TcpClient? _tcp;

    public static CancellationToken Soon(int seconds = 15) => new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token;

    public async Task<Phone> Open(Stream s, int mode, string? code, byte[]? serverPub)
    {
        Keys = await Protocol.ClientHandshakeAsync(s, Key, mode, code, serverPub, Soon());
        Ch = new Protocol.Channel(s, Keys);
        return this;
    }

    public async Task<Phone> Connect(int port, int mode, string? code = null, byte[]? serverPub = null)
    {
        _tcp?.Dispose();
        _tcp = new TcpClient();
        await _tcp.ConnectAsync(IPAddress.Loopback, port);
        return await Open(_tcp.GetStream(), mode, code, serverPub);
    }

    /// <summary>Pairs with the code, then connects as a paired phone and says hello.</summary>
    public async Task<byte[]> PairAndConnect(int port, string code)
    {
        await Connect(port, Protocol.ModePair, code);
        await Ch.SendAsync(Messages.HelloInfo("Test phone"), Soon());
        Assert.Equal(1, (await Next(1)).Type);
        var pcPub = Keys.PeerStaticPub;
        await Connect(port, Protocol.ModeConnect, null, pcPub);
        return pcPub;
    }

    public Task Send(byte[] m) => Ch.SendAsync(m, Soon());

    /// <summary>The next message of this type; others in between are passed over.</summary>
    public async Task<byte[]> NextRaw(byte type, int seconds = 15)
    {
        var ct = Soon(seconds);
        while (true)
        {
            var raw = await Ch.ReceiveAsync(ct) ?? throw new EndOfStreamException("closed");
            if (raw[0] == type) return raw;
        }
    }

    public async Task<Msg> Next(byte type, int seconds = 15) => Messages.Decode(await NextRaw(type, seconds));

    public void Close() => _tcp?.Dispose();
    public void Dispose() { Close(); Key.Dispose(); }
}

/// <summary>An input sink that keeps what it was given, for the tests to read.</summary>
sealed class InputLog : IInputSink
{
    public readonly BlockingCollection<InputAction> Got = new();
    public void Apply(InputAction action) => Got.Add(action);
    public InputAction Take() => Got.TryTake(out var a, 10_000) ? a : throw new TimeoutException("no input");
}

/// <summary>A started server on a free loopback port with a device-unlocked vault, joined as the program joins it.</summary>
sealed class TestServer : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("rl-").FullName;
    public readonly ClientVault Vault;
    public readonly StandInDesktop Desktop = new();
    public readonly InputLog Input = new();
    public readonly RemoteLaptopServer Server;
    public readonly ConcurrentQueue<string> Log = new();

    public TestServer(Func<ClientVault, StandInDesktop, InputLog, RemoteLaptopServer>? make = null)
    {
        Vault = new ClientVault(Path.Combine(Dir, "vault.dat"), new FileProtector(Path.Combine(Dir, "device.key")), null);
        Vault.SetUpWithDevice("TestPC");
        Server = make?.Invoke(Vault, Desktop, Input) ?? new RemoteLaptopServer(Vault, Desktop, Input) { Port = 0, Monitors = Desktop };
        Server.Log += Log.Enqueue;
        Server.Start(IPAddress.Loopback);
    }

    public int Port => Server.BoundPort;

    public void Dispose() { Server.Dispose(); try { Directory.Delete(Dir, true); } catch { } }
}

/// <summary>A program of this repository or of the machine, started for a test and read line by line.</summary>
sealed class Started : IDisposable
{
    public static readonly string Root = FindRoot();
    readonly Process _p;
    readonly BlockingCollection<string> _lines = new();
    public readonly List<string> Seen = new();

    public Started(string file, string args, string? dataHome = null)
    {
        var psi = new ProcessStartInfo(file, args)
        { RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true, WorkingDirectory = Root };
        if (dataHome != null) psi.Environment["XDG_DATA_HOME"] = dataHome;
        _p = Process.Start(psi)!;
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _p.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    /// <summary>The README's start command.</summary>
    public static Started Program(string dataHome, string args)
        => new("dotnet", $"run --no-build --project host -- {args}", dataHome);

    /// <summary>The first line from now on that contains the text.</summary>
    public string WaitFor(string text, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || !_lines.TryTake(out var line, left))
                throw new TimeoutException($"no \"{text}\" in:\n{string.Join("\n", Seen)}");
            Seen.Add(line);
            if (line.Contains(text)) return line;
        }
    }

    /// <summary>A command typed at the program's console.</summary>
    public void Type(string line) => _p.StandardInput.WriteLine(line);

    public int ExitCode(int seconds = 30) => _p.WaitForExit(seconds * 1000) ? _p.ExitCode : throw new TimeoutException("still running");

    public static int FreePort(SocketType type = SocketType.Stream)
    {
        using var s = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "host", "RemoteLaptop.csproj"))) d = d.Parent!;
        return d.FullName;
    }

    public void Dispose()
    {
        try { _p.Kill(true); _p.WaitForExit(5000); } catch { }
        _p.Dispose();
    }
}
