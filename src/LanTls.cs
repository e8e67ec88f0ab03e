/*
 * TLS for local-network sessions. Certificate returns this device's self-signed certificate,
 * created once and kept under local app data. Peers are trusted by the SHA-256 fingerprint of
 * their certificate, pinned per "ip:port" in a JSON file; Probe reads a peer's fingerprint
 * without trusting it.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace IxreVio;

internal static class LanTls
{
    internal sealed record ProbeResult(bool Available, string? Thumbprint);

    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreVio");
    private static readonly string CertificateFile = Path.Combine(Folder, "lan.pfx");
    private static readonly string PinFile = Path.Combine(Folder, "lan-pins.json");
    private static readonly object Gate = new();

    internal static X509Certificate2 Certificate()
    {
        lock (Gate)
        {
            if (!File.Exists(CertificateFile))
            {
                using var rsa = RSA.Create(2048);
                var request = new CertificateRequest("CN=IxreVio LAN " + Environment.MachineName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(CertificateFile, created.Export(X509ContentType.Pfx));
            }
            return new X509Certificate2(CertificateFile, (string?)null, X509KeyStorageFlags.Exportable);
        }
    }

    internal static string Fingerprint(X509Certificate2 certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.RawData));

    internal static string? Pinned(string address) =>
        Pins().TryGetValue(address, out var thumbprint) ? thumbprint : null;

    internal static void Trust(string address, string thumbprint)
    {
        lock (Gate)
        {
            var pins = Pins();
            pins[address] = thumbprint;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(PinFile, JsonSerializer.Serialize(pins));
        }
    }

    private static Dictionary<string, string> Pins()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PinFile)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Opens a TLS connection to ip:port accepting any certificate, only to read its fingerprint.
    /// An unreachable peer or a failed handshake gives Available false.
    /// </summary>
    internal static async Task<ProbeResult> Probe(string ip, int port, CancellationToken token)
    {
        try
        {
            using var tcp = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            using (timeout.Token.Register(tcp.Close))
            {
                await tcp.ConnectAsync(ip, port);
                X509Certificate? seen = null;
                using var ssl = new SslStream(tcp.GetStream(), false, (_, certificate, _, _) => { seen = certificate; return true; });
                await ssl.AuthenticateAsClientAsync(ip);
                if (seen is null) return new ProbeResult(false, null);
                using var peer = new X509Certificate2(seen);
                return new ProbeResult(true, Fingerprint(peer));
            }
        }
        catch { return new ProbeResult(false, null); }
    }
}
