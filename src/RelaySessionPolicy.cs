/*
 * Ends a relay session only when the host accepted and the session isn't LAN.
 */
namespace IxreVio;

/// <summary>
/// Pure relay-session lifetime policy.
/// </summary>
internal static class RelaySessionPolicy
{
    internal static bool EndRelaySession(bool hostAccepted, bool isLanSession)
        => hostAccepted && !isLanSession;
}
