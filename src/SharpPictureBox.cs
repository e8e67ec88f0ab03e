/*
 * Paints its own image so scaling stays sharp: unscaled at the top-left in Normal mode, filling
 * the control in StretchImage mode, and in every other mode fitted with its aspect ratio kept and
 * centered.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IxreVio;

internal sealed class SharpPictureBox : PictureBox
{
    internal SharpPictureBox()
    {
        // UserPaint and AllPaintingInWmPaint send all drawing through OnPaint, and double
        // buffering avoids flicker when the image is replaced often.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.AllPaintingInWmPaint, true);
        UpdateStyles();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Image? image = Image;
        if (image is null)
        {
            e.Graphics.Clear(BackColor);
            return;
        }
        if (SizeMode == PictureBoxSizeMode.Normal)
        {
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.None;
            e.Graphics.DrawImageUnscaled(image, 0, 0);
            return;
        }
        RectangleF destination;
        if (SizeMode == PictureBoxSizeMode.StretchImage)
            destination = new(0, 0, ClientSize.Width, ClientSize.Height);
        else
        {
            // A 1920x1080 image in a 960x600 control gives scale min(0.5, 0.556) = 0.5, so it is
            // drawn at 960x540 with a y offset of 30, and BackColor fills the bars.
            float uniformScale = Math.Min((float)ClientSize.Width / image.Width, (float)ClientSize.Height / image.Height);
            float width = image.Width * uniformScale;
            float height = image.Height * uniformScale;
            destination = new((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
            e.Graphics.Clear(BackColor);
        }
        if (destination.Width <= 0 || destination.Height <= 0)
            return;
        e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
        e.Graphics.SmoothingMode = SmoothingMode.None;
        // Nearest-neighbor keeps pixels crisp when drawing at or above the source size; bicubic is
        // used only when shrinking, where nearest-neighbor would drop detail.
        e.Graphics.InterpolationMode = destination.Width >= image.Width && destination.Height >= image.Height
            ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        e.Graphics.DrawImage(image, destination, new RectangleF(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
    }
}
