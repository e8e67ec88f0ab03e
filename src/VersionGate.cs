/*
 * Fetches a release policy from a web endpoint, validates it, and uses it to decide whether a
 * connection may start and what to log at startup. QueryAsync is the single source for both
 * CanConnectAsync and CheckOnStartupAsync. Under a semaphore, it makes at most one network attempt
 * per ten minutes. It falls back to the last in-memory policy, then to a per-user DPAPI-encrypted
 * cache of the raw JSON. Versions are compared only after TryVersion accepts them, and a policy
 * whose minimum exceeds its latest is discarded.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxreVio;

internal static class VersionGate
{
    internal sealed record UpdatePolicy(string Latest, string Minimum, bool Mandatory, bool Published, string Note);

    /// <summary>
    /// Serializes QueryAsync so concurrent callers share one throttle window and never race on last
    /// and lastAttempt.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly string CacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreVio", "update-policy.dpapi");
    private static UpdatePolicy? last;
    /// <summary>
    /// MinValue guarantees the first QueryAsync call goes to the network.
    /// </summary>
    private static DateTime lastAttempt = DateTime.MinValue;
    private static readonly Uri Endpoint = new(ControlApi.Endpoint("https://manager.vendor.example/client-version.php"));
    /// <summary>
    /// Gives major.minor.build, for example 1.2.3, or "0.0.0" when the assembly carries no version.
    /// </summary>
    internal static string InstalledVersion => typeof(VersionGate).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    internal static bool TryVersion(string text, out Version version)
    {
        version = new Version(0, 0, 0);
        // Only three numeric parts of one to four digits are accepted, with an optional "-preview"
        // suffix that is dropped, so "2.1.0-preview" compares equal to "2.1.0".
        if (!Regex.IsMatch(text, @"^\d{1,4}\.\d{1,4}\.\d{1,4}(?:-preview)?$", RegexOptions.CultureInvariant)) return false;
        var baseVersion = text.Split('-')[0];
        if (Version.TryParse(baseVersion, out var parsed) && parsed is not null)
        {
            version = parsed;
            return true;
        }
        return false;
    }

    internal static bool IsForced(UpdatePolicy? p, string installed)
        => p is { Published: true, Mandatory: true } && TryVersion(p.Minimum, out var minimum) && TryVersion(installed, out var current) && current < minimum;

    internal static bool NewRelease(UpdatePolicy? p, string installed)
        => p is { Published: true } && TryVersion(p.Latest, out var latest) && TryVersion(installed, out var current) && current < latest;

    private static UpdatePolicy? Parse(string json)
    {
        // Missing required fields make GetProperty throw KeyNotFoundException, which QueryAsync
        // catches. Malformed JSON throws JsonException.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.TryGetProperty("policy", out var policy)) root = policy;
        var latest = root.GetProperty("latest_version").GetString() ?? "";
        var minimum = root.GetProperty("minimum_version").GetString() ?? "";
        // Only the JSON literal true counts, so the string "true" or a number reads as false.
        var mandatory = root.GetProperty("mandatory").ValueKind == JsonValueKind.True;
        var published = root.GetProperty("published").ValueKind == JsonValueKind.True;
        var note = root.TryGetProperty("release_notes", out var nodeNote) ? nodeNote.GetString() ?? "" : "";
        if (!TryVersion(latest, out var latestVersion) || !TryVersion(minimum, out var minimumVersion) || minimumVersion > latestVersion) return null;
        return new UpdatePolicy(latest, minimum, mandatory, published, note);
    }

    private static UpdatePolicy? ReadCache()
    {
        try
        {
            if (!File.Exists(CacheFile)) return null;
            // The cache decrypts only for the user who wrote it; any failure yields null.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(CacheFile), null, DataProtectionScope.CurrentUser);
            return Parse(Encoding.UTF8.GetString(plain));
        }
        catch { return null; }
    }

    private static void SaveCache(string json)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then moving it keeps the previous cache intact if
            // the write fails. Save errors are swallowed, so the policy then lives only in memory.
            var temp = CacheFile + ".tmp";
            File.WriteAllBytes(temp, protectedBytes);
            File.Move(temp, CacheFile, overwrite: true);
        }
        catch { }
    }

    private static async Task<UpdatePolicy?> QueryAsync()
    {
        await Gate.WaitAsync();
        try
        {
            // The window counts failed attempts too: after a failed request at 12:00, a call at
            // 12:05 gets the memory or disk copy without contacting the server.
            if (DateTime.UtcNow - lastAttempt < TimeSpan.FromMinutes(10)) return last ?? ReadCache();
            // Stamped before the request, so a slow or failing endpoint is not retried on every
            // call.
            lastAttempt = DateTime.UtcNow;
            try
            {
                var network = NetworkPreferences.Load();
                // Redirects are not followed, so a 3xx response counts as non-success and falls
                // back.
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                if (network.Mode == "direct") handler.UseProxy = false;
                else if (network.Mode == "manual") { handler.Proxy = network.ForWebSocket(Endpoint, false); handler.UseProxy = handler.Proxy is not null; }
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
                using var res = await http.GetAsync(Endpoint, HttpCompletionOption.ResponseHeadersRead);
                if (!res.IsSuccessStatusCode) return last ?? ReadCache();
                var json = await res.Content.ReadAsStringAsync();
                // Bodies over 30000 characters are rejected rather than parsed.
                if (json.Length > 30000) return last ?? ReadCache();
                var policy = Parse(json);
                if (policy is null) return last ?? ReadCache();
                // The raw JSON is cached, and ReadCache parses and validates it again later.
                last = policy; SaveCache(json); return policy;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException) { return last ?? ReadCache(); }
        }
        finally { Gate.Release(); }
    }

    internal static async Task<bool> CanConnectAsync(Form owner, bool isLan)
    {
        var p = await QueryAsync();
        // The form may close during the await; returning false avoids showing a dialog on a
        // disposed owner.
        if (owner.IsDisposed) return false;
        if (p is null)
        {
            // Without any policy, LAN connections proceed while internet connections are refused.
            if (isLan) return true;
            MessageBox.Show(owner, "نسخه برنامه از سرور قابل بررسی نیست. برای اتصال اینترنتی، وضعیت شبکه و مرکز بروزرسانی را بررسی کنید.", "بررسی امنیت نسخه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // A forced update blocks LAN connections as well.
        if (IsForced(p, InstalledVersion))
        {
            var result = MessageBox.Show(owner, $"یک بروزرسانی امنیتی اجباری برای IxreVio منتشر شده است.\nنسخه فعلی: {InstalledVersion}\nحداقل نسخه مجاز: {p.Minimum}\nقبل از اتصال باید برنامه را بروزرسانی کنید.\n\nصفحه دانلود رسمی باز شود؟", "بروزرسانی اجباری IxreVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes) OpenOfficialDownloads();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Logs exactly one status line; any unexpected exception is reduced to a generic log message.
    /// </summary>
    internal static async Task CheckOnStartupAsync(Form owner, Action<string> log)
    {
        try
        {
            var p = await QueryAsync();
            if (owner.IsDisposed) return;
            if (p is null) { log("سیاست بروزرسانی در دسترس نیست؛ قبل از اتصال اینترنتی دوباره بررسی می\u200Cشود."); return; }
            if (IsForced(p, InstalledVersion)) { log("بروزرسانی امنیتی اجباری مورد نیاز است."); return; }
            if (NewRelease(p, InstalledVersion)) log("نسخه تازه IxreVio منتشر شده است: " + p.Latest); else log("نسخه برنامه با سیاست بروزرسانی سازگار است.");
        }
        catch { log("خطا در استعلام نسخه جدید"); }
    }

    private static void OpenOfficialDownloads()
    {
        // Opens the page through the shell's default handler; launch failures are ignored.
        try { Process.Start(new ProcessStartInfo("https://vendor.example/#downloads") { UseShellExecute = true }); }
        catch { }
    }
}
