// Stand-in for the internet relay server that RelayHost and the phones meet at.
// GET /{room}?role=pc|phone becomes a WebSocket; every binary message from one role goes to the
// other role of the same room, and a new socket of a role replaces the old one.
// Start: dotnet run --project stubs/relay -- --urls http://127.0.0.1:8080
using System.Collections.Concurrent;
using System.Net.WebSockets;

var app = WebApplication.Create(args);
app.UseWebSockets();
var rooms = new ConcurrentDictionary<string, Peer?[]>();

app.Map("/{room}", async (HttpContext ctx, string room) =>
{
    var role = (string?)ctx.Request.Query["role"] switch { "pc" => 0, "phone" => 1, _ => -1 };
    if (!ctx.WebSockets.IsWebSocketRequest || role < 0) { ctx.Response.StatusCode = 400; return; }
    var me = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
    var pair = rooms.GetOrAdd(room, _ => new Peer?[2]);
    Peer? old;
    lock (pair) { old = pair[role]; pair[role] = me; }
    old?.Socket.Abort();

    var buf = new byte[64 * 1024];
    try
    {
        while (true)
        {
            using var msg = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await me.Socket.ReceiveAsync(buf, ctx.RequestAborted);
                if (r.MessageType == WebSocketMessageType.Close) return;
                msg.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            Peer? other;
            lock (pair) other = pair[1 - role];
            if (other != null && r.MessageType == WebSocketMessageType.Binary) await other.SendAsync(msg.ToArray());
        }
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    finally
    {
        lock (pair) if (pair[role] == me) pair[role] = null;
    }
});

app.Run();

sealed class Peer(WebSocket socket)
{
    public WebSocket Socket { get; } = socket;
    private readonly SemaphoreSlim _send = new(1, 1);

    public async Task SendAsync(byte[] m)
    {
        await _send.WaitAsync();
        try { await Socket.SendAsync(m, WebSocketMessageType.Binary, true, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        finally { _send.Release(); }
    }
}
