/*
 * Copies text to the clipboard, retrying up to six times with growing pauses, and reports success
 * as true or false.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IxreVio;

internal static class SafeClipboard
{
    internal static async Task<bool> CopyTextAsync(string text)
    {
        for (int attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(text, copy: true, retryTimes: 5, retryDelay: 75);
                return true;
            }
            catch (ExternalException)
            {
                // The wait grows by 70 ms per failure: 90, 160, 230, 300 and 370 ms after attempts
                // 0 to 4. A sixth failure skips the wait and falls through to false.
                if (attempt < 5)
                    await Task.Delay(90 + attempt * 70);
            }
            catch (InvalidOperationException)
            {
                if (attempt < 5)
                    await Task.Delay(90 + attempt * 70);
            }
        }
        return false;
    }
}
