// Control panel, relay, LAN and viewer paths against the stand-ins that tests/run.sh starts on
// localhost (IXREVIO_ENDPOINTS points the fixed hosts there) and a LAN listener on 127.0.0.1.
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;

namespace IxreVio.Tests;

public class NetworkTests
{
    private const string Relay = "wss://localhost:7444";

    /// <summary>
    /// Waits up to 10 seconds on a pool thread and returns "timeout" instead of throwing, so a
    /// missing packet fails the assertion with a readable value.
    /// </summary>
    private static async Task<string> Next(BlockingCollection<string> seen) =>
        await Task.Run(() => seen.TryTake(out var item, 10000) ? item : "timeout");

    [Fact]
    public async Task ControlPanelRegistersTheDeviceButNeverApprovesIt()
    {
        var api = new ControlApi();
        var identity = new DeviceIdentity { Device = Guid.NewGuid().ToString(), PublicId = DeviceIdentity.GeneratePublicId(), Secret = new string('b', 64) };
        Assert.Equal("ready", await api.Health());
        // A malformed licence code makes Register throw. The grouped code below registers the
        // device and sets Registered on the identity.
        await Assert.ThrowsAnyAsync<Exception>(() => api.Register(identity, "bad-code"));
        await api.Register(identity, "AB12-CD34-EF56");
        Assert.True(identity.Registered);
        // Registration alone leaves the status pending, and Resolve maps the public id back to the
        // device GUID.
        Assert.Equal("pending", await api.Status(identity));
        Assert.Equal(identity.Device, await api.Resolve(identity, identity.PublicId));
    }

    [Fact]
    public async Task HostAndViewerArePairedThroughTheRelayAndPresenceFollowsTheHost()
    {
        var uuid = Guid.NewGuid().ToString();
        // Presence is offline before any host joins with this uuid, and it turns online once the
        // host connects.
        Assert.False((await PresenceProbe.Check(Relay, uuid, "t")).Online);
        var host = new DeskSocket(); var viewer = new DeskSocket();
        var seen = new BlockingCollection<string>(); var frames = new BlockingCollection<string>();
        host.Packet += p => seen.Add(p.GetProperty("type").GetString()!);
        viewer.Frame += f => frames.Add("frame");
        await host.Connect(Relay, uuid, uuid + ".1.host");
        Assert.True((await PresenceProbe.Check(Relay, uuid, "t")).Online);
        await viewer.Connect(Relay, uuid, "viewer-token");
        // A JSON packet from the viewer reaches the host's Packet event, and a frame from the host
        // reaches the viewer's Frame event, so both directions pass through the relay.
        await viewer.SendJson(new { type = "request", device = "viewer" });
        Assert.Equal("request", await Next(seen));
        await host.SendFrame(new byte[] { 1, 2, 3 });
        Assert.Equal("frame", await Next(frames));
        await viewer.DisposeAsync(); await host.DisposeAsync();
    }

    [Fact]
    public void LanSettingsRoundTripAndDestinationsParse()
    {
        LanSettings.Save(true, 40001);
        Assert.Equal((true, 40001), (LanSettings.Load().Enabled, LanSettings.Load().Port));
        // A bare IPv4 address gets the default port 39455.
        Assert.True(LanSettings.TryParseDestination("127.0.0.1", out var ip, out var port));
        Assert.Equal(("127.0.0.1", 39455), (ip, port));
        Assert.True(LanSettings.TryParseDestination("192.168.1.20:5000", out _, out port));
        Assert.Equal(5000, port);
        // Only a full four-part IPv4 address with a port up to 65535 parses: a three-part address,
        // port 70000 and a host name are all refused.
        Assert.False(LanSettings.TryParseDestination("192.168.1:5000", out _, out _));
        Assert.False(LanSettings.TryParseDestination("192.168.1.20:70000", out _, out _));
        Assert.False(LanSettings.TryParseDestination("host.example:5000", out _, out _));
    }

    [Fact]
    public async Task LanViewerReachesTheHostOnlyWithThePinnedFingerprint()
    {
        // Binding to port 0 and stopping again yields a free port number for the LAN server.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var address = "127.0.0.1:" + port;
        var seen = new BlockingCollection<string>();
        // Each accepted socket gets a handler that records the source address and the packet type.
        await using var server = new LanHostServer((socket, source) => socket.Packet += p => seen.Add(source + " " + p.GetProperty("type").GetString()));
        server.Start(port);
        var probe = await LanTls.Probe("127.0.0.1", port, CancellationToken.None);
        // The probe sees the certificate this process's LAN host presents, whose fingerprint
        // matches LanTls.Fingerprint of the local certificate.
        using (var own = LanTls.Certificate()) Assert.Equal(LanTls.Fingerprint(own), probe.Thumbprint);
        // Without a pinned fingerprint, and with one other than the probed thumbprint, the connect
        // throws. It succeeds only after the probed thumbprint is trusted for this address.
        await Assert.ThrowsAnyAsync<Exception>(() => new DeskSocket().Connect("wss://" + address, "", ""));
        LanTls.Trust(address, new string('0', 64));
        await Assert.ThrowsAnyAsync<Exception>(() => new DeskSocket().Connect("wss://" + address, "", ""));
        LanTls.Trust(address, probe.Thumbprint!);
        var viewer = new DeskSocket();
        await viewer.Connect("wss://" + address, "", "");
        await viewer.SendJson(new { type = "hello" });
        // The server reports the viewer's source as the loopback address.
        Assert.Equal("127.0.0.1 hello", await Next(seen));
        await viewer.DisposeAsync();
    }

