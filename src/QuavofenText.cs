/*
 * Auto-sized right-to-left label with a transparent back colour, so it shows the panel behind it.
 */
namespace IxreVio;

internal sealed class QuavofenText : Label
{
    internal QuavofenText()
    {
        AutoSize = true;
        BackColor = Color.Transparent;
        RightToLeft = RightToLeft.Yes;
    }
}
