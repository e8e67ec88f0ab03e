/*
 * Applies a viewer's input message to this desktop through user32: kind "move", "down", "up" and
 * "wheel" carry x and y from 0 to 1 over the primary screen (code 2 is the right button, the
 * wheel's code is its delta); "key" presses or releases the virtual-key code. Where user32 cannot
 * be reached (Mono on Linux) the message is dropped so the session goes on.
 */
namespace IxreVio;

using System.Runtime.InteropServices;

internal static class NativeInput
{
    internal static void Handle(string kind, double x, double y, int code, bool down)
    {
        try
        {
            if (kind == "key") { keybd_event((byte)code, 0, down ? 0u : 2u, 0); return; }
            var screen = Screen.PrimaryScreen.Bounds;
            SetCursorPos(screen.Left + (int)(Math.Max(0, Math.Min(1, x)) * (screen.Width - 1)), screen.Top + (int)(Math.Max(0, Math.Min(1, y)) * (screen.Height - 1)));
            if (kind == "down") mouse_event(code == 2 ? 0x0008u : 0x0002u, 0, 0, 0, 0);
            else if (kind == "up") mouse_event(code == 2 ? 0x0010u : 0x0004u, 0, 0, 0, 0);
            else if (kind == "wheel") mouse_event(0x0800, 0, 0, code, 0);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    [DllImport("user32.dll")]
    static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")]
    static extern void mouse_event(uint flags, int dx, int dy, int data, nint extra);
    [DllImport("user32.dll")]
    static extern void keybd_event(byte key, byte scan, uint flags, nint extra);
}