    [Fact]
    public void AppliedLanPortMovesTheRunningListener()
    {
        // Two free ports are taken the same way: the first to start on, the second to move to.
        var listeners = new[] { new TcpListener(System.Net.IPAddress.Loopback, 0), new TcpListener(System.Net.IPAddress.Loopback, 0) };
        foreach (var l in listeners) l.Start();
        var ports = listeners.Select(l => ((System.Net.IPEndPoint)l.LocalEndpoint).Port).ToArray();
        foreach (var l in listeners) l.Stop();
        // A port counts as listening when a TCP connect to it succeeds.
        bool Listening(int port) { try { using var client = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }
        LanSettings.Save(true, ports[0]);
        var identity = DeviceIdentity.Load(); identity.Registered = true;
        using var form = new MainForm(identity, new ApprovedControlApi());
        // Reading Handle creates the window, which the form's private methods called below rely
        // on.
        _ = form.Handle;
        object? Call(string name) => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);
        // CheckStatus runs first against the approving stub, then the listener starts on the saved
        // port.
        Call("CheckStatus"); Call("StartLanListener");
        Assert.True(Listening(ports[0]));
        ((NumericUpDown)form.Controls.Find("LanPortNumeric", true).Single()).Value = ports[1];
        var apply = Descendants(form).OfType<Button>().Single(b => b.Text == "اعمال تنظیمات LAN");
        // Raises the LAN apply button's Click through the protected OnClick, after the port box
        // has been set to the second port.
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(apply, new object[] { EventArgs.Empty });
        Assert.True(Listening(ports[1]));
        Assert.False(Listening(ports[0]));
        // Stops the listener so the port is not left bound after the test.
        Call("StopLanListener");
    }

    /// <summary>
    /// Walks the control tree depth-first, yielding each control before its own children.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>
    /// Keeps the message loop turning every 20 ms until the condition holds or 10 seconds pass, so
    /// work queued to this thread's forms gets to run.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < end; Thread.Sleep(20)) Application.DoEvents();
    }

    private static byte[] Picture(Color color)
    {
        // Builds a 64×64 single-colour bitmap encoded as BMP, so the viewer's drawn pixel shows
        // which frame was drawn last.
        using var bitmap = new Bitmap(64, 64);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
        using var stream = new MemoryStream(); bitmap.Save(stream, ImageFormat.Bmp); return stream.ToArray();
    }

    [Fact]
    public void ViewerDrawsTilesAfterAWholeFrameAndAForwardedKeyActsOnlyOnTheHost()
    {
        var uuid = Guid.NewGuid().ToString();
        var host = new DeskSocket(); var seen = new ConcurrentQueue<JsonElement>();
        host.Packet += p => seen.Enqueue(p.Clone());
        int Count(string type) => seen.Count(p => p.GetProperty("type").GetString() == type);
        // The connect runs on the thread pool and is waited there, so its continuations never need
        // this thread while it is blocked in Wait.
        Task.Run(() => host.Connect(RelayRoute.IranRelay, uuid, uuid + ".1.host")).Wait();
        using var viewer = new RemoteViewerForm("1234567890", uuid, RelayRoute.IranRelay, "viewer-token");
        _ = viewer.Handle;
        // The viewer's Connect finishes only while the message loop is pumped.
        var connecting = viewer.Connect(); Pump(() => connecting.IsCompleted);
        Task.Run(() => host.SendJson(new { type = "accept", grantControl = true })).Wait();
        // Waits for the viewer's "quality" packet, which follows the accept.
        Pump(() => Count("quality") > 0);
        // Notes the frame-ack count, sends, then pumps until a new ack arrives, so each frame is
        // handled before the next one is sent.
        void Send(Func<Task> frame) { var acks = Count("frame-ack"); Task.Run(frame).Wait(); Pump(() => Count("frame-ack") > acks); }
        var whole = new Rectangle(0, 0, 64, 64);
        // Sends a red tile, a lime whole frame, then a blue tile. The blue pixel asserted below
        // shows the last tile was drawn over the whole frame.
        Send(() => host.SendTileFrame(Picture(Color.Red), 1, whole, whole.Size, 1_000_000));
        Send(() => host.SendFrame(Picture(Color.Lime), 2));
        Send(() => host.SendTileFrame(Picture(Color.Blue), 3, whole, whole.Size, 1_000_000));
        T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
        Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)Field<PictureBox>(viewer, "display").Image).GetPixel(9, 9).ToArgb());
        // A send already under way on the socket makes the forwarded key wait for its turn.
        var sending = Field<SemaphoreSlim>(Field<DeskSocket>(viewer, "socket"), "sendLock");
        // Waits until the socket's send lock is free, then holds it so the key cannot be sent at
        // once.
        Pump(() => sending.CurrentCount == 1); sending.Wait();
        var press = new KeyEventArgs(Keys.Enter);
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(viewer, new object[] { press });
        // The key press is suppressed locally even while its send is waiting.
        Assert.True(press.SuppressKeyPress);
        sending.Release();
        // Once the lock is released, the queued key arrives at the host as an input packet
        // carrying the Enter code.
        Pump(() => Count("input") > 0);
        Assert.Contains(seen, p => p.GetProperty("type").GetString() == "input" && p.GetProperty("code").GetInt32() == (int)Keys.Enter);
        Task.Run(() => host.DisposeAsync().AsTask()).Wait();
    }
}

/// <summary>Stands behind the licence gate for tries and tests only: reports every device approved.</summary>
public class ApprovedControlApi : ControlApi
{
    public override Task<string> Status(DeviceIdentity identity) => Task.FromResult("approved");
}
