// The reconnect consent window of MainForm (private members, reached by reflection).
using System.Reflection;

namespace IxreVio.Tests;

public class ReconnectConsentTests
{
    [Fact]
    public void AViewerIsResumedOnlyInsideTheWindowOpenedByTheDrop()
    {
        using var form = new MainForm(DeviceIdentity.Load(), new ApprovedControlApi());
        object? Call(string name, params object?[] args) => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);
        var socket = new DeskSocket();
        Call("RememberReconnectConsent", "viewer-uuid", socket, true, true, false, true);
        var args = new object?[] { "viewer-uuid", socket, null };
        Assert.False((bool)Call("TryResumeAuthorizedConnection", args)!);
        Call("MarkReconnectWindow");
        Assert.False((bool)Call("TryResumeAuthorizedConnection", "other-uuid", socket, null)!);
        Assert.True((bool)Call("TryResumeAuthorizedConnection", args)!);
        Assert.Equal((true, false, true), ((bool, bool, bool))args[2]!);
        Assert.False((bool)Call("TryResumeAuthorizedConnection", args)!);
    }
}
