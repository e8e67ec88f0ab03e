/*
 * ControlPanel - stand-in for the vendor's management panel (manager.vendor.example),
 * which cannot be had. It is the licence side: devices can register, sign requests,
 * resolve public ids and fetch relay tokens, but NO device is ever approved; every
 * registered device stays "pending". No option or request changes that.
 * State lives in memory only.
 *
 * Start (after stubs/make-cert.sh and `dotnet build -c Release` in this folder):
 *   dotnet stubs/ControlPanel/bin/Release/net10.0/ControlPanel.dll \
 *     --urls https://localhost:7443 --cert stubs/cert/localhost.pfx [--relay wss://localhost:7444]
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var certPath = builder.Configuration["cert"];
var urls = builder.Configuration["urls"] ?? "";
if (string.IsNullOrEmpty(certPath) || urls == "" || urls.Split(';').Any(u => !u.StartsWith("https://")))
{
    Console.Error.WriteLine("usage: ControlPanel --urls https://host:port --cert file.pfx [--relay wss://...]");
    return 2;
}
var relay = builder.Configuration["relay"] ?? "wss://localhost:7444";
builder.WebHost.ConfigureKestrel(o => o.ConfigureHttpsDefaults(h =>
    h.ServerCertificate = X509CertificateLoader.LoadPkcs12FromFile(certPath, null)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

var app = builder.Build();
var devices = new ConcurrentDictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
var registerGate = new object();
const string Pending = "pending";

IResult Error(int code, string msg) => Results.Json(new { error = msg }, statusCode: code);

static string? Str(JsonElement o, string name) =>
    o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        ? v.GetString() : null;

static JsonElement? ParseObject(string body)
{
    try
    {
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
    }
    catch (JsonException) { return null; }
}

static async Task<string> ReadBody(HttpRequest req)
{
    using var r = new StreamReader(req.Body, Encoding.UTF8);
    return await r.ReadToEndAsync();
}

// Checks X-Device / X-Timestamp / X-Signature; returns the device and raw body, or an error.
async Task<(Device? dev, string body, IResult? err)> Verify(HttpRequest req)
{
    var body = await ReadBody(req);
    var id = req.Headers["X-Device"].ToString();
    if (id == "" || !devices.TryGetValue(id, out var dev)) return (null, body, Error(404, "unknown device"));
    var ts = req.Headers["X-Timestamp"].ToString();
    var sig = req.Headers["X-Signature"].ToString().ToLowerInvariant();
    if (!long.TryParse(ts, out var t) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t) > 300)
        return (null, body, Error(401, "bad signature"));
    var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(dev.Secret), Encoding.UTF8.GetBytes(id + "\n" + ts + "\n" + body));
    var expected = Encoding.ASCII.GetBytes(Convert.ToHexStringLower(mac));
    if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(sig)))
        return (null, body, Error(401, "bad signature"));
    return (dev, body, null);
}

app.MapGet("/api/health", () => Results.Json(new { status = "ready" }));

app.MapPost("/api/register", async (HttpRequest req) =>
{
    if (ParseObject(await ReadBody(req)) is not { } o) return Error(400, "invalid json");
    var device = Str(o, "device");
    var publicId = Str(o, "public_id");
    var label = Str(o, "label") ?? "";
    var secret = Str(o, "secret");
    var invite = Str(o, "invite") ?? "";
    if (device is null || !Guid.TryParse(device, out _)) return Error(400, "invalid device");
    if (publicId is null || !Regex.IsMatch(publicId, @"^[1-9][0-9]{9}\z")) return Error(400, "invalid public id");
    if (secret is null || !Regex.IsMatch(secret, @"^[0-9a-fA-F]{64}\z")) return Error(400, "invalid secret");
    if (invite != "" && !Regex.IsMatch(invite, @"^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}\z")) return Error(400, "invalid invite code");
    lock (registerGate)
    {
        if (devices.Values.Any(d => d.PublicId == publicId && !string.Equals(d.Id, device, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "public id taken");
        devices[device] = new Device(device, publicId, label, secret);
    }
    return Results.Json(new { ok = true, status = Pending });
});

app.MapPost("/api/status", async (HttpRequest req) =>
{
    var (_, _, err) = await Verify(req);
    return err ?? Results.Json(new { status = Pending }); // never anything but pending
});

app.MapPost("/api/resolve", async (HttpRequest req) =>
{
    var (_, body, err) = await Verify(req);
    if (err is not null) return err;
    if (ParseObject(body) is not { } o || Str(o, "public_id") is not { } pid) return Error(400, "invalid json");
    var found = devices.Values.FirstOrDefault(d => d.PublicId == pid);
    return found is null ? Error(404, "not found") : Results.Json(new { device = found.Id });
});

app.MapPost("/api/token", async (HttpRequest req) =>
{
    var (dev, _, err) = await Verify(req);
    if (err is not null) return err;
    var token = $"{dev!.Id}.{dev.PublicId}.{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32))}";
    return Results.Json(new { token, preferred_relay = relay });
});

app.Run();
return 0;

record Device(string Id, string PublicId, string Label, string Secret);
