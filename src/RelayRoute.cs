/*
 * Decides which of the two known relays, CloudflareRelay and IranRelay, to use and in what order
 * to try them. It combines saved preferences, a latency-measuring health probe, a cached Iran
 * availability flag and a backoff for CloudflareRelay. ReportHostFailure and ReportStableHost open
 * or clear the cooldown that ChooseAsync and Candidates consult. The backoff fields are guarded by
 * failureSync.
 */
namespace IxreVio;

/// <summary>
/// Chooses the relay without hiding Cloudflare failures.
/// </summary>
internal static class RelayRoute
{
    internal static readonly string CloudflareRelay = ControlApi.Endpoint("wss://relay-worker.example");
    internal static readonly string IranRelay = ControlApi.Endpoint("wss://web.relay-mirror.example/relay");
    internal const int CloudflareHealthyRttMs = 2500;
    private static readonly object failureSync = new();
    private static int workerFailures;
    private static DateTime workerCooldownUntil = DateTime.MinValue;
    private static DateTime lastIranCheck = DateTime.MinValue;
    internal static bool IsKnownEndpoint(string relay) => relay is not null && (string.Equals(relay, CloudflareRelay, StringComparison.OrdinalIgnoreCase) || string.Equals(relay, IranRelay, StringComparison.OrdinalIgnoreCase));

    internal static bool CloudflareCoolingDown { get { lock (failureSync) return DateTime.UtcNow < workerCooldownUntil; } }

    internal static void ReportHostFailure(string endpoint)
    {
        // Only the exact CloudflareRelay string counts here; any other endpoint, including
        // IranRelay, leaves the backoff untouched.
        if (endpoint != CloudflareRelay) return;
        lock (failureSync)
        {
            // Capped at 6, since from the third failure on the delay stays 300 s. Example:
            // failures 1, 2 and 3 give cooldowns of 60, 150 and 300 s, each counted from the
            // latest failure.
            workerFailures = Math.Min(workerFailures + 1, 6);
            var seconds = workerFailures == 1 ? 60 : workerFailures == 2 ? 150 : 300;
            workerCooldownUntil = DateTime.UtcNow.AddSeconds(seconds);
        }
    }

    internal static void ReportStableHost(string endpoint)
    {
        if (endpoint != CloudflareRelay) return;
        lock (failureSync) { workerFailures = 0; workerCooldownUntil = DateTime.MinValue; }
    }

    /// <summary>
    /// A null or empty left side never matches, even against another empty value.
    /// </summary>
    internal static bool SameEndpoint(string? left, string? right) => !string.IsNullOrEmpty(left) && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>The other known relay is the fall-back when the standby did not arrive in time.</summary>
    internal static string OtherRelay(string selected) => SameEndpoint(selected, IranRelay) ? CloudflareRelay : IranRelay;

    /// <summary>
    /// Reuse needs an open standby with a fresh pong to the same relay.
    /// MustDropStandbyBeforePrimary leaves out the pong condition, so an open same-relay standby
    /// with a stale pong must be closed first.
    /// </summary>
    internal static bool MayReuseStandby(string? standbyEndpoint, string targetEndpoint, bool open, bool pongFresh) => open && pongFresh && SameEndpoint(standbyEndpoint, targetEndpoint);

    internal static bool MustDropStandbyBeforePrimary(string? standbyEndpoint, string targetEndpoint, bool open) => open && SameEndpoint(standbyEndpoint, targetEndpoint);

    internal static bool IranAvailable { get; private set; }

    internal static async Task RefreshIranAvailability()
    {
        // At most one probe per 60 s. The timestamp is set before awaiting, so calls inside that
        // window return at once and IranAvailable keeps its previous value.
        if (DateTime.UtcNow - lastIranCheck < TimeSpan.FromSeconds(60)) return;
        lastIranCheck = DateTime.UtcNow;
        IranAvailable = (await ProbeAsync(IranRelay)).Ok;
    }

    /// <summary>Relay order: preferred relay, Cloudflare, then Iran.</summary>
    internal static IEnumerable<string> Candidates(string preferred, string workerRelay) => Candidates(preferred, workerRelay, NetworkPreferences.Load());

