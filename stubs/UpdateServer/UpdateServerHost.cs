// Stand-in for the vendor's update server. Serves, from a folder, what UpdateEndpoints asks for:
//   GET  /pc-app/manifest.json              PC-app manifest (+ the installer it names)
//   GET  /firmware/hw<N>/manifest.json      firmware manifest for hardware N (+ the .kdfw it names)
//   POST /session-log                       flash-session report, stored as session-logs/<time>.json
// A manifest's relative "url" is answered as an absolute URL on this server. Loopback only.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PelvaVio.Stubs.UpdateServer;

/// <summary>HTTP server on 127.0.0.1 over an update folder.</summary>
public sealed class UpdateServerHost : IDisposable
{
    private readonly string root;
    private readonly HttpListener listener = new();
    private readonly TextWriter? log;
    private int logCount;

    /// <param name="dir">Folder with pc-app/ and firmware/hw&lt;N&gt;/ (see <see cref="ReleaseBuilder"/>).</param>
    /// <param name="port">Port to listen on; 0 picks a free one.</param>
    /// <param name="log">Where each request is logged (null: nowhere).</param>
    public UpdateServerHost(string dir, int port = 0, TextWriter? log = null)
    {
        root = Path.GetFullPath(dir);
        this.log = log;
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
        _ = Task.Run(AcceptLoop);
    }

    public int Port { get; }

    /// <summary>The value for PELVAVIO_UPDATE_BASE.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>Folder the session-log POSTs are stored in.</summary>
    public string SessionLogDir => Path.Combine(root, "session-logs");

    private async Task AcceptLoop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        int status = 200;
        try
        {
            var path = Uri.UnescapeDataString(req.Url!.AbsolutePath);
            if (req.HttpMethod == "POST" && path == "/session-log")
            {
                using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                var body = reader.ReadToEnd();
                Directory.CreateDirectory(SessionLogDir);
                var file = Path.Combine(SessionLogDir,
                    $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref logCount)}.json");
                File.WriteAllText(file, body);
                Send(resp, status = 201, "application/json", Encoding.UTF8.GetBytes("{\"stored\":true}"));
            }
            else if (req.HttpMethod == "GET")
            {
                var full = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
                if (!full.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(full))
                {
                    Send(resp, status = 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                }
                else if (full.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    var node = JsonNode.Parse(File.ReadAllText(full))!;
                    if (node["url"]?.GetValue<string>() is { } url && !Uri.IsWellFormedUriString(url, UriKind.Absolute))
                        node["url"] = new Uri(req.Url, url).AbsoluteUri;
                    Send(resp, status, "application/json", Encoding.UTF8.GetBytes(node.ToJsonString()));
                }
                else
                {
                    Send(resp, status, "application/octet-stream", File.ReadAllBytes(full));
                }
            }
            else
            {
                Send(resp, status = 405, "text/plain", Encoding.UTF8.GetBytes("method not allowed"));
            }
        }
        catch (Exception e)
        {
            try { Send(resp, status = 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch { }
        }
        log?.WriteLine($"{DateTime.Now:HH:mm:ss}  {req.HttpMethod} {req.Url?.AbsolutePath} -> {status}");
    }

    private static void Send(HttpListenerResponse resp, int status, string type, byte[] body)
    {
        resp.StatusCode = status;
        resp.ContentType = type;
        resp.ContentLength64 = body.Length;
        resp.OutputStream.Write(body);
        resp.Close();
    }

    public void Dispose()
    {
        try { listener.Stop(); } catch { }
        listener.Close();
    }
}
