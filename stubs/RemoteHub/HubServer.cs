// Stand-in for the remote relay hub (production: wss://remote-hub.example/ws/remote) that the
// desktop's RemoteSession talks to. Plain ws:// on 127.0.0.1 only; no TLS, no accounts. Pairs one
// sender with one receiver by a 6-digit code and relays everything else between them verbatim.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;

namespace PelvaVio.Stubs.RemoteHub;

/// <summary>
/// Loopback WebSocket relay speaking the hub side of RemoteSession's protocol:
/// <c>{type:"join",role:"sender"}</c> → <c>{type:"joined",code}</c>;
/// <c>{type:"join",role:"receiver",code}</c> → sender gets <c>{type:"peer-joined"}</c>, or the
/// receiver gets <c>{type:"error",reason}</c> (<c>no-such-session</c>, <c>session-full</c>,
/// <c>bad-join</c>); every later text/binary message goes to the other side; a side that leaves
/// gets the other <c>{type:"peer-left",role}</c>.
/// </summary>
public sealed class HubServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly object gate = new();
    readonly Dictionary<string, Room> rooms = new();
    readonly List<Peer> peers = new();

    /// <summary>TCP port the hub listens on (127.0.0.1).</summary>
    public int Port { get; }

    /// <summary>Value for PELVAVIO_REMOTE_HUB.</summary>
    public string Url => $"ws://127.0.0.1:{Port}/ws/remote";

    /// <summary>Optional one-line event log (joins, leaves, errors).</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Starts listening; port 0 picks a free one.</summary>
    public HubServer(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    sealed class Room(string code, Peer sender)
    {
        public string Code { get; } = code;
        public Peer Sender { get; } = sender;
        public Peer? Receiver { get; set; }
        public bool Closed { get; set; }
    }

    sealed class Peer(WebSocket ws)
    {
        readonly SemaphoreSlim sendLock = new(1, 1);
        public WebSocket Ws { get; } = ws;
        public string Role { get; set; } = "";
        public Room? Room { get; set; }

        public async Task SendAsync(WebSocketMessageType type, byte[] data)
        {
            await sendLock.WaitAsync().ConfigureAwait(false);
            try { await Ws.SendAsync(data, type, true, CancellationToken.None).ConfigureAwait(false); }
            catch { }
            finally { sendLock.Release(); }
        }

        public Task SendJsonAsync(object obj) =>
            SendAsync(WebSocketMessageType.Text, JsonSerializer.SerializeToUtf8Bytes(obj));
    }

    async Task AcceptLoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch { return; }
            if (!ctx.Request.IsWebSocketRequest || ctx.Request.Url?.AbsolutePath != "/ws/remote")
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                continue;
            }
            _ = Task.Run(() => ServeAsync(ctx));
        }
    }

    async Task ServeAsync(HttpListenerContext ctx)
    {
        WebSocket ws;
        try { ws = (await ctx.AcceptWebSocketAsync(subProtocol: null).ConfigureAwait(false)).WebSocket; }
        catch { return; }
        var peer = new Peer(ws);
        lock (gate) peers.Add(peer);
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var (type, data) = await ReceiveMessageAsync(ws).ConfigureAwait(false);
                if (type == WebSocketMessageType.Close) break;
                if (peer.Room is null)
                {
                    var reason = Join(peer, type, data);
                    if (reason is null) continue;
                    Log?.Invoke($"join refused: {reason}");
                    await peer.SendJsonAsync(new { type = "error", reason }).ConfigureAwait(false);
                    break;
                }
                Peer? other;
                lock (gate)
                {
                    var room = peer.Room;
                    other = room.Closed ? null : ReferenceEquals(peer, room.Sender) ? room.Receiver : room.Sender;
                }
                if (other is not null) await other.SendAsync(type, data).ConfigureAwait(false);
            }
        }
        catch { }
        finally
        {
            Leave(peer);
            lock (gate) peers.Remove(peer);
            try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); } catch { }
            ws.Dispose();
        }
    }

    /// <summary>Handles the first message of a connection; returns the error reason, or null once joined.</summary>
    string? Join(Peer peer, WebSocketMessageType type, byte[] data)
    {
        string? role = null, code = null;
        if (type == WebSocketMessageType.Text)
        {
            try
            {
                using var doc = JsonDocument.Parse(data);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() == "join")
                {
                    role = root.TryGetProperty("role", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
                    code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                }
            }
            catch (JsonException) { }
        }

        if (role == "sender")
        {
            Room room;
            lock (gate)
            {
                string fresh;
                do fresh = Random.Shared.Next(0, 1_000_000).ToString("D6");
                while (rooms.ContainsKey(fresh));
                room = new Room(fresh, peer);
                rooms[fresh] = room;
                peer.Role = "sender";
                peer.Room = room;
            }
            Log?.Invoke($"session {room.Code} opened");
            _ = peer.SendJsonAsync(new { type = "joined", code = room.Code });
            return null;
        }
        if (role == "receiver" && code is not null)
        {
            Room? room;
            lock (gate)
            {
                if (!rooms.TryGetValue(code.Trim(), out room)) return "no-such-session";
                if (room.Receiver is not null) return "session-full";
                room.Receiver = peer;
                peer.Role = "receiver";
                peer.Room = room;
            }
            Log?.Invoke($"session {room.Code}: receiver joined");
            _ = room.Sender.SendJsonAsync(new { type = "peer-joined" });
            return null;
        }
        return "bad-join";
    }

    void Leave(Peer peer)
    {
        Peer? other;
        Room? room;
        lock (gate)
        {
            room = peer.Room;
            if (room is null || room.Closed) return;
            if (ReferenceEquals(peer, room.Sender))
            {
                room.Closed = true;
                rooms.Remove(room.Code);
                other = room.Receiver;
            }
            else
            {
                if (!ReferenceEquals(room.Receiver, peer)) return;
                room.Receiver = null;
                other = room.Sender;
            }
        }
        Log?.Invoke($"session {room.Code}: {peer.Role} left");
        if (other is not null) _ = other.SendJsonAsync(new { type = "peer-left", role = peer.Role });
    }

    static async Task<(WebSocketMessageType, byte[])> ReceiveMessageAsync(WebSocket ws)
    {
        var buffer = new byte[65536];
        using var ms = new MemoryStream();
        WebSocketReceiveResult rr;
        do
        {
            rr = await ws.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
            if (rr.MessageType == WebSocketMessageType.Close) return (WebSocketMessageType.Close, Array.Empty<byte>());
            ms.Write(buffer, 0, rr.Count);
        }
        while (!rr.EndOfMessage);
        return (rr.MessageType, ms.ToArray());
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch { }
        Peer[] open;
        lock (gate) open = peers.ToArray();
        foreach (var p in open) { try { p.Ws.Abort(); } catch { } }
    }
}
