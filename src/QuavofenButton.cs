/*
 * Flat button painted as a rounded fill in ActiveColor, switching to HoverColor while the pointer
 * is over it, with centred text in TextColor.
 */
namespace IxreVio;

using System.Drawing.Drawing2D;

/// <summary>
/// Button that draws itself entirely in OnPaint; changing a colour or the radius repaints it.
/// </summary>
internal sealed class QuavofenButton : Button
{
    private Color _activeColor = Color.FromArgb(230, 94, 37), _hoverColor = Color.FromArgb(246, 112, 52), _textColor = Color.White;
    private int _radius = 10;
    private bool _over;

    internal QuavofenButton()
    {
        // With UserPaint and AllPaintingInWmPaint, OnPaint does all the drawing, and double
        // buffering avoids flicker. ResizeRedraw repaints on every size change, and transparent
        // back colour lets the parent show at the rounded corners.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; BackColor = Color.Transparent; Cursor = Cursors.Hand;
    }

    internal Color ActiveColor { get => _activeColor; set { _activeColor = value; Invalidate(); } }
    internal Color HoverColor { get => _hoverColor; set { _hoverColor = value; Invalidate(); } }
    internal Color TextColor { get => _textColor; set { _textColor = value; Invalidate(); } }
    /// <summary>
    /// A negative radius is stored as 0.
    /// </summary>
    internal int Radius { get => _radius; set { _radius = Math.Max(0, value); Invalidate(); } }

    /// <summary>
    /// _over decides between hover and active fill; Invalidate repaints with the new colour.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _over = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Below 2 pixels the path rectangle, one pixel smaller than the control, would be under
        // one pixel wide.
        if (Width < 2 || Height < 2) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var fill = _over && Enabled ? _hoverColor : _activeColor;
        // A disabled button keeps its shape but fades to 45% opacity.
        if (!Enabled) fill = Color.FromArgb(115, fill);
        // The path is one pixel smaller than the control so the antialiased edge stays inside the
        // client area.
        using (var path = QuavofenPanel.RoundedPath(new RectangleF(0, 0, Width - 1f, Height - 1f), _radius))
        using (var brush = new SolidBrush(fill))
            g.FillPath(brush, path);
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        if (RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
        // Disabled text uses alpha 150 of 255, about 59% opacity.
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? _textColor : Color.FromArgb(150, _textColor), flags);
    }
}
