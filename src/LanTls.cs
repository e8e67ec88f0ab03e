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
                // Built with BouncyCastle, since Mono has no CertificateRequest.
                var random = new Org.BouncyCastle.Security.SecureRandom();
                var keys = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
                keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 2048));
                var pair = keys.GenerateKeyPair();
                var name = new Org.BouncyCastle.Asn1.X509.X509Name("CN=IxreVio LAN");
                var builder = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
                builder.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(120, random));
                builder.SetIssuerDN(name); builder.SetSubjectDN(name);
                builder.SetNotBefore(DateTime.UtcNow.AddDays(-1)); builder.SetNotAfter(DateTime.UtcNow.AddYears(10));
                builder.SetPublicKey(pair.Public);
                var created = builder.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
                var store = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
                store.SetKeyEntry("lan", new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(pair.Private), new[] { new Org.BouncyCastle.Pkcs.X509CertificateEntry(created) });
                Directory.CreateDirectory(Folder);
                using var file = File.Create(CertificateFile);
                store.Save(file, Array.Empty<char>(), random);
            }
            return new X509Certificate2(CertificateFile, "", X509KeyStorageFlags.Exportable);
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
                string? seen = null;
                // The fingerprint is taken inside the callback: the certificate is not kept after it.
                using var ssl = new SslStream(tcp.GetStream(), false, (_, certificate, _, _) =>
                {
                    if (certificate is not null) { using var peer = new X509Certificate2(certificate); seen = Fingerprint(peer); }
                    return true;
                });
                await ssl.AuthenticateAsClientAsync(ip);
                return new ProbeResult(seen is not null, seen);
            }
        }
        catch { return new ProbeResult(false, null); }
    }

    /// <summary>
    /// Opens a client WebSocket to a LAN peer over TLS checked by pin, for runtimes whose
    /// ClientWebSocket ignores its certificate callback; a refused pin or handshake throws.
    /// </summary>
    internal static async Task<System.Net.WebSockets.WebSocket> Connect(Uri url, RemoteCertificateValidationCallback pin, CancellationToken token)
    {
        var tcp = new TcpClient();
        using var stop = token.Register(tcp.Close);
        try
        {
            await tcp.ConnectAsync(url.Host, url.Port);
            var ssl = new SslStream(tcp.GetStream(), false, pin);
            await ssl.AuthenticateAsClientAsync(url.Host);
            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            await LanHostServer.Write(ssl, "GET " + url.PathAndQuery + " HTTP/1.1\r\nHost: " + url.Authority + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
            var status = await LanHostServer.ReadLine(ssl);
            while ((await LanHostServer.ReadLine(ssl)).Length > 0) { }
            if (!status.StartsWith("HTTP/1.1 101", StringComparison.Ordinal)) throw new System.Net.WebSockets.WebSocketException("LAN handshake refused: " + status);
            return System.Net.WebSockets.WebSocketProtocol.CreateFromStream(ssl, false, null, TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            // A cancel closes the socket mid-call; it is reported as a cancel, as ConnectAsync does.
            tcp.Close();
            if (token.IsCancellationRequested) throw new OperationCanceledException(ex.Message, ex, token);
            throw;
        }
    }
}
