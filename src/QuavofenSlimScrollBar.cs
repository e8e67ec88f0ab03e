/*
 * Draws a narrow vertical scrollbar and turns mouse drags, wheel events and arrow, page, Home and
 * End keys into a Value clamped between 0 and content height minus viewport height. SetMetrics
 * supplies the two heights. The Thumb rectangle maps Value to pixels and SetFromPointer maps
 * pixels back, so painting and dragging share one geometry. ValueChanged fires only when the
 * clamped value actually changes.
 */
namespace IxreVio;

using System.ComponentModel;

internal sealed class QuavofenSlimScrollBar : Control
{
    /// <summary>
    /// Both heights are kept at 1 or more, so the ratios below never divide by zero.
    /// </summary>
    private int _contentHeight = 1, _value, _viewportHeight = 1;
    private bool _dragging;
    private int _dragOffset;

    internal QuavofenSlimScrollBar()
    {
        Width = 9;
        MinimumSize = new(8, 24);
        TabStop = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    internal event EventHandler? ValueChanged;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int Value { get => _value; set { int next = Math.Clamp(value, 0, Math.Max(0, _contentHeight - _viewportHeight)); if (_value == next) return; _value = next; Invalidate(); ValueChanged?.Invoke(this, EventArgs.Empty); } }
    internal void SetMetrics(int contentHeight, int viewportHeight)
    {
        // Reassigning Value reclamps it: a value of 550, with content cut to 500 and a viewport of
        // 400, becomes 100 and raises ValueChanged.
        _contentHeight = Math.Max(1, contentHeight); _viewportHeight = Math.Max(1, viewportHeight); Value = _value; Invalidate();
    }

    private Rectangle Thumb
    {
        get
        {
            // When everything fits, the thumb fills the whole bar.
            if (_contentHeight <= _viewportHeight)
                return new(0, 0, Width, Height);
            // Thumb height follows the visible share, at least 28 and no taller than the bar. A
            // bar of height 200 with viewport 400 and content 1000 gives a thumb of 80 and travel
            // of 120, so value 300 puts its top at 60. Long arithmetic keeps the products from
            // overflowing.
            int height = Math.Max(1, Math.Min(Height, Math.Max(28, (int)((long)Height * _viewportHeight / _contentHeight))));
            int travel = Math.Max(0, Height - height), top = (int)((long)_value * travel / Math.Max(1, _contentHeight - _viewportHeight));
            return new(1, top, Math.Max(1, Width - 2), height);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using SolidBrush track = new(Color.FromArgb(25, 35, 48)), thumb = new(_dragging ? QuavofenCommercialUi.Accent : Color.FromArgb(108, 126, 149));
        e.Graphics.FillRectangle(track, ClientRectangle);
        using System.Drawing.Drawing2D.GraphicsPath path = new();
        // Corner arcs are at most 7 pixels and shrink on a small thumb.
        Rectangle r = Thumb; int rd = Math.Min(r.Width, 7);
        path.AddArc(r.X, r.Y, rd, Math.Min(r.Height, 7), 180, 90);
        path.AddArc(r.Right - rd, r.Y, rd, Math.Min(r.Height, 7), 270, 90);
        path.AddArc(r.Right - rd, r.Bottom - Math.Min(r.Height, 7), rd, Math.Min(r.Height, 7), 0, 90);
        path.AddArc(r.X, r.Bottom - Math.Min(r.Height, 7), rd, Math.Min(r.Height, 7), 90, 90); path.CloseFigure();
        e.Graphics.FillPath(thumb, path);
    }
    /// <summary>
    /// Grabbing the thumb keeps the pointer's offset inside it. A click on the track centres the
    /// thumb on the pointer and jumps there at once. Capture keeps mouse moves arriving after the
    /// pointer leaves the bar.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return; Focus(); _dragging = true; Rectangle thumbRectangle = Thumb; _dragOffset = thumbRectangle.Contains(e.Location) ? e.Y - thumbRectangle.Top : thumbRectangle.Height / 2; Capture = true; SetFromPointer(e.Y); }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (_dragging) SetFromPointer(e.Y); }
    protected override void OnMouseUp(MouseEventArgs e) { _dragging = false; Capture = false; Invalidate(); base.OnMouseUp(e); }
    /// <summary>
    /// Moves 58 pixels per event in the wheel's direction, whatever the size of the delta.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { Value -= Math.Sign(e.Delta) * 58; base.OnMouseWheel(e); }
    protected override bool IsInputKey(Keys keyData)
    {
        Keys key = keyData & Keys.KeyCode;
        // Marking these as input keys sends them to OnKeyDown instead of dialog navigation.
        return key is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End || base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Up: Value -= 35; break;
            case Keys.Down: Value += 35; break;
            case Keys.PageUp: Value -= _viewportHeight; break;
            case Keys.PageDown: Value += _viewportHeight; break;
            case Keys.Home: Value = 0; break;
            // The setter clamps, so End gives 0 when the content fits.
            case Keys.End: Value = _contentHeight - _viewportHeight; break;
            default: base.OnKeyDown(e); return;
        }
        e.Handled = true;
    }
    private void SetFromPointer(int y)
    {
        Rectangle thumb = Thumb;
        int travel = Math.Max(1, Height - thumb.Height);
        int top = Math.Clamp(y - _dragOffset, 0, travel);
        // This reverses Thumb's mapping: with travel 120 and range 600, a top of 60 gives value
        // 300.
        Value = (int)((long)top * Math.Max(0, _contentHeight - _viewportHeight) / travel);
    }
}
