/*
 * Shows a small modal password prompt centered on its owner and returns the typed text on OK, or
 * null when cancelled.
 */
using System.Drawing;
using System.Windows.Forms;

namespace IxreVio;

internal static class PasswordDialog
{
    internal static string? Prompt(string heading, string description, Form owner)
    {
        using Form form = new()
        {
            Text = heading,
            Width = 510,
            Height = 220,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            Font = new(FontBook.Family, 11),
            RightToLeft = RightToLeft.Yes,
            BackColor = Color.FromArgb(27, 32, 43),
            ForeColor = Color.White
        };
        Label label = new() { Text = description, AutoSize = false, Width = 452, Height = 42, Left = 22, Top = 14, TextAlign = ContentAlignment.MiddleRight };
        // UseSystemPasswordChar masks the entry; the text is returned as typed, so it may be empty
        // or shorter than any rule the caller applies.
        TextBox input = new() { Width = 444, Top = 65, Left = 22, UseSystemPasswordChar = true, Font = new("Segoe UI", 12) };
        Button ok = new() { Text = "تأیید", Width = 115, Left = 351, Top = 111, Height = 35, DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "انصراف", Width = 115, Left = 228, Top = 111, Height = 35, DialogResult = DialogResult.Cancel };
        form.Controls.AddRange(new Control[] { label, input, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Enter and Escape map to OK and cancel, and closing via the title bar also gives a non-OK
        // result and null. input.Text is read before the using block disposes the form.
        return form.ShowDialog(owner) == DialogResult.OK ? input.Text : null;
    }
}
