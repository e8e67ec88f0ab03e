/*
 * Asks a relay whether a device is online or busy. It turns the relay's wss address into an https
 * presence URL and sends a bearer-authenticated GET over each route from RelayRoute.ProxyAttempts,
 * stopping at the first one that answers.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace IxreVio;

internal static class PresenceProbe
{
    internal sealed record Result(bool Online, bool Busy, string Status);

    internal static async Task<Result> Check(string relay, string uuid, string token)
    {
        // A non-wss relay or a uuid that is not a GUID is rejected without any request.
        if (!Uri.TryCreate(relay, UriKind.Absolute, out var relayUri) || relayUri.Scheme != "wss" || !Guid.TryParse(uuid, out _)) return new(false, false, "نامعتبر");
        var builder = new UriBuilder(relayUri) { Scheme = "https", Path = relayUri.AbsolutePath.TrimEnd('/') + "/presence/" + uuid };
        var settings = NetworkPreferences.Load();
        foreach (var tryDirect in RelayRoute.ProxyAttempts(relay)) try {
            using var handler = new HttpClientHandler();
            if (tryDirect) handler.UseProxy = false; else { handler.Proxy = settings.ForWebSocket(builder.Uri, false); handler.UseProxy = handler.Proxy is not null; }
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(7) };
            using var request = new HttpRequestMessage(HttpMethod.Get, builder.Uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request);
            // A non-success status or any exception, such as the 7 s timeout or malformed JSON,
            // moves on to the next route. Only after every route fails is the unknown status
            // returned.
            if (!response.IsSuccessStatusCode) continue;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var online = root.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.True;
            // Missing or non-true fields count as false; Busy is returned as read even when
            // offline, but the status text then says offline.
            var busy = root.TryGetProperty("busy", out var b) && b.ValueKind == JsonValueKind.True;
            return new(online, busy, online ? busy ? "مشغول" : "آنلاین" : "آفلاین");
        } catch { }
        return new(false, false, "نامشخص");
    }

}
