/*
 * Decides whether a session message type may pass, given the granted permissions. Pasting needs
 * both control and clipboard, any type with the "file-" prefix needs file permission, and unlisted
 * types always pass.
 */
namespace IxreVio;

internal static class SessionPermissions
{
    internal static bool Allows(string type, bool canControl, bool canClipboard, bool canFiles)
    {
        return type switch
        {
            "input" => canControl,
            "clipboard" => canClipboard,
            "clipboard-paste" => canControl && canClipboard,
            _ when type.StartsWith("file-", StringComparison.Ordinal) => canFiles,
            _ => true
        };
    }
}
