/*
 * Runs one WebSocket session for remote desktop traffic. The session either dials a relay or
 * pinned LAN endpoint through Connect, or wraps an already accepted socket that starts reading
 * once StartAccepted is called. ReadLoop reassembles incoming messages: binary ones go to Frame
 * and text ones are parsed as JSON and go to Packet. Closed fires only when the link ends without
 * DisposeAsync being called. All outgoing messages pass through Send, which serializes them behind
 * one semaphore. Frame and tile packets carry a little-endian header that the static Parse methods
 * read back.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace IxreVio;

/// <summary>WebSocket session that can either dial Relay or wrap an accepted LAN socket.</summary>
public sealed class DeskSocket : IAsyncDisposable
{
    private WebSocket ws;
    private readonly ClientWebSocket? client;
    private Task? reader;
    private readonly SemaphoreSlim sendLock=new(1,1);
    private readonly CancellationTokenSource cts=new();
    public DeskSocket()
    {
        // Keep-alive pings every 10 seconds help idle sessions stay up between frames.
        client=new ClientWebSocket();
        client.Options.KeepAliveInterval=TimeSpan.FromSeconds(10);
        ws=client;
    }
    /// <summary>
    /// The read loop is not started here, so callers can attach Packet, Frame and Closed first;
    /// messages read before that would raise events with no handlers.
    /// </summary>
    internal DeskSocket(WebSocket accepted)=>ws=accepted;
    internal void StartAccepted()=>reader=Task.Run(ReadLoop);

    public bool IsOpen=>ws.State==WebSocketState.Open;
    public event Action<JsonElement>? Packet;
    public event Action<byte[]>? Frame;
    public event Action<string>? Closed;

    public async Task Connect(string relay,string target,string token,bool forceDirect=false)
    {
        // Only secure URLs are accepted; the error is raised before any socket option is touched.
        if(!relay.StartsWith("wss://",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("آدرس امن Relay تنظیم نشده است.");
        if(client==null)throw new InvalidOperationException("Already accepted socket");
        if(token.Length>0)client.Options.SetRequestHeader("Authorization","Bearer "+token);
        var prefs=NetworkPreferences.Load();
        var destination=new Uri(relay);
        // Only an IPv4 literal host counts as LAN; host names and IPv6 addresses take the relay
        // path.
        var isLan=IPAddress.TryParse(destination.Host,out var lan)&&lan.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork;
        // A trailing slash is trimmed first so the path never doubles it. LAN peers use a fixed
        // path, while relay sessions append the target to route to a specific desk.
        var url=new Uri(relay.TrimEnd('/')+(isLan?"/ws":"/ws/"+target));
        RemoteCertificateValidationCallback? lanDial=null;
        if(isLan&&LanSettings.TryParseDestination(url.Host,out _,out _))
        {
            // The pinned fingerprint is looked up by host and port, so the same IP on another port
            // needs its own approval.
            var trusted=LanTls.Pinned($"{url.Host}:{url.Port}");
            if(string.IsNullOrEmpty(trusted))throw new AuthenticationException("گواهی اتصال LAN هنوز تأیید نشده است.");
            // This callback replaces normal chain validation: a certificate passes only when its
            // fingerprint matches the pin, ignoring case.
            RemoteCertificateValidationCallback pin=(_,certificate,_,_)=>
            {
                if(certificate==null)return false;
                using var peer=new X509Certificate2(certificate);
                return string.Equals(LanTls.Fingerprint(peer),trusted,StringComparison.OrdinalIgnoreCase);
            };
            client.Options.RemoteCertificateValidationCallback=pin;
            // Mono's ClientWebSocket ignores that callback, so there LanTls makes the LAN handshake
            // over a stream that checks the pin, under the same time limit.
            if(Type.GetType("Mono.Runtime")!=null)lanDial=pin;
            // LAN sockets are always direct.
            client.Options.Proxy=new WebProxy();
        }
        else client.Options.Proxy=prefs.ForWebSocket(url,forceDirect);
        // Linking to cts lets DisposeAsync abort a pending connect as well as the 15 second limit.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        // The filter turns only the timeout into TimeoutException; a cancel caused by disposal
        // propagates unchanged.
        try{if(lanDial!=null)ws=await LanTls.Connect(url,lanDial,timeout.Token);else await client.ConnectAsync(url,timeout.Token);}
        catch(OperationCanceledException ex)when(!cts.IsCancellationRequested)
        {throw new TimeoutException("اتصال WebSocket پس از ۱۵ ثانیه برقرار نشد. تنظیمات پراکسی و مسیر Worker را بررسی کنید.",ex);}
        // Reading begins only after the handshake succeeds.
        reader=Task.Run(ReadLoop);
    }

    private async Task ReadLoop()
    {
        var reason="اتصال WebSocket بسته شد";
        var endedByNetwork=false;
        try
        {
            // One 64 KiB buffer is reused for every fragment, and each message collects into a
            // fresh MemoryStream.
            var buffer=new byte[64*1024];
            while(ws.State==WebSocketState.Open&&!cts.IsCancellationRequested)
            {
                using var data=new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result=await ws.ReceiveAsync(new ArraySegment<byte>(buffer),cts.Token);
                    if(result.MessageType==WebSocketMessageType.Close)
                    {
                        reason=result.CloseStatus.HasValue
                            ?$"اتصال توسط سرور بسته شد (کد {(int)result.CloseStatus.Value})"
                            :"اتصال توسط سرور بدون کد بسته شد";
                        // A close frame from the peer counts as a network end, so the finally
                        // block reports it with the status code.
                        endedByNetwork=true;
                        return;
                    }
                    data.Write(buffer,0,result.Count);
                    // Messages over 1,100,000 bytes throw here; the general catch turns that into
                    // a Closed reason with the exception type name.
                    if(data.Length>1_100_000)throw new InvalidDataException("پیام بیش از حد بزرگ");
                }while(!result.EndOfMessage);
                if(result.MessageType==WebSocketMessageType.Binary)
                {Frame?.Invoke(data.ToArray());continue;}
                try
                {using var json=JsonDocument.Parse(data.ToArray());Packet?.Invoke(json.RootElement.Clone());}
                catch(JsonException){}
            }
            endedByNetwork=!cts.IsCancellationRequested;
        }
        catch(OperationCanceledException){}
        catch(Exception ex)
        {
            if(!cts.IsCancellationRequested)
            {
                reason="خطای WebSocket: "+ex.GetType().Name;
                endedByNetwork=true;
            }
        }
        finally
        {
            // Nothing is reported after DisposeAsync has cancelled cts, so a local close never
            // raises Closed.
            if(endedByNetwork&&!cts.IsCancellationRequested)Closed?.Invoke(reason);
        }
    }

    public async Task SendJson(object payload)
    {
        // Sends on a closed socket are dropped silently rather than throwing.
        if(!IsOpen)return;
        var bytes=Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        await Send(bytes,WebSocketMessageType.Text);
    }

    public async Task SendFrame(byte[] frame,uint sequence=0)
    {
        // The size limit counts the 8 byte header even for unsequenced frames, so a 229,993 byte
        // JPEG is the largest accepted.
        if(frame.Length+8>230_000)throw new InvalidDataException("JPEG exceeds relay limit");
        // Sequence 0 sends the bare JPEG with no header; ParseFrame then returns false and the
        // receiver uses the whole array.
        if(sequence==0){await Send(frame,WebSocketMessageType.Binary);return;}
        var packet=new byte[frame.Length+8];
        packet[0]=75;packet[1]=68;packet[2]=70;packet[3]=50;
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4,4),sequence);
        Buffer.BlockCopy(frame,0,packet,8,frame.Length);
        await Send(packet,WebSocketMessageType.Binary);
    }

    public async Task SendTileFrame(byte[] frame,uint sequence,Rectangle dirty,Size canvas,int maxBytes)
    {
        // Header layout: marker bytes, sequence at 4, x and y at 8 and 10, canvas size at 12 and
        // 14, and tile size at 16 and 18. The checked casts throw OverflowException for negative
        // values or values above 65535.
        if(dirty.Width<1||dirty.Height<1||canvas.Width<1||canvas.Height<1)throw new ArgumentException("Invalid tile");
        if(frame.Length+20>maxBytes)throw new InvalidDataException("Tile exceeds relay limit");
        var packet=new byte[frame.Length+20];
        packet[0]=75;packet[1]=68;packet[2]=84;packet[3]=51;
        var span=packet.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(4,4),sequence);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(8,2),checked((ushort)dirty.X));
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(10,2),checked((ushort)dirty.Y));
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(12,2),checked((ushort)canvas.Width));
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(14,2),checked((ushort)canvas.Height));
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(16,2),checked((ushort)dirty.Width));
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(18,2),checked((ushort)dirty.Height));
        Buffer.BlockCopy(frame,0,packet,20,frame.Length);
        await Send(packet,WebSocketMessageType.Binary);
    }
    internal static bool ParseTileFrame(byte[] bytes,out uint sequence,out Rectangle dirty,out Size canvas)
    {
        sequence=0;dirty=Rectangle.Empty;canvas=Size.Empty;
        // At least 40 bytes are required, meaning the 20 byte header plus at least 20 bytes of
        // image.
        if(bytes.Length<40||bytes[0]!=75||bytes[1]!=68||bytes[2]!=84||bytes[3]!=51)return false;
        var span=bytes.AsSpan();
        sequence=BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(4,4));
        var x=BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(8,2));
        var y=BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(10,2));
        var canvasWidth=BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(12,2));
        var canvasHeight=BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(14,2));
        var width=BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(16,2));
        var height=BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(18,2));
        // The tile must lie inside a canvas of at most 8192 per side. For example, x 1100 with
        // width 100 on a 1152 wide canvas gives 1200, so it is rejected.
        if(canvasWidth<1||canvasHeight<1||canvasWidth>8192||canvasHeight>8192||width<1||height<1||x+width>canvasWidth||y+height>canvasHeight)return false;
        dirty=new Rectangle(x,y,width,height);canvas=new Size(canvasWidth,canvasHeight);
        // Sequence 0 is refused even though the outputs have already been filled in.
        return sequence>0;
    }
    public static bool ParseFrame(byte[] data,out uint sequence,out int offset)
    {
        sequence=0;offset=0;
        // Needs at least the 8 byte header plus 4 bytes of payload; offset tells the caller where
        // the JPEG starts.
        if(data.Length>=12&&data[0]==75&&data[1]==68&&data[2]==70&&data[3]==50)
        {
            sequence=BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4,4));
            offset=8;return true;
        }
        return false;
    }
    private async Task Send(byte[] data,WebSocketMessageType type)
    {
        if(!IsOpen)return;
        // One send at a time is allowed on the socket. IsOpen is checked again after waiting,
        // because the socket may have closed while queued.
        await sendLock.WaitAsync(cts.Token);
        try{if(IsOpen)await ws.SendAsync(new ArraySegment<byte>(data),type,true,cts.Token);}
        finally{sendLock.Release();}
    }
    public async ValueTask DisposeAsync()
    {
        // Cancelling first keeps the read loop from raising Closed, and Abort makes any pending
        // receive or send fail at once.
        cts.Cancel();ws.Abort();ws.Dispose();sendLock.Dispose();
        if(reader!=null)
        {
            // Waits at most 2 seconds for the reader; a timeout or reader error is ignored so
            // disposal always completes.
            try{await reader.WaitAsync(TimeSpan.FromSeconds(2));}
            catch{}
        }
        cts.Dispose();
    }
}
