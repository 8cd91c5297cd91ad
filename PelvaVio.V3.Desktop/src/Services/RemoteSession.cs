using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelvaVio.V3.Desktop.Services;

/// <summary>
/// Hello payload sent by the sending (field) machine to the receiving
/// (diagnostic) machine so each side knows which attached board is which.
/// </summary>
public sealed record RemoteHello(
    string Name,        // "sensor" | "spectra" | other device name
    string Fw,          // firmware version, e.g. "6.10"  ("—" when not running)
    string Serial,      // "JF636" | "—"
    bool Ks2,           // true when KS2 mode is ON ("ks2")
    int BandLow,        // 500 | 1000 | 2000
    int BandHigh,       // 1000 | 2000 | 8000
    float Thr1,         // relative trigger threshold, default 0.35
    float Thr2          // relative trigger threshold, default 0.60
);

/// <summary>One remote firmware-flash request (field build → diag build), relayed over the
/// same control WebSocket. <c>Hw</c> is the receiver's hw selector (0/1/2) or null for auto.</summary>
public sealed record FwBeginMsg(int ReqId, int? Hw);

/// <summary>Receiver's answer to fw-begin: whether the bootloader path came up, and on which
/// COM port. <c>Error</c> is a stable code ("bootloader_timeout", …) or null when ok.</summary>
public sealed record FwReadyMsg(int ReqId, bool Ok, string? BlPort, string? Error);

/// <summary>One bootloader frame to forward to the receiver's ESP32C3 (frame opcode + payload).</summary>
public sealed record FwCmdMsg(int Seq, int Cmd, byte[] Payload, int TimeoutMs);

/// <summary>The receiver's response to a forwarded frame. <c>Result</c> is "ok", "timeout",
/// "checksum", "write_err", "port_lost" or "pin_rejected"; on "ok" <c>Status</c>/<c>Data</c> carry
/// the board's reply — exactly what the board itself returned (so higher-level bytes still travel).</summary>
public sealed record FwRespMsg(int Seq, string Result, int? Status, byte[]? Data);

/// <summary>Field asks the receiver to finish: app reset (bootApp) or close and leave the
/// bootloader untouched. Mirrors FieldFlashOrchestrator.EndSessionAsync(bootApp).</summary>
public sealed record FwEndMsg(int ReqId, bool BootApp);

/// <summary>Final outcome of a flash session: <c>Reconnected</c> when the field may close its
/// own link; <c>Fw</c> is the version the app banner reports (null when unknown).</summary>
public sealed record FwDoneMsg(int ReqId, bool Reconnected, string? Fw);

/// <summary>Either side aborts the session (lost link, operator cancel). The responder then
/// runs bootloader EXIT only — or nothing at all if it never entered the bootloader — so a
/// session can never strand the board in bootloader mode.</summary>
public sealed record FwAbortMsg(int ReqId, string Reason);

/// <summary>Wraps a WebSocket to the two-by-code remote hub.
/// Sender (field build) forwards frames + metadata; receiver (diagnostic build) acts as a
/// READ-ONLY mirror: FrameReceived delivers binary A05 frames, HelloReceived and ViewReceived
/// carry metadata + software view state.</summary>
public sealed class RemoteSession : IDisposable
{
    const int MaxPendingSends = 64;
    ClientWebSocket? ws;
    CancellationTokenSource? cts;
    int pendingSends;
    readonly SemaphoreSlim sendLock = new(1, 1);

    public bool IsSender { get; private set; }

    // Peer metadata delivered over this socket.
    public event Action<string>?    Joined;         // direct join from hub: room code
    public event Action?            PeerJoined;
    public event Action<string>?    PeerLeft;
    public event Action<RemoteHello>? HelloReceived;
    public event Action<byte[]>?    FrameReceived;
    public event Action<string>?    ViewReceived;   // "SPECTRA"|"LPSD"|"BARS"|"16"|"TX"|"DEVICE"|"SETUP"|"CFG"|"ABOUT"
    public event Action<string>?    CommandReceived; // "ks2-on"|"ks2-off"|"spectra"|"lpsd"|"bars16"
                                                     //  "band500"|"band1000"|"band2000"|"thr1=0.35"|"thr2=0.60"
                                                     //  "dev-connect"|"dev-reconnect"|"dev-disconnect"|"dev-reset"

