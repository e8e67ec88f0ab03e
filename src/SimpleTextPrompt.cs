/*
 * Small modal dialog with one text box; returns the trimmed text on OK, or null when cancelled.
 */
namespace IxreVio;

internal static class SimpleTextPrompt
{
    internal static string? Ask(string title, string initial, IWin32Window owner)
    {
        using Form form = new()
        {
            Text = title, Width = 430, Height = 175, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            Font = new(FontBook.Family, 11), RightToLeft = RightToLeft.Yes,
            BackColor = Color.FromArgb(27, 32, 43), ForeColor = Color.White
        };
        TextBox input = new() { Text = initial ?? "", Left = 20, Top = 22, Width = 374 };
        Button ok = new() { Text = "تأیید", Width = 110, Height = 35, Left = 284, Top = 72, DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "انصراف", Width = 110, Height = 35, Left = 166, Top = 72, DialogResult = DialogResult.Cancel };
        form.Controls.AddRange(new Control[] { input, ok, cancel });
        form.AcceptButton = ok; form.CancelButton = cancel;
        form.Shown += (_, _) => { input.Focus(); input.SelectAll(); };
        return form.ShowDialog(owner) == DialogResult.OK ? input.Text.Trim() : null;
    }
}
