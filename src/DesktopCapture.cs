/*
 * Copies the primary screen at its native size, scales it down to at most maxWidth while keeping
 * the aspect ratio, and returns it encoded as JPEG at the given quality.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace IxreVio;

public static class DesktopCapture
{
    public static byte[] Capture(int maxWidth=1152,long quality=55)
    {
        // When no primary screen is reported, a 1280x720 area starting at the origin is captured
        // instead.
        var bounds=Screen.PrimaryScreen?.Bounds??new Rectangle(0,0,1280,720);
        using var bitmap=new Bitmap(bounds.Width,bounds.Height,PixelFormat.Format24bppRgb);
        using(var graphics=Graphics.FromImage(bitmap))graphics.CopyFromScreen(bounds.Left,bounds.Top,0,0,bounds.Size,CopyPixelOperation.SourceCopy);
        // Width is capped but never enlarged. For example, 1920x1080 with maxWidth 1152 gives
        // height 1152*1080/1920 = 648, and Math.Max keeps very wide screens at least 1 pixel high.
        var width=Math.Min(maxWidth,bounds.Width);
        var height=Math.Max(1,(int)(width*(double)bounds.Height/bounds.Width));
        using var output=new Bitmap(width,height,PixelFormat.Format24bppRgb);
        using(var graphics=Graphics.FromImage(output))
        {
            graphics.CompositingQuality=System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode=System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.DrawImage(bitmap,0,0,width,height);
        }
        using var stream=new MemoryStream();
        // First throws if no JPEG encoder is installed.
        var encoder=ImageCodecInfo.GetImageEncoders().First(x=>x.MimeType=="image/jpeg");
        using var parameters=new EncoderParameters(1);
        parameters.Param[0]=new EncoderParameter(Encoder.Quality,quality);
        output.Save(stream,encoder,parameters);
        return stream.ToArray();
    }
}