    /// <summary>Remote firmware flash — every step a WebSocket round-trip, frames forwarded verbatim.</summary>
    public event Action<FwBeginMsg>? FwBeginReceived;
    public event Action<FwReadyMsg>? FwReadyReceived;
    public event Action<FwCmdMsg>? FwCmdReceived;
    public event Action<FwRespMsg>? FwRespReceived;
    public event Action<FwEndMsg>? FwEndReceived;
    public event Action<FwDoneMsg>? FwDoneReceived;
    public event Action<FwAbortMsg>? FwAbortReceived;

    public event Action<string>? Errored;
    public event Action?         Closed;

    // Liveness — delivered over this socket as {type:"ping"|"pong"}.
    // Matches the lost-link semantics of the existing audio/control link so the
    // diag instance does not report "conectado" once the field instance is gone.
    public event Action<long>?   Rtt;           // measured round-trip, last pong (ms)
    public event Action<int>?    LinkStalled;   // N consecutive missed pongs
    const int HeartbeatMs = 5000;
    Timer? hbTimer;
    long pingSeq;
    long outstandingId = -1; // id of the unanswered ping, -1 when none
    long outstandingAtMs;   // wall-clock the oldest unanswered ping was sent
    int  missed;            // consecutive pings never answered
    readonly Stopwatch hbClock = Stopwatch.StartNew();

    public void StartHeartbeat()
    {
        if (hbTimer is not null) return;
        Interlocked.Exchange(ref outstandingId, -1);   // -1 = nothing unanswered
        missed = 0;
        hbTimer = new Timer(_ => Beat(), null, HeartbeatMs, HeartbeatMs);
    }

    public void StopHeartbeat()
    {
        try { hbTimer?.Dispose(); } catch { }
        hbTimer = null;
        Interlocked.Exchange(ref outstandingId, -1);
        missed = 0;
    }

    void Beat()
    {
        var w = ws;
        if (w == null || w.State != WebSocketState.Open) return;
        // If the previous ping never came back it counts as one missed beat.
        if (Interlocked.Read(ref outstandingId) != -1) { missed++; LinkStalled?.Invoke(missed); }
        var id = ++pingSeq;
        outstandingAtMs = hbClock.ElapsedMilliseconds;
        Interlocked.Exchange(ref outstandingId, id);
        _ = SendJsonAsync(new { type = "ping", id });
    }

    // ── Connect as sender ────────────────────────────────────────────────────
    public async Task StartSenderAsync()
    {
        IsSender = true;
        await ConnectAsync().ConfigureAwait(false);
        await SendJsonAsync(new { type = "join", role = "sender" }).ConfigureAwait(false);
        StartReceiveLoop();
    }

    // ── Connect as receiver ──────────────────────────────────────────────────
    public async Task StartReceiverAsync(string code)
    {
        IsSender = false;
        await ConnectAsync().ConfigureAwait(false);
        await SendJsonAsync(new { type = "join", role = "receiver", code }).ConfigureAwait(false);
        StartReceiveLoop();
    }

    // ── Metadata sends (sender side) ─────────────────────────────────────────
    public Task SendHelloAsync(RemoteHello h) =>
        SendJsonAsync(new {
            type    = "hello",
            name    = h.Name,
            fw      = h.Fw,
            serial  = h.Serial,
            ks2     = h.Ks2,
            bandLow = h.BandLow,
            bandHigh= h.BandHigh,
            thr1    = h.Thr1,
            thr2    = h.Thr2
        });

    public Task SendViewAsync(string view) =>
        SendJsonAsync(new { type = "view", view });

    public Task SendCommandAsync(string cmd) =>
        SendJsonAsync(new { type = "cmd", cmd });

    // ── Remote firmware flash (control messages) ─────────────────────────────
    public Task SendFwBeginAsync(int reqId, int? hw) =>
        SendJsonAsync(new { type = "fw-begin", reqId, hw });

    public Task SendFwReadyAsync(int reqId, bool ok, string? blPort, string? error) =>
        SendJsonAsync(new { type = "fw-ready", reqId, ok, blPort, error });

    public Task SendFwCmdAsync(int seq, int cmd, byte[] payload, int timeoutMs) =>
        SendJsonAsync(new { type = "fw-cmd", seq, cmd, payloadB64 = Convert.ToBase64String(payload), timeoutMs });

    public Task SendFwRespAsync(int seq, string result, int? status, byte[]? data) =>
        SendJsonAsync(new { type = "fw-resp", seq, result, status, dataB64 = data is null ? null : Convert.ToBase64String(data) });

    public Task SendFwEndAsync(int reqId, bool bootApp) =>
        SendJsonAsync(new { type = "fw-end", reqId, bootApp });

    public Task SendFwDoneAsync(int reqId, bool reconnected, string? fw) =>
        SendJsonAsync(new { type = "fw-done", reqId, reconnected, fw });

