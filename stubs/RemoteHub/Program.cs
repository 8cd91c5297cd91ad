// Stand-in for the remote relay hub: console entry of HubServer, a loopback WebSocket relay.
// Usage: dotnet run --project stubs/RemoteHub -- [--port N]
using PelvaVio.Stubs.RemoteHub;

int port = 8765;
for (int i = 0; i < args.Length - 1; i++)
    if (args[i] == "--port") port = int.Parse(args[i + 1]);

using var hub = new HubServer(port);
hub.Log = Console.WriteLine;
Console.WriteLine($"Remote hub stand-in listening. Point the app at it with:");
Console.WriteLine($"  PELVAVIO_REMOTE_HUB={hub.Url}");
Console.WriteLine("Ctrl+C to stop.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
