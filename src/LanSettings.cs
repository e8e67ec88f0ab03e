/*
 * Local-network hosting settings: whether the LAN listener runs and on which port, kept as JSON
 * under local app data beside the other settings. TryParseDestination reads an "ip[:port]" text
 * as an IPv4 address and a port, the port defaulting to the listener's default.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace IxreVio;

internal sealed class LanSettings
{
    internal const int DefaultPort = 39455;
    internal static readonly string Store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreVio", "lan.json");
    public bool Enabled { get; set; }
    public int Port { get; set; } = DefaultPort;

    internal static LanSettings Load()
    {
        try
        {
            var cfg = JsonSerializer.Deserialize<LanSettings>(File.ReadAllText(Store));
            if (cfg is not null && cfg.Port is > 0 and <= 65535) return cfg;
        }
        catch { }
        return new LanSettings();
    }

    internal static void Save(bool enabled, int port)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Store)!);
        File.WriteAllText(Store, JsonSerializer.Serialize(new LanSettings { Enabled = enabled, Port = port }));
    }

    internal static bool TryParseDestination(string text, out string ip, out int port)
    {
        ip = ""; port = DefaultPort;
        var parts = text.Trim().Split(':');
        if (parts.Length > 2) return false;
        if (parts.Length == 2 && (!int.TryParse(parts[1], out port) || port is < 1 or > 65535)) return false;
        if (parts[0].Split('.').Length != 4 || !IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork) return false;
        ip = address.ToString();
        return true;
    }
}
