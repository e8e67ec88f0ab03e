// Control panel, relay and LAN paths against the stand-ins that tests/run.sh starts on localhost
// (IXREVIO_ENDPOINTS points the fixed hosts there) and a LAN listener on 127.0.0.1.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;

namespace IxreVio.Tests;

public class NetworkTests
{
    private const string Relay = "wss://localhost:7444";

    private static async Task<string> Next(BlockingCollection<string> seen) =>
        await Task.Run(() => seen.TryTake(out var item, 10000) ? item : "timeout");

    [Fact]
    public async Task ControlPanelRegistersTheDeviceButNeverApprovesIt()
    {
        var api = new ControlApi();
        var identity = new DeviceIdentity { Device = Guid.NewGuid().ToString(), PublicId = DeviceIdentity.GeneratePublicId(), Secret = new string('b', 64) };
        Assert.Equal("ready", await api.Health());
        await Assert.ThrowsAnyAsync<Exception>(() => api.Register(identity, "bad-code"));
        await api.Register(identity, "AB12-CD34-EF56");
        Assert.True(identity.Registered);
        Assert.Equal("pending", await api.Status(identity));
        Assert.Equal(identity.Device, await api.Resolve(identity, identity.PublicId));
    }

    [Fact]
    public async Task HostAndViewerArePairedThroughTheRelayAndPresenceFollowsTheHost()
    {
        var uuid = Guid.NewGuid().ToString();
        Assert.False((await PresenceProbe.Check(Relay, uuid, "t")).Online);
        var host = new DeskSocket(); var viewer = new DeskSocket();
        var seen = new BlockingCollection<string>(); var frames = new BlockingCollection<string>();
        host.Packet += p => seen.Add(p.GetProperty("type").GetString()!);
        viewer.Frame += f => frames.Add("frame");
        await host.Connect(Relay, uuid, uuid + ".1.host");
        Assert.True((await PresenceProbe.Check(Relay, uuid, "t")).Online);
        await viewer.Connect(Relay, uuid, "viewer-token");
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
        Assert.True(LanSettings.TryParseDestination("127.0.0.1", out var ip, out var port));
        Assert.Equal(("127.0.0.1", 39455), (ip, port));
        Assert.True(LanSettings.TryParseDestination("192.168.1.20:5000", out _, out port));
        Assert.Equal(5000, port);
        Assert.False(LanSettings.TryParseDestination("192.168.1:5000", out _, out _));
        Assert.False(LanSettings.TryParseDestination("192.168.1.20:70000", out _, out _));
        Assert.False(LanSettings.TryParseDestination("host.example:5000", out _, out _));
    }

    [Fact]
    public async Task LanViewerReachesTheHostOnlyWithThePinnedFingerprint()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var address = "127.0.0.1:" + port;
        var seen = new BlockingCollection<string>();
        await using var server = new LanHostServer((socket, source) => socket.Packet += p => seen.Add(source + " " + p.GetProperty("type").GetString()));
        server.Start(port);
        var probe = await LanTls.Probe("127.0.0.1", port, CancellationToken.None);
        using (var own = LanTls.Certificate()) Assert.Equal(LanTls.Fingerprint(own), probe.Thumbprint);
        await Assert.ThrowsAnyAsync<Exception>(() => new DeskSocket().Connect("wss://" + address, "", ""));
        LanTls.Trust(address, new string('0', 64));
        await Assert.ThrowsAnyAsync<Exception>(() => new DeskSocket().Connect("wss://" + address, "", ""));
        LanTls.Trust(address, probe.Thumbprint!);
        var viewer = new DeskSocket();
        await viewer.Connect("wss://" + address, "", "");
        await viewer.SendJson(new { type = "hello" });
        Assert.Equal("127.0.0.1 hello", await Next(seen));
        await viewer.DisposeAsync();
    }
}

/// <summary>Stands behind the licence gate for tries and tests only: reports every device approved.</summary>
public class ApprovedControlApi : ControlApi
{
    public override Task<string> Status(DeviceIdentity identity) => Task.FromResult("approved");
}
