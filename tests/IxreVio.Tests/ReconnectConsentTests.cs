// The reconnect consent window and the revocation close of MainForm (private members, reached by
// reflection).
using System.Reflection;

namespace IxreVio.Tests;

/// <summary>
/// Tests reach MainForm's private members by reflection to check two behaviours. The first records
/// reconnect consent for one viewer, then shows that a resume fails until the window is marked,
/// fails for a different id, succeeds once, and then fails again. The second shows that a plain
/// Close leaves the form undisposed, while a status check against a panel answering pending
/// disposes it.
/// </summary>
public class ReconnectConsentTests
{
    [Fact]
    public void AViewerIsResumedOnlyInsideTheWindowOpenedByTheDrop()
    {
        using var form = new MainForm(DeviceIdentity.Load(), new ApprovedControlApi());
        object? Call(string name, params object?[] args) => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);
        var socket = new DeskSocket();
        Call("RememberReconnectConsent", "viewer-uuid", socket, true, true, false, true);
        // Index 2 holds the out parameter, and reflection writes the resumed flags back into this
        // same array.
        var args = new object?[] { "viewer-uuid", socket, null };
        Assert.False((bool)Call("TryResumeAuthorizedConnection", args)!);
        Call("MarkReconnectWindow");
        Assert.False((bool)Call("TryResumeAuthorizedConnection", "other-uuid", socket, null)!);
        Assert.True((bool)Call("TryResumeAuthorizedConnection", args)!);
        Assert.Equal((true, false, true), ((bool, bool, bool))args[2]!);
        // Repeating the same resume now fails, so one successful resume uses up the consent.
        Assert.False((bool)Call("TryResumeAuthorizedConnection", args)!);
    }

    [Fact]
    public void ARevokedWorkspaceReallyClosesWhileAUserCloseOnlyHidesIt()
    {
        var identity = DeviceIdentity.Load(); identity.Registered = true;
        using var form = new MainForm(identity, new PendingControlApi());
        // Reading Handle creates the window, so Close acts on a live form.
        _ = form.Handle;
        form.Close();
        Assert.False(form.IsDisposed);
        form.ApprovalRevoked += form.Close;
        // The test expects the pending status to end in disposal through the Close wired above.
        typeof(MainForm).GetMethod("CheckStatus", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);
        Assert.True(form.IsDisposed);
    }
}

/// <summary>A panel that has withdrawn this device's approval.</summary>
public class PendingControlApi : ControlApi
{
    public override Task<string> Status(DeviceIdentity identity) => Task.FromResult("pending");
}
