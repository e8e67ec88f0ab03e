/*
 * The clipboard's change counter from user32. Where user32 cannot be reached (Mono on Linux) the
 * text's hash stands in for it, so a change still gives a new number; 0 means "nothing new".
 */
namespace IxreVio;

using System.Runtime.InteropServices;

internal static class ClipboardVersion
{
    internal static uint Number
    {
        get
        {
            try { return GetClipboardSequenceNumber(); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { try { return Clipboard.ContainsText() ? (uint)Clipboard.GetText().GetHashCode() | 1 : 0; } catch { return 0; } }
        }
    }

    [DllImport("user32.dll")]
    static extern uint GetClipboardSequenceNumber();
}
