/*
 * Scrolls one content control vertically inside a fill-docked panel by setting the content's Top
 * to minus the slim scrollbar's Value. Relayout sizes the content to the panel width and passes
 * the heights to the scrollbar whenever the panel or the content resizes. Wheel events from the
 * content and its descendants drive the same Value.
 */
namespace IxreVio;

internal sealed class QuavofenScrollContainer : UserControl
{
    private readonly Panel _viewport;
    private readonly QuavofenSlimScrollBar _scroll;
    private Control? _content;

    internal QuavofenScrollContainer()
    {
        _viewport = new() { Dock = DockStyle.Fill, AutoScroll = false, BackColor = QuavofenCommercialUi.Background };
        _scroll = new() { Dock = DockStyle.Right };
        BackColor = QuavofenCommercialUi.Background;
        Controls.Add(_viewport); Controls.Add(_scroll);
        _scroll.ValueChanged += (_, _) => { if (_content is not null) _content.Top = -_scroll.Value; };
        _viewport.Resize += (_, _) => Relayout();
        _viewport.MouseWheel += ScrollWheel;
        _scroll.MouseWheel += ScrollWheel;
    }
    /// <summary>
    /// Moves 64 pixels per event; the scrollbar clamps the result. The event is marked handled so
    /// hooked ancestors do not scroll again for the same notch.
    /// </summary>
    private void ScrollWheel(object? sender, MouseEventArgs e) { _scroll.Value -= Math.Sign(e.Delta) * 64; if (e is HandledMouseEventArgs h) h.Handled = true; }
    internal void SetContent(Control content)
    {
        // Earlier content is removed from the panel and disposed. Docking is turned off so the new
        // content's Top can move freely.
        _viewport.Controls.Clear(); _content?.Dispose(); _content = content; content.Dock = DockStyle.None; content.Left = 0; content.Top = 0;
        _viewport.Controls.Add(content); content.SizeChanged += (_, _) => Relayout(); AttachWheel(content); Relayout();
    }
    private void AttachWheel(Control root)
    {
        // Text boxes, combo boxes and numeric up-downs keep the wheel for themselves. Controls
        // added later are hooked through ControlAdded.
        if (root is not TextBoxBase and not ComboBox and not NumericUpDown)
            root.MouseWheel += ScrollWheel;
        root.ControlAdded += (_, e) => { if (e.Control is not null) AttachWheel(e.Control); };
        foreach (Control child in root.Controls)
            AttachWheel(child);
    }
    private void Relayout()
    {
        if (_content is null)
            return;
        _content.Width = _viewport.ClientSize.Width;
        int height = Math.Max(_content.Height, _content.PreferredSize.Height);
        _scroll.SetMetrics(height, _viewport.ClientSize.Height);
        // When the content fits the bar is hidden, and the clamped Value of 0 puts the content
        // back at the top.
        _scroll.Visible = height > _viewport.ClientSize.Height;
        _content.Top = -_scroll.Value;
    }
}