    public Task SendFwAbortAsync(int reqId, string reason) =>
        SendJsonAsync(new { type = "fw-abort", reqId, reason });

    // ── Binary frame forwarding (sender side only) ───────────────────────────
    // Count slots BEFORE the send starts, so a hub/link that can't keep up
    // caps the number of in-flight frames instead of queuing without bound.
    public void ForwardFrame(ReadOnlySpan<byte> data)
    {
        if (!IsSender) return;
        var w = ws;
        if (w == null || w.State != WebSocketState.Open) return;
        if (Volatile.Read(ref pendingSends) >= MaxPendingSends) return;
        var copy = data.ToArray();
        Interlocked.Increment(ref pendingSends);
        _ = SendBinaryAsync(copy);
    }

    async Task SendBinaryAsync(byte[] bytes)
    {
        var w = ws;
        var token = cts?.Token ?? CancellationToken.None;
        try
        {
            if (w == null || w.State != WebSocketState.Open) return;
            await sendLock.WaitAsync(token).ConfigureAwait(false);
            try { await w.SendAsync(bytes, WebSocketMessageType.Binary, true, token).ConfigureAwait(false); }
            finally { sendLock.Release(); }
        }
        catch { }
        finally { Interlocked.Decrement(ref pendingSends); }
    }

