/*
 * Captures the primary screen as a 24-bit bitmap scaled to a requested width, finds the rectangle
 * where it differs from an earlier capture, and encodes that region or a whole frame as PNG or
 * JPEG within byte limits. The members hold no state. The caller keeps the previous bitmap and
 * passes it with the new one to DirtyBounds, then hands the resulting rectangle to Patch or
 * EncodeRegion, or a whole frame to Key. DirtyBounds treats a size change as a change of the whole
 * frame.
 */
using System.Runtime.InteropServices;

namespace IxreVio;

internal static class DeltaCapture
{
    internal static Bitmap Snapshot(int requestedWidth)
    {
        // Without a primary screen, a 1280x720 area at the origin is captured.
        Rectangle bounds = Screen.PrimaryScreen?.Bounds ?? new(0, 0, 1280, 720);
        // Width is clamped between 480 and the screen width, and height keeps the screen's aspect
        // ratio. On a 1920x1080 screen, asking for 1280 gives 1280x720, while asking for 4000
        // gives 1920x1080 with no resize.
        int width = Math.Clamp(requestedWidth, 480, Math.Max(480, bounds.Width));
        int height = Math.Max(1, (int)Math.Round(bounds.Height * (width / (double)bounds.Width)));
        using Bitmap raw = new(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (Graphics graphics = Graphics.FromImage(raw)) graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
        // A clone is returned because raw is disposed when the method returns.
        if (width == bounds.Width && height == bounds.Height) return (Bitmap)raw.Clone();
        Bitmap resized = new(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using Graphics dest = Graphics.FromImage(resized);
        dest.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        dest.DrawImage(raw, 0, 0, width, height);
        return resized;
    }

    internal static Rectangle DirtyBounds(Bitmap last, Bitmap current)
    {
        // The same object means nothing changed. A missing previous frame or a size change marks
        // the whole frame dirty.
        if (ReferenceEquals(last, current)) return Rectangle.Empty;
        if (last == null || last.Width != current.Width || last.Height != current.Height) return new(0, 0, current.Width, current.Height);
        Rectangle all = new(0, 0, current.Width, current.Height);
        var a = last.LockBits(all, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        var b = current.LockBits(all, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        // Only every fourth pixel of every fourth row is compared, which keeps the scan cheap but
        // can miss changes that lie between sampled points.
        int minX = current.Width, minY = current.Height, maxX = -1, maxY = -1, step = 4;
        try
        {
            for (int y = 0; y < current.Height; y += step)
            {
                IntPtr pa = IntPtr.Add(a.Scan0, y * a.Stride), pb = IntPtr.Add(b.Scan0, y * b.Stride);
                for (int x = 0; x < current.Width; x += step)
                {
                    // Each pixel is three bytes, so i is its byte offset within the row. diff sums
                    // the absolute differences of the three channels, and a total of 10 or less is
                    // treated as no change.
                    int i = x * 3, diff = Math.Abs(Marshal.ReadByte(pa, i) - Marshal.ReadByte(pb, i)) + Math.Abs(Marshal.ReadByte(pa, i + 1) - Marshal.ReadByte(pb, i + 1)) + Math.Abs(Marshal.ReadByte(pa, i + 2) - Marshal.ReadByte(pb, i + 2));
                    if (diff <= 10) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
        }
        finally { last.UnlockBits(a); current.UnlockBits(b); }
        if (maxX < 0) return Rectangle.Empty;
        // The sampled box is grown by the step to cover unsampled pixels and by 24 pixels of
        // padding, then clamped to the frame. One change at (100, 40) in a 1280x720 frame gives
        // left 76, top 16, right 128 and bottom 68.
        int pad = 24, left = Math.Max(0, minX - pad), top = Math.Max(0, minY - pad), right = Math.Min(current.Width, maxX + step + pad), bottom = Math.Min(current.Height, maxY + step + pad);
        return Rectangle.FromLTRB(left, top, right, bottom);
    }

    internal static byte[] Jpeg(Bitmap bitmap, long quality)
    {
        using MemoryStream stream = new();
        // The installed JPEG encoder is picked by MIME type; First throws if none is present.
        System.Drawing.Imaging.ImageCodecInfo encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
        using System.Drawing.Imaging.EncoderParameters parameters = new(1);
        parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        bitmap.Save(stream, encoder, parameters);
        return stream.ToArray();
    }
    internal static byte[] Patch(Bitmap snapshot, Rectangle rect, int quality)
    {
        using Bitmap crop = snapshot.Clone(rect, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        // Regions under 550,000 pixels try PNG first and keep it only if it is under 222,000
        // bytes. Otherwise JPEG is used, with quality clamped to 40–90.
        if (rect.Width * rect.Height < 550_000)
        {
            using MemoryStream png = new();
            crop.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            if (png.Length < 222_000) return png.ToArray();
        }
        return Jpeg(crop, Math.Clamp(quality, 40, 90));
    }

    /// <summary>Encodes only the supplied region.</summary>
    internal static byte[] EncodeRegion(Bitmap snapshot, Rectangle rect, int maxBytes, int quality, bool preferLossless)
    {
        using Bitmap crop = snapshot.Clone(rect, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        // With preferLossless there is no JPEG fallback: the PNG is returned only if it fits, and
        // an empty array otherwise. Every size check in this method leaves 20 bytes of room below
        // maxBytes.
        if (preferLossless)
        {
            using MemoryStream exactPng = new();
            crop.Save(exactPng, System.Drawing.Imaging.ImageFormat.Png);
            return exactPng.Length + 20 <= maxBytes ? exactPng.ToArray() : [];
        }
        using (MemoryStream png = new())
        {
            crop.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            // Lossy mode still prefers PNG, but only for regions under 450,000 pixels.
            if (png.Length + 20 <= maxBytes && rect.Width * rect.Height < 450_000) return png.ToArray();
        }
        byte[] jpeg = Jpeg(crop, Math.Clamp(quality, 55, 95));
        if (jpeg.Length + 20 <= maxBytes) return jpeg;
        // If the first JPEG is too large, these fixed qualities are tried in order. An empty array
        // tells the caller that nothing fit.
        foreach (int q in new[] { 85, 75, 65, 55 })
        {
            jpeg = Jpeg(crop, q);
            if (jpeg.Length + 20 <= maxBytes) return jpeg;
        }
        return [];
    }

    /// <summary>Large key frames (for example the whole desktop) use JPEG so they
    /// cannot stall on PNG encoding/transfer.</summary>
    internal static byte[] Key(Bitmap bitmap, int quality)
    {
        using (MemoryStream png = new())
        {
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            if (png.Length < 222_000) return png.ToArray();
        }
        byte[] frame = Jpeg(bitmap, quality);
        // Quality steps down by 12 until the frame is under 222,000 bytes or quality would fall
        // below 22, so quality 70 tries 58, 46, 34 and 22. The last frame is returned even if it
        // is still over the limit.
        for (int q = quality - 12; frame.Length > 222_000 && q >= 22; q -= 12) frame = Jpeg(bitmap, q);
        return frame;
    }
}
