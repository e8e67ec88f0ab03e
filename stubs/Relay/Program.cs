/*
 * Relay - stand-in for the vendor's relay service, which cannot be had.
 * Two independent namespaces on one server: "" (worker relay) and "/relay" (mirror relay).
 *   GET {prefix}/health, GET {prefix}/presence/{uuid}, WebSocket {prefix}/ws/{uuid}
 * A socket whose Bearer token ("<uuid>.<publicId>.<random>", from the ControlPanel) starts
 * with the path uuid is the HOST; any other is a VIEWER, paired with the host one at a time.
 * {"type":"ping"} is answered with {"type":"pong"}; everything else goes to the peer.
 *
 * Start (after stubs/make-cert.sh and `dotnet build -c Release` in this folder):
 *   dotnet stubs/Relay/bin/Release/net10.0/Relay.dll \
 *     --urls https://localhost:7444 --cert stubs/cert/localhost.pfx
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var certPath = builder.Configuration["cert"];
var urls = builder.Configuration["urls"] ?? "";
if (string.IsNullOrEmpty(certPath) || urls == "" || urls.Split(';').Any(u => !u.StartsWith("https://")))
{
    Console.Error.WriteLine("usage: Relay --urls https://host:port --cert file.pfx");
    return 2;
}
builder.WebHost.ConfigureKestrel(o => o.ConfigureHttpsDefaults(h =>
    h.ServerCertificate = X509CertificateLoader.LoadPkcs12FromFile(certPath, null)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

var app = builder.Build();
app.UseWebSockets();
MapRelay(app, "", "ixrevio-relay");
MapRelay(app, "/relay", "ixrevio-iran-relay");
app.Run();
return 0;

static string? Bearer(HttpRequest req)
{
    var h = req.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    var t = h[7..].Trim();
    return t == "" ? null : t;
}

static void MapRelay(WebApplication app, string prefix, string service)
{
    var hub = new Hub();

    app.MapGet(prefix + "/health", () => Results.Json(new { ok = true, service }));

    app.MapGet(prefix + "/presence/{uuid}", (HttpRequest req, string uuid) =>
    {
        if (Bearer(req) is null) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
        lock (hub.Gate)
        {
            var online = hub.Hosts.TryGetValue(uuid, out var h) && h.Ws.State == WebSocketState.Open;
            return Results.Json(new { online, busy = online && h!.Partner is not null });
        }
    });

    app.Map(prefix + "/ws/{uuid}", async (HttpContext ctx, string uuid) =>
    {
        var token = Bearer(ctx.Request);
        if (token is null) { ctx.Response.StatusCode = 401; return; }
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var parts = token.Split('.');
        var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var me = new Peer(ws);
        if (string.Equals(parts[0], uuid, StringComparison.OrdinalIgnoreCase))
            await RunHost(hub, uuid, me);
        else
            await RunViewer(hub, uuid, me, parts.Length > 1 ? parts[1] : "");
    });
}

static async Task RunHost(Hub hub, string uuid, Peer me)
{
    Peer? old = null;
    lock (hub.Gate)
    {
        hub.Hosts.TryGetValue(uuid, out old);
        hub.Hosts[uuid] = me;
    }
    if (old is not null) await old.Close(); // its own loop cleans up its viewer
    await Pump(hub, me);
    Peer? viewer;
    lock (hub.Gate)
    {
        hub.Hosts.TryRemove(new KeyValuePair<string, Peer>(uuid, me));
        viewer = me.Partner;
        me.Partner = null;
        if (viewer is not null) viewer.Partner = null;
    }
    if (viewer is not null)
    {
        await viewer.SendText("{\"type\":\"peer_left\"}");
        await viewer.Close();
    }
    await me.Finish();
}

static async Task RunViewer(Hub hub, string uuid, Peer me, string viewerPublicId)
{
    string? refuse = null;
    Peer? host;
    lock (hub.Gate)
    {
        if (!hub.Hosts.TryGetValue(uuid, out host) || host.Ws.State != WebSocketState.Open) refuse = "peer_left";
        else if (host.Partner is not null) refuse = "reject";
        else { host.Partner = me; me.Partner = host; }
    }
    if (refuse is not null)
    {
        await me.SendText($"{{\"type\":\"{refuse}\"}}");
        await me.Close();
        await Pump(hub, me); // drain until the client answers the close
        await me.Finish();
        return;
    }
    await host!.SendText(JsonSerializer.Serialize(new { type = "request", device = viewerPublicId }));
    await Pump(hub, me);
    Peer? h;
    lock (hub.Gate)
    {
        h = me.Partner;
        me.Partner = null;
        if (h is not null && h.Partner == me) h.Partner = null; else h = null;
    }
    if (h is not null) await h.SendText("{\"type\":\"peer_left\"}");
    await me.Finish();
}

// Reads whole messages until the socket closes; answers pings, forwards the rest to the partner.
static async Task Pump(Hub hub, Peer me)
{
    var buf = new byte[64 * 1024];
    var msg = new MemoryStream();
    try
    {
        while (true)
        {
            msg.SetLength(0);
            WebSocketReceiveResult r;
            do
            {
                r = await me.Ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return;
                msg.Write(buf, 0, r.Count);
                if (msg.Length > Peer.MaxMessage)
                {
                    await me.Close(WebSocketCloseStatus.MessageTooBig);
                    return;
                }
            } while (!r.EndOfMessage);
            var data = msg.ToArray();
            if (r.MessageType == WebSocketMessageType.Text && IsPing(data))
            {
                await me.SendText("{\"type\":\"pong\"}");
                continue;
            }
            Peer? partner;
            lock (hub.Gate) partner = me.Partner;
            if (partner is not null) await partner.Send(data, r.MessageType);
        }
    }
    catch (WebSocketException) { }
    catch (OperationCanceledException) { }
}

static bool IsPing(byte[] data)
{
    try
    {
        using var doc = JsonDocument.Parse(data);
        return doc.RootElement.ValueKind == JsonValueKind.Object
            && doc.RootElement.TryGetProperty("type", out var t)
            && t.ValueKind == JsonValueKind.String && t.GetString() == "ping";
    }
    catch (JsonException) { return false; }
}

sealed class Hub
{
    public readonly object Gate = new();
    public readonly ConcurrentDictionary<string, Peer> Hosts = new(StringComparer.OrdinalIgnoreCase);
}

sealed class Peer(WebSocket ws)
{
    public const int MaxMessage = 1_100_000;
    public readonly WebSocket Ws = ws;
    public Peer? Partner; // guarded by Hub.Gate
    readonly SemaphoreSlim sendLock = new(1, 1);

    public async Task Send(byte[] data, WebSocketMessageType type)
    {
        await sendLock.WaitAsync();
        try
        {
            if (Ws.State == WebSocketState.Open || Ws.State == WebSocketState.CloseReceived)
                await Ws.SendAsync(data, type, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { sendLock.Release(); }
    }

    public Task SendText(string s) => Send(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text);

    public async Task Close(WebSocketCloseStatus status = WebSocketCloseStatus.NormalClosure)
    {
        await sendLock.WaitAsync();
        try
        {
            if (Ws.State == WebSocketState.Open || Ws.State == WebSocketState.CloseReceived)
                await Ws.CloseOutputAsync(status, "", CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { sendLock.Release(); }
    }

    // Completes the close handshake if the client started it, otherwise drops the socket.
    public async Task Finish()
    {
        if (Ws.State == WebSocketState.CloseReceived) await Close();
        else if (Ws.State == WebSocketState.Open) Ws.Abort();
    }
}
