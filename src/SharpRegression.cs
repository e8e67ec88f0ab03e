/*
 * Self-test that paints a synthetic 2560x1440 frame and encodes it region by region with
 * DeltaCapture.EncodeRegion, halving any region that comes back empty. It decodes each accepted
 * tile and draws it into a second bitmap, then compares sampled pixels. Any failure throws; on
 * success it returns a summary of the tile count, byte sizes and elapsed time.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace IxreVio;

internal static class SharpRegression
{
    internal static object Run()
    {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        using Bitmap source = new(2560, 1440, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        byte[] sourcePixels = new byte[2560 * 1440 * 3];
        uint state = 1234567;
        for (int y = 0; y < 1440; y++)
        {
            for (int x = 0; x < 2560; x++)
            {
                int offset = (y * 2560 + x) * 3;
                // The background is diagonal bands at six levels from 0 to 180 in steps of 36; for
                // example, x=30, y=14 gives (2+2)%6*36 = 144. The central third (x 854 to 1705, y
                // 361 to 1079) takes pseudo-random bytes from a linear congruential generator
                // instead, which compress poorly.
                byte value = (byte)(((x / 15 + y / 7) % 6) * 36);
                if (x > 853 && y > 360 && x < 1706 && y < 1080)
                {
                    state = unchecked(state * 1664525U + 1013904223U);
                    value = (byte)(state >> 24);
                }
                // In 24bpp memory the byte order is blue, green, red; fixed XOR masks make the
                // channels differ, so 144 becomes 144, 181, 225.
                sourcePixels[offset] = value;
                sourcePixels[offset + 1] = (byte)(value ^ 0x25);
                sourcePixels[offset + 2] = (byte)(value ^ 0x71);
            }
        }
        var sourceData = source.LockBits(new(0, 0, 2560, 1440), System.Drawing.Imaging.ImageLockMode.WriteOnly, source.PixelFormat);
        try
        {
            // Rows are copied one at a time at Stride offsets because bitmap rows may be padded
            // beyond width*3 bytes.
            for (int y = 0; y < 1440; y++)
                Marshal.Copy(sourcePixels, y * 2560 * 3, IntPtr.Add(sourceData.Scan0, y * sourceData.Stride), 2560 * 3);
        }
        finally { source.UnlockBits(sourceData); }

        using Bitmap reconstruction = new(2560, 1440, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        // Used as a stack: the right or bottom half is pushed first, so the left or top half is
        // processed next, depth-first.
        Stack<Rectangle> pendingRegions = new();
        pendingRegions.Push(new(0, 0, 2560, 1440));
        int tiles = 0, largest = 0, total = 0;
        while (pendingRegions.Count > 0)
        {
            Rectangle bounds = pendingRegions.Pop();
            byte[] tile = DeltaCapture.EncodeRegion(source, bounds, 950_000, 90, true);
            if (tile.Length == 0)
            {
                // An empty result splits the region across its longer side: 2560x1440 becomes two
                // 1280x1440 regions, and each 1280x1440 becomes two 1280x720. A 1x1 region cannot
                // split and aborts the run.
                if (bounds.Width >= bounds.Height && bounds.Width > 1)
                {
                    int width = bounds.Width / 2;
                    pendingRegions.Push(new(bounds.X + width, bounds.Y, bounds.Width - width, bounds.Height));
                    pendingRegions.Push(new(bounds.X, bounds.Y, width, bounds.Height));
                }
                else
                {
                    int height = bounds.Height / 2;
                    if (height == 0)
                        throw new Exception("tile division stopped");
                    pendingRegions.Push(new(bounds.X, bounds.Y + height, bounds.Width, bounds.Height - height));
                    pendingRegions.Push(new(bounds.X, bounds.Y, bounds.Width, height));
                }
                continue;
            }
            // Each tile is counted as its length plus 20 bytes, and that sum must stay within the
            // same 950000 limit passed to the encoder.
            if (tile.Length + 20 > 950_000)
                throw new Exception("oversize tile");
            using MemoryStream stream = new(tile);
            using Image decoded = Image.FromStream(stream);
            if (decoded.Width != bounds.Width || decoded.Height != bounds.Height)
                throw new Exception("wrong tile dimensions");
            using (var graphics = Graphics.FromImage(reconstruction))
                graphics.DrawImageUnscaled(decoded, bounds.X, bounds.Y);
            largest = Math.Max(largest, tile.Length + 20);
            total += tile.Length + 20;
            tiles++;
        }
        // Checks a grid of every 19th column and 17th row, not every pixel.
        for (int y = 0; y < 1440; y += 17)
        {
            for (int x = 0; x < 2560; x += 19)
                if (source.GetPixel(x, y).ToArgb() != reconstruction.GetPixel(x, y).ToArgb())
                    throw new Exception($"lossless reconstruction failed at {x},{y}");
        }
        return new
        {
            passed = true,
            width = 2560,
            height = 1440,
            tileCount = tiles,
            maxEnvelope = largest,
            totalTransferBytes = total,
            elapsedMs = stopwatch.ElapsedMilliseconds,
            detail = "PNG tile reassembly was pixel-exact at sampled points"
        };
    }
}
