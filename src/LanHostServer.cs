/*
 * The local-network listener. It accepts TCP connections on the given port, secures them with
 * this device's LAN certificate, upgrades a GET on /ws to a server-side WebSocket and hands a
 * DeskSocket over it, with the peer's address, to the callback. Other requests get 404.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace IxreVio;

/// <summary>
/// Holds the listener and the certificate that Start sets up; DisposeAsync stops the first and
/// disposes the second.
/// </summary>
internal sealed class LanHostServer : IAsyncDisposable
{
    /// <summary>
    /// Called with the new socket and the peer's IP text before StartAccepted runs on that socket,
    /// so the callback can wire the socket up before it begins running.
    /// </summary>
    private readonly Action<DeskSocket, string> accepted;
    private TcpListener? listener;
    private X509Certificate2? certificate;

    public LanHostServer(Action<DeskSocket, string> onAccepted) => accepted = onAccepted;

    public void Start(int port)
    {
        // The certificate is loaded before the listener starts, so every handshake finds it
        // already set.
        certificate = LanTls.Certificate();
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        // The accept loop runs in the background, so Start returns at once.
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        // Stopping the listener ends the loop: the pending accept throws.
        while (true)
        {
            TcpClient client;
            try { client = await listener!.AcceptTcpClientAsync(); }
            catch { return; }
            // Each handshake runs on its own task, so a slow client does not hold up the next
            // accept.
            _ = Task.Run(() => Handshake(client));
        }
    }

    private async Task Handshake(TcpClient client)
    {
        try
        {
            var source = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
            var ssl = new SslStream(client.GetStream(), false);
            await ssl.AuthenticateAsServerAsync(certificate!, false, false);
            var lines = new List<string>();
            // Header lines are read up to the first empty one; ReadLine also returns "" at end of
            // stream, so a closed connection ends the loop as well.
            for (var line = await ReadLine(ssl); line.Length > 0; line = await ReadLine(ssl)) lines.Add(line);
            // The request line is skipped, and each header is split at its first colon only. The
            // header name is matched without regard to case.
            var key = lines.Skip(1).Select(x => x.Split(new[] { ':' }, 2)).FirstOrDefault(x => x.Length == 2 && x[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
            // The request line must start with exactly "GET /ws " including the space, so "/wsx"
            // or "/ws?x" also get 404.
            if (lines.Count == 0 || !lines[0].StartsWith("GET /ws ", StringComparison.Ordinal) || key is null)
            {
                await Write(ssl, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                client.Close();
                return;
            }
            using var sha1 = SHA1.Create();
            // The client's key is joined with the fixed GUID from the WebSocket standard, then
            // hashed with SHA-1 and Base64-encoded; the client checks this value.
            var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await Write(ssl, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            // true marks this end as the server; keep-alive is sent every 30 seconds.
            var socket = new DeskSocket(WebSocketProtocol.CreateFromStream(ssl, true, null, TimeSpan.FromSeconds(30)));
            accepted(socket, source);
            socket.StartAccepted();
        }
        catch { client.Close(); }
    }

    internal static async Task<string> ReadLine(Stream stream)
    {
        var text = new StringBuilder();
        var one = new byte[1];
        // Bytes are read one at a time so nothing past the line end is taken; the bytes that
        // follow belong to WebSocket frames on the same stream. '\r' is dropped, and each byte
        // becomes one char.
        while (await stream.ReadAsync(one, 0, 1) == 1 && one[0] != '\n')
            if (one[0] != '\r') text.Append((char)one[0]);
        return text.ToString();
    }

    internal static Task Write(Stream stream, string text)
    {
        var data = Encoding.ASCII.GetBytes(text);
        return stream.WriteAsync(data, 0, data.Length);
    }

    public ValueTask DisposeAsync()
    {
        // Stopping the listener makes the pending accept throw, which ends AcceptLoop; sockets
        // already handed on are not closed here.
        listener?.Stop();
        certificate?.Dispose();
        return default;
    }
}
