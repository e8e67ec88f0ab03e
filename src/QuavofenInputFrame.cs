/*
 * Rounded frame around a borderless text box; the stroke turns orange while the box has focus.
 * compact uses a smaller radius and inner margin, for short fields such as the history search.
 */
namespace IxreVio;

using System.Drawing.Drawing2D;

internal sealed class QuavofenInputFrame : Panel
{
    private readonly TextBox _box;
    private readonly bool _compact;

    internal QuavofenInputFrame(TextBox box, bool compact)
    {
        _box = box; _compact = compact;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent; Cursor = Cursors.IBeam;
        box.BorderStyle = BorderStyle.None;
        Controls.Add(box);
        box.Enter += (_, _) => Invalidate(); box.Leave += (_, _) => Invalidate();
        Click += (_, _) => box.Focus();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        int pad = _compact ? 8 : 14, h = Math.Max(1, Math.Min(Height - 4, _box.PreferredHeight));
        _box.SetBounds(pad, (Height - h) / 2, Math.Max(10, Width - pad * 2), h);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width > 2 && Height > 2)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = QuavofenPanel.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 2f, Height - 2f), _compact ? 9 : 12);
            using (var fill = new SolidBrush(_box.BackColor)) e.Graphics.FillPath(fill, path);
            using var pen = new Pen(_box.Focused ? Color.FromArgb(255, 133, 77) : Color.FromArgb(62, 72, 90), _box.Focused ? 1.6f : 1f);
            e.Graphics.DrawPath(pen, path);
        }
        base.OnPaint(e);
    }
}
