/*
 * Talks HTTPS/JSON to the management panel: health, device registration with an invite code,
 * approval status, public-ID resolution and relay tokens. Calls after registration are signed
 * with the device secret: X-Signature is the lowercase hex HMAC-SHA256 of
 * "device\ntimestamp\nbody". Endpoint lets the IXREVIO_ENDPOINTS setting point the fixed hosts
 * (panel, relays, version endpoint) at another host:port, e.g. this machine for runs and tests.
 */
namespace IxreVio;

using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public class ControlApi
{
    public sealed record IssuedToken(string Token, string PreferredRelay);

    private readonly Uri baseUri = new(Endpoint("https://manager.vendor.example/api/"));

    /// <summary>
    /// IXREVIO_ENDPOINTS holds "host[/path]=host:port" pairs split by ';'. The longest key that
    /// starts the address after its scheme has its host replaced; the scheme and the rest stay:
    /// with "relay-worker.example=localhost:7444", wss://relay-worker.example/health becomes
    /// wss://localhost:7444/health.
    /// </summary>
    internal static string Endpoint(string url)
    {
        var scheme = url.IndexOf("://", StringComparison.Ordinal) + 3;
        var rest = url.Substring(scheme);
        var match = (Environment.GetEnvironmentVariable("IXREVIO_ENDPOINTS") ?? "").Split(';')
            .Select(x => x.Split('=')).Where(x => x.Length == 2 && x[0].Length > 0)
            .Where(x => (rest + "/").StartsWith(x[0].TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x[0].Length).FirstOrDefault();
        if (match is null) return url;
        var host = rest.Split('/')[0];
        return url.Substring(0, scheme) + match[1].Trim() + rest.Substring(host.Length);
    }

    public virtual async Task<string> Health()
    {
        try
        {
            using var http = Client();
            using var res = await http.GetAsync(new Uri(baseUri, "health"));
            if (!res.IsSuccessStatusCode) return "http_" + (int)res.StatusCode;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            return doc.RootElement.GetProperty("status").GetString() ?? "";
        }
        catch (HttpRequestException ex) when (ex.InnerException is WebException { Status: WebExceptionStatus.TrustFailure } or AuthenticationException) { return "ssl_invalid"; }
        catch (Exception ex) { return ex.GetType().Name; }
    }

    public virtual async Task Register(DeviceIdentity identity, string inviteCode)
    {
        await Send("register", JsonSerializer.Serialize(new { device = identity.Device, public_id = identity.PublicId, label = identity.Label, secret = identity.Secret, invite = inviteCode }), null);
        identity.Registered = true; identity.Save();
    }

    public virtual async Task<string> Status(DeviceIdentity identity) =>
        (await Send("status", "{}", identity)).GetProperty("status").GetString() ?? "";

    public virtual async Task<string> Resolve(DeviceIdentity identity, string tenDigitId) =>
        (await Send("resolve", JsonSerializer.Serialize(new { public_id = tenDigitId }), identity)).GetProperty("device").GetString() ?? "";

    public virtual async Task<IssuedToken> Token(DeviceIdentity identity)
    {
        var json = await Send("token", "{}", identity);
        return new(json.GetProperty("token").GetString() ?? "", json.GetProperty("preferred_relay").GetString() ?? "");
    }

    private HttpClient Client()
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = false, Proxy = NetworkPreferences.Load().ForWebSocket(baseUri, false), UseProxy = true };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>Posts body (signed when identity is given); a non-success answer throws its "error".</summary>
    private async Task<JsonElement> Send(string path, string body, DeviceIdentity? identity)
    {
        using var http = Client();
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, path)) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (identity is not null)
        {
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(identity.Secret), Encoding.UTF8.GetBytes(identity.Device + "\n" + ts + "\n" + body));
            request.Headers.Add("X-Device", identity.Device);
            request.Headers.Add("X-Timestamp", ts);
            request.Headers.Add("X-Signature", Convert.ToHexString(mac).ToLowerInvariant());
        }
        using var res = await http.SendAsync(request);
        var text = await res.Content.ReadAsStringAsync();
        JsonElement json;
        try { json = JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { throw new InvalidDataException("پاسخ نامعتبر از مرکز مدیریت (HTTP " + (int)res.StatusCode + ")"); }
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(json.TryGetProperty("error", out var e) ? e.GetString() : "HTTP " + (int)res.StatusCode);
        return json;
    }
}