    internal static IEnumerable<string> Candidates(string preferred, string workerRelay, NetworkPreferences prefs)
    {
        // Filtering drops an unknown preferred value and Distinct keeps the first duplicate.
        // Example: in auto mode, preferred = IranRelay gives IranRelay then CloudflareRelay; an
        // unrecognized preferred gives CloudflareRelay then IranRelay.
        var ordered = (prefs.RelayMode switch
        {
            "iran" => new[] { IranRelay },
            "cloudflare" => new[] { CloudflareRelay },
            _ => new[] { preferred, CloudflareRelay, IranRelay }
        }).Where(IsKnownEndpoint).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // OrderBy is stable, so during a cooldown CloudflareRelay only moves to the end. This
        // reordering applies only to the exact mode auto.
        if (prefs.RelayMode == "auto" && CloudflareCoolingDown) return ordered.OrderBy(x => SameEndpoint(x, CloudflareRelay) ? 1 : 0).ToArray();
        return ordered;
    }

    internal static IEnumerable<bool> ProxyAttempts(string endpoint) => ProxyAttempts(NetworkPreferences.Load());

    internal static IEnumerable<bool> ProxyAttempts(NetworkPreferences prefs)
    {
        // true means connect without a proxy; any mode other than direct or manual tries the proxy
        // route first, then direct.
        if (prefs.Mode == "direct") return new[] { true };
        if (prefs.Mode == "manual") return new[] { false };
        return new[] { false, true };
    }

    internal static HttpClientHandler HealthHandler(NetworkPreferences prefs, string health, bool direct)
    {
        var handler = new HttpClientHandler { UseProxy = !direct && prefs.Mode != "direct" };
        if (handler.UseProxy) handler.Proxy = prefs.ForWebSocket(new Uri(health), direct);
        return handler;
    }

    /// <summary>Measures full HTTPS handshake + response latency from the same process/proxy route.</summary>
    internal static async Task<(bool Ok, long RttMilliseconds)> ProbeAsync(string relay)
    {
        // long.MaxValue as the RTT makes a failed probe compare as slower than any success.
        if (!IsKnownEndpoint(relay)) return (false, long.MaxValue);
        var health = ControlApi.Endpoint(relay == IranRelay ? "https://web.relay-mirror.example/relay/health" : "https://relay-worker.example/health");
        var prefs = NetworkPreferences.Load();
        foreach (var direct in ProxyAttempts(prefs))
        {
            try
            {
                using var handler = HealthHandler(prefs, health, direct);
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) };
                using var request = new HttpRequestMessage(HttpMethod.Get, health);
                // The stopwatch is read only after the body is parsed, so the RTT includes the
                // connection, headers and body. Each attempt has its own 4 s timeout.
                var timer = System.Diagnostics.Stopwatch.StartNew();
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode) continue;
                using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if (!doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != System.Text.Json.JsonValueKind.True) continue;
                // A healthy reply needs ok set to true and one of the two expected service names;
                // anything else tries the next route.
                if (!doc.RootElement.TryGetProperty("service", out var service) || service.GetString() is not ("ixrevio-relay" or "ixrevio-iran-relay")) continue;
                return (true, timer.ElapsedMilliseconds);
            }
            catch { }
        }
        return (false, long.MaxValue);
    }

    internal static async Task<string> ChooseAsync(string workerRelay)
    {
        if (!string.Equals(workerRelay, CloudflareRelay, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Management API returned an unknown Cloudflare relay");
        var prefs = NetworkPreferences.Load();
        // The refresh runs before the mode checks, so forced modes also keep IranAvailable
        // current.
        await RefreshIranAvailability();
        bool iranOk = IranAvailable;
        if (prefs.RelayMode == "iran") return IranRelay; if (prefs.RelayMode == "cloudflare") return CloudflareRelay;
        if (CloudflareCoolingDown) return IranRelay;
        var cloudflare = await ProbeAsync(CloudflareRelay);
        // Example: CloudflareRelay answers in 3000 ms. If Iran is available, IranRelay wins;
        // otherwise the slow CloudflareRelay is still chosen. When neither answers, IranRelay is
        // returned.
        if (cloudflare.Ok && (cloudflare.RttMilliseconds <= CloudflareHealthyRttMs || !iranOk)) return CloudflareRelay;
        if (iranOk) return IranRelay;
        return cloudflare.Ok ? CloudflareRelay : IranRelay;
    }
}
