/*
 * Says to end a relay session only when the host accepted and the session runs neither on the
 * LAN channel nor on the standby socket.
 */
namespace IxreVio;

/// <summary>
/// Pure relay-session lifetime policy.
/// </summary>
internal static class RelaySessionPolicy
{
    internal static bool ShouldEndRelaySession(bool hostAccepted, bool sessionOnLanOrStandby)
        => hostAccepted && !sessionOnLanOrStandby;
}