    async Task ConnectAsync()
    {
        cts = new CancellationTokenSource();
        ws  = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(Environment.GetEnvironmentVariable("PELVAVIO_REMOTE_HUB") ?? "wss://remote-hub.example/ws/remote"), cts.Token).ConfigureAwait(false);
    }

    async Task SendJsonAsync(object obj)
    {
        var w     = ws;
        var token = cts?.Token ?? CancellationToken.None;
        if (w == null || w.State != WebSocketState.Open) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(obj);
        try
        {
            await sendLock.WaitAsync(token).ConfigureAwait(false);
            try { await w.SendAsync(bytes, WebSocketMessageType.Text, true, token).ConfigureAwait(false); }
            finally { sendLock.Release(); }
        }
        catch { }
    }

    void StartReceiveLoop() => _ = Task.Run(ReceiveLoopAsync);

    async Task ReceiveLoopAsync()
    {
        var w      = ws;
        var token  = cts?.Token ?? CancellationToken.None;
        var buffer = new byte[65536];
        var text   = new StringBuilder();
        // One decoder across a message's fragments keeps a character split between them whole.
        var utf8   = Encoding.UTF8.GetDecoder();
        var chars  = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            while (w != null && w.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                // Reassemble fragmented messages — large fw-resp frames arrive split across
                // ReceiveAsync calls, so dispatching only the first fragment desyncs the
                // fw-cmd/fw-resp lockstep.
                text.Clear();
                using var binary = new MemoryStream();
                WebSocketReceiveResult result;
                WebSocketMessageType mt;
                do
                {
                    result = await w.ReceiveAsync(buffer, token).ConfigureAwait(false);
                    mt = result.MessageType;
                    // A close ends the loop; the finally block raises Closed once.
                    if (mt == WebSocketMessageType.Close) return;
                    if (mt == WebSocketMessageType.Text) text.Append(chars, 0, utf8.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                    else                                 binary.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                if (mt == WebSocketMessageType.Binary)
                {
                    if (binary.Length > 0) FrameReceived?.Invoke(binary.ToArray());
                    continue;
                }
                if (text.Length > 0) Dispatch(text.ToString());
            }
        }
        catch { }
        finally { StopHeartbeat(); Closed?.Invoke(); }
    }

    void Dispatch(string json)
    {
        try
        {
            using var doc  = JsonDocument.Parse(json);
            var       root = doc.RootElement;
            var type = root.TryGetProperty("type", out var tv) ? tv.GetString() ?? "" : "";
            switch (type)
            {
                case "joined" when root.TryGetProperty("code", out var codeEl):
                    Joined?.Invoke(codeEl.GetString() ?? "");
                    break;
                case "peer-joined":
                    PeerJoined?.Invoke();
                    break;
                case "peer-left":
                    PeerLeft?.Invoke(root.TryGetProperty("role", out var rl) ? rl.GetString() ?? "" : "");
                    break;
                case "view" when root.TryGetProperty("view", out var vv):
                    ViewReceived?.Invoke(vv.GetString() ?? "");
                    break;
                case "cmd" when root.TryGetProperty("cmd", out var cv):
                    CommandReceived?.Invoke(cv.GetString() ?? "");
                    break;
                case "ping" when root.TryGetProperty("id", out var pingId) && pingId.TryGetInt64(out var pid):
                    _ = SendJsonAsync(new { type = "pong", id = pid });
                    break;
                case "pong" when root.TryGetProperty("id", out var pongId) && pongId.TryGetInt64(out var pongOut):
                    // Drop pongs that don't answer the most-recent ping (late, or a replay).
                    if (pongOut != Interlocked.Read(ref outstandingId)) break;
                    var rttMs = hbClock.ElapsedMilliseconds - outstandingAtMs;
                    Interlocked.Exchange(ref outstandingId, -1);
                    missed = 0;
                    Rtt?.Invoke(rttMs);
                    break;
                case "error":
                    Errored?.Invoke(root.TryGetProperty("reason", out var er) ? er.GetString() ?? "error" : "error");
                    break;
                case "fw-begin":
                    FwBeginReceived?.Invoke(new FwBeginMsg(JInt(root, "reqId"),
                        root.TryGetProperty("hw", out var hwEl) && hwEl.ValueKind == JsonValueKind.Number ? hwEl.GetInt32() : null));
                    break;
                case "fw-ready":
                    FwReadyReceived?.Invoke(new FwReadyMsg(JInt(root, "reqId"),
                        root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True,
                        JStr(root, "blPort"), JStr(root, "error")));
                    break;
                case "fw-cmd":
                    FwCmdReceived?.Invoke(new FwCmdMsg(JInt(root, "seq"), JInt(root, "cmd"),
                        JBytes(root, "payloadB64"), JInt(root, "timeoutMs")));
                    break;
                case "fw-resp":
                    FwRespReceived?.Invoke(new FwRespMsg(JInt(root, "seq"), JStr(root, "result") ?? "timeout",
                        root.TryGetProperty("status", out var stEl) && stEl.ValueKind == JsonValueKind.Number ? stEl.GetInt32() : null,
                        root.TryGetProperty("dataB64", out var dataEl) && dataEl.ValueKind == JsonValueKind.String
                            ? Convert.FromBase64String(dataEl.GetString()!) : null));
                    break;
                case "fw-end":
                    FwEndReceived?.Invoke(new FwEndMsg(JInt(root, "reqId"),
                        root.TryGetProperty("bootApp", out var baEl) && baEl.ValueKind == JsonValueKind.True));
                    break;
                case "fw-done":
                    FwDoneReceived?.Invoke(new FwDoneMsg(JInt(root, "reqId"),
                        root.TryGetProperty("reconnected", out var rcEl) && rcEl.ValueKind == JsonValueKind.True,
                        JStr(root, "fw")));
                    break;
                case "fw-abort":
                    FwAbortReceived?.Invoke(new FwAbortMsg(JInt(root, "reqId"), JStr(root, "reason") ?? ""));
                    break;
                case "hello":
                    {
                        HelloReceived?.Invoke(new RemoteHello(
                            Name:     root.TryGetProperty("name",     out var n)  ? n.GetString()  ?? "—" : "—",
                            Fw:       root.TryGetProperty("fw",       out var fw) ? fw.GetString() ?? "—" : "—",
                            Serial:   root.TryGetProperty("serial",   out var sn) ? sn.GetString() ?? "—" : "—",
                            Ks2:      root.TryGetProperty("ks2", out var ks2El) && ks2El.ValueKind == JsonValueKind.True,
                            BandLow:  root.TryGetProperty("bandLow",  out var bl) && bl.TryGetInt32(out var blV)  ? blV : 0,
                            BandHigh: root.TryGetProperty("bandHigh", out var bh) && bh.TryGetInt32(out var bhV) ? bhV : 0,
                            Thr1:     root.TryGetProperty("thr1",    out var t1) && t1.TryGetSingle(out var t1V) ? t1V : 0f,
                            Thr2:     root.TryGetProperty("thr2",    out var t2) && t2.TryGetSingle(out var t2V) ? t2V : 0f));
                    }
                    break;
            }
        }
        catch { }
    }

    public void Dispose()
    {
        StopHeartbeat();
        try { cts?.Cancel(); } catch { }
        try { ws?.Abort();   } catch { }
        try { ws?.Dispose(); } catch { }
        try { sendLock.Dispose(); } catch { }
        ws  = null;
        cts = null;
    }

    // Lenient accessors for the fw-* control frames: absent or wrong-typed fields read as
    // 0 / null instead of throwing, so a malformed peer message can never take the link down.
    static int JInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : 0;

    static string? JStr(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    static byte[] JBytes(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? Convert.FromBase64String(e.GetString() ?? "") : Array.Empty<byte>();
}
