/*
 * Stand-in for the game's update and relay server, for trying and testing the launcher here. It
 * publishes one build folder as the current version (api/current, the manifest, blobs/{sha256})
 * and optionally a launcher exe, and runs the websocket relay that bridges a host and its guests.
 *   dotnet Server.dll --port 8787 --build DIR --version V [--exe NAME] [--label TEXT]
 *                     [--launcher FILE --launcher-version N]
 * It listens on 127.0.0.1 only and prints each request line.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var opt = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
string Opt(string k) => opt.TryGetValue(k, out var v) ? v : null;

// The build: every file under DIR, hashed once at the start; blobs are read from disk when asked.
string buildDir = Opt("build") is string b ? Path.GetFullPath(b) : null;
string version = Opt("version") ?? "1";
var blobs = new Dictionary<string, string>();
var files = new List<object>();
string exe = Opt("exe");
if (buildDir != null)
{
    foreach (var f in Directory.GetFiles(buildDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
    {
        string sha = Sha(f);
        blobs[sha] = f;
        files.Add(new { path = Path.GetRelativePath(buildDir, f).Replace('\\', '/'), sha256 = sha, size = new FileInfo(f).Length });
    }
    exe ??= Directory.GetFiles(buildDir, "*.exe").Select(Path.GetFileName).SingleOrDefault();
}
string manifest = JsonSerializer.Serialize(new { version, exe, files });
string launcher = Opt("launcher");

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + (Opt("port") ?? "8787"));
var app = builder.Build();
app.UseWebSockets();
app.Use(async (ctx, next) =>
{
    Console.WriteLine(ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString);
    await next();
});

app.MapGet("/api/current", () =>
{
    var cur = new Dictionary<string, object> { ["version"] = version, ["manifest"] = "manifest/" + version + ".json" };
    if (Opt("label") != null) cur["label"] = Opt("label");
    if (launcher != null)
        cur["launcher"] = new { version = long.Parse(Opt("launcher-version") ?? "3"), sha256 = Sha(launcher), size = new FileInfo(launcher).Length, url = "launcher/Deckwreck.exe" };
    return Results.Text(JsonSerializer.Serialize(cur), "application/json");
});
app.MapGet("/manifest/{name}", (string name) => name == version + ".json" ? Results.Text(manifest, "application/json") : Results.NotFound());
app.MapGet("/blobs/{sha}", (string sha) => blobs.TryGetValue(sha, out var f) ? Results.File(f, "application/octet-stream") : Results.NotFound());
app.MapGet("/launcher/Deckwreck.exe", () => launcher != null ? Results.File(Path.GetFullPath(launcher), "application/octet-stream") : Results.NotFound());

// The relay. A lobby is a host's control socket under its code; each guest waits for the host
// to open a pipe for its id, then the two sockets are joined.
var lobbies = new ConcurrentDictionary<string, Lobby>();

app.Map("/relay/host", async ctx =>
{
    string code = ctx.Request.Query["code"];
    var lobby = new Lobby();
    if (string.IsNullOrEmpty(code) || !ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    if (!lobbies.TryAdd(code, lobby)) { ctx.Response.StatusCode = 409; return; }
    try
    {
        lobby.Control = await ctx.WebSockets.AcceptWebSocketAsync();
        await lobby.Send(new { t = "open" });
        var buf = new byte[4096];
        while ((await lobby.Control.ReceiveAsync(buf, CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
    }
    catch (Exception) { }
    finally
    {
        lobbies.TryRemove(code, out _);
        foreach (var g in lobby.Waiting.Values) g.TrySetCanceled();
    }
});

app.Map("/relay/join", async ctx =>
{
    string code = ctx.Request.Query["code"];
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    if (code == null || !lobbies.TryGetValue(code, out var lobby) || lobby.Control == null) { ctx.Response.StatusCode = 404; return; }
    string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    var pipe = new TaskCompletionSource<(WebSocket, TaskCompletionSource)>(TaskCreationOptions.RunContinuationsAsynchronously);
    lobby.Waiting[id] = pipe;
    using var guest = await ctx.WebSockets.AcceptWebSocketAsync();
    try
    {
        await lobby.Send(new { t = "guest", id });
        var (host, done) = await pipe.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await guest.SendAsync(Encoding.UTF8.GetBytes("{\"t\":\"ready\"}"), WebSocketMessageType.Text, true, CancellationToken.None);
        await Task.WhenAny(Copy(guest, host), Copy(host, guest));
        await Close(guest); await Close(host);
    }
    catch (Exception) { }
    finally
    {
        // A pipe that comes too late is refused; one that came is released.
        pipe.TrySetCanceled();
        if (pipe.Task.IsCompletedSuccessfully) pipe.Task.Result.Item2.TrySetResult();
        lobby.Waiting.TryRemove(id, out _);
        try { await lobby.Send(new { t = "gone", id }); } catch (Exception) { }
        guest.Abort();
    }
});

app.Map("/relay/pipe", async ctx =>
{
    string code = ctx.Request.Query["code"], id = ctx.Request.Query["id"];
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    if (code == null || id == null || !lobbies.TryGetValue(code, out var lobby) || !lobby.Waiting.TryRemove(id, out var guest))
    { ctx.Response.StatusCode = 404; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    // The guest's request does the copying; this one stays open until it ends.
    if (guest.TrySetResult((ws, done))) await done.Task;
    ws.Abort();
});

app.Run();

static string Sha(string path)
{
    using var s = File.OpenRead(path);
    return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
}

// Passes every frame from one socket to the other until a close or an error.
static async Task Copy(WebSocket from, WebSocket to)
{
    var buf = new byte[65536];
    try
    {
        while (true)
        {
            var r = await from.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return;
            await to.SendAsync(new ArraySegment<byte>(buf, 0, r.Count), r.MessageType, r.EndOfMessage, CancellationToken.None);
        }
    }
    catch (Exception) { }
}

static async Task Close(WebSocket ws)
{
    try
    {
        if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2));
    }
    catch (Exception) { }
}

class Lobby
{
    public WebSocket Control;
    public readonly ConcurrentDictionary<string, TaskCompletionSource<(WebSocket, TaskCompletionSource)>> Waiting = new();
    readonly SemaphoreSlim sendLock = new(1, 1);

    // Control messages come from several guests' requests at once; a websocket takes one send at a time.
    public async Task Send(object message)
    {
        await sendLock.WaitAsync();
        try { await Control.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { sendLock.Release(); }
    }
}
