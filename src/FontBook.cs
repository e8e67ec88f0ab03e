/*
 * Loads an embedded font into memory at startup and exposes its family, falling back to Tahoma and
 * then the generic sans serif if loading throws.
 */
namespace IxreVio;

using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;

internal static class FontBook
{
    static readonly PrivateFontCollection Fonts = new();
    static FontFamily? family;
    static nint memory;

    public static FontFamily Family => family ?? FontFamily.GenericSansSerif;

    public static void Initialize()
    {
        try
        {
            using Stream? stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("IxreVio.Assets.VazirFD.ttf")
                ?? throw new InvalidOperationException("VazirFD font resource missing");
            using var mem = new MemoryStream(); stream.CopyTo(mem); byte[] data = mem.ToArray();

            // The bytes are copied to unmanaged memory held in a static field because both
            // AddMemoryFont and the GDI call take a pointer to them.
            memory = Marshal.AllocCoTaskMem(data.Length);
            Marshal.Copy(data, 0, memory, data.Length);
            Fonts.AddMemoryFont(memory, data.Length);
            uint installed = 0;
            // Also registers the font with GDI for this process, so controls that draw text
            // through GDI can find it; the return value is ignored.
            _ = AddFontMemResourceEx(memory, (uint)data.Length, nint.Zero, ref installed);

            if (Fonts.Families.Length is not 0) family = Fonts.Families[0];
        }
        catch (Exception)
        {
            try { family = new FontFamily("Tahoma"); }
            catch { family = FontFamily.GenericSansSerif; }
        }
    }

    [DllImport("gdi32.dll", SetLastError = true)]
    static extern nint AddFontMemResourceEx(nint data, uint count, nint reserved, ref uint installed);
}
