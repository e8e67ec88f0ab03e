/*
 * Keeps how this device reaches its servers: Mode ("auto" uses the system proxy, "direct" none,
 * "manual" the ProxyAddress), and RelayMode ("auto", "iran" or "cloudflare") for RelayRoute. The
 * JSON file lives beside the identity under the user's local application data; a missing or
 * unreadable file gives the automatic defaults.
 */
namespace IxreVio;

using System.Net;
using System.Text.Json;

internal sealed class NetworkPreferences
{
    internal static readonly string Store = Path.Combine(Path.GetDirectoryName(DeviceIdentity.Store)!, "network.json");
    public string Mode { get; set; } = "auto";
    public string RelayMode { get; set; } = "auto";
    public string ProxyAddress { get; set; } = "";

    internal static NetworkPreferences Load()
    {
        try { return File.Exists(Store) ? JsonSerializer.Deserialize<NetworkPreferences>(File.ReadAllText(Store)) ?? new() : new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Manual mode needs an http or https proxy address such as http://127.0.0.1:7890; an address
    /// without a scheme is read as http.
    /// </summary>
    internal void Save()
    {
        if (Mode == "manual" && ProxyUri() is null) throw new ArgumentException("نشانی پراکسی معتبر نیست؛ مانند http://127.0.0.1:7890");
        Directory.CreateDirectory(Path.GetDirectoryName(Store)!);
        File.WriteAllText(Store + ".tmp", JsonSerializer.Serialize(this));
        File.Move(Store + ".tmp", Store, true);
    }

    /// <summary>
    /// An empty WebProxy means no proxy; forceDirect asks for that whatever the mode.
    /// </summary>
    internal IWebProxy ForWebSocket(Uri destination, bool forceDirect)
    {
        if (forceDirect || Mode == "direct") return new WebProxy();
        if (Mode == "manual") return ProxyUri() is { } proxy ? new WebProxy(proxy) : new WebProxy();
        return WebRequest.GetSystemWebProxy();
    }

    private Uri? ProxyUri()
    {
        var text = ProxyAddress.Contains("://") ? ProxyAddress : "http://" + ProxyAddress;
        return ProxyAddress.Length > 0 && Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0 ? uri : null;
    }
}
