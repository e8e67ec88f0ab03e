/*
 * Tab control whose tab strip is hidden; pages are switched by setting SelectedIndex. The display
 * rectangle is the whole client area, which also holds under Mono where TCM_ADJUSTRECT never comes.
 */
namespace IxreVio;

internal sealed class TablessControl : TabControl
{
    internal TablessControl()
    {
        Appearance = TabAppearance.Buttons; ItemSize = new Size(0, 1); SizeMode = TabSizeMode.Fixed;
    }

    public override Rectangle DisplayRectangle => ClientRectangle;

    protected override void WndProc(ref Message m)
    {
        // TCM_ADJUSTRECT: answering without changing the rectangle removes the strip and border.
        if (m.Msg == 0x1328 && !DesignMode) { m.Result = (IntPtr)1; return; }
        base.WndProc(ref m);
    }
}
