/*
 * Builds the prompt that asks the local user about an incoming connection, showing the requesting
 * origin and whether the link is local network or internet. It offers four checkboxes for this
 * session. The allow button closes it with DialogResult.OK and the deny button with Cancel. The
 * Allow* properties expose the checkbox states for the caller to read after that.
 */
using System.Drawing;
using System.Windows.Forms;

namespace IxreVio;

internal sealed class SessionApprovalForm : Form
{
    /// <summary>
    /// Control and clipboard start checked, while file transfer and short reconnect start
    /// unchecked, so a user who only presses Enter grants the first two.
    /// </summary>
    private readonly CheckBox control = new() { Text = "اجازه کنترل موس و صفحه\u200Cکلید", Checked = true, AutoSize = true };
    private readonly CheckBox clipboard = new() { Text = "اشتراک\u200Cگذاری دوطرفه کلیپ\u200Cبورد", Checked = true, AutoSize = true };
    private readonly CheckBox files = new() { Text = "اجازه انتقال فایل", Checked = false, AutoSize = true };
    private readonly CheckBox resume = new() { Text = "اتصال مجدد خودکار همین دستگاه تا ۲ دقیقه پس از قطعی کوتاه", Checked = false, AutoSize = true };
    /// <summary>
    /// Each property reads the live checkbox state, so it reflects whatever the user left ticked
    /// when the dialog closed.
    /// </summary>
    internal bool AllowShortReconnect => resume.Checked;
    internal bool AllowControl => control.Checked;
    internal bool AllowClipboard => clipboard.Checked;
    internal bool AllowFiles => files.Checked;

    internal SessionApprovalForm(string origin, bool lan)
    {
        Text = "درخواست دسترسی به این رایانه";
        ClientSize = new(590, 414);
        // Minimum and maximum size apply to the outer window, including the title bar and borders,
        // so they exceed ClientSize; FixedDialog already stops the user from resizing.
        MinimumSize = new(590, 454);
        MaximumSize = new(730, 500);
        StartPosition = FormStartPosition.CenterScreen;
        // TopMost keeps the request above other windows until it is answered.
        TopMost = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        RightToLeft = RightToLeft.Yes;
        Font = new(FontBook.Family, 11);
        ForeColor = Color.White;
        BackColor = Color.FromArgb(25, 32, 45);
        Label title = new()
        {
            Text = "درخواست اتصال جدید",
            Font = new(FontBook.Family, 16, FontStyle.Bold),
            Width = 545,
            Height = 45,
            Left = 23,
            Top = 16,
            TextAlign = ContentAlignment.MiddleRight
        };
        // AutoEllipsis cuts a long origin string short with an ellipsis rather than letting it
        // spill into the line below.
        Label device = new()
        {
            Text = origin,
            AutoEllipsis = true,
            Font = new(FontBook.Family, 12, FontStyle.Bold),
            Width = 545,
            Height = 39,
            Left = 23,
            Top = 60,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(255, 149, 85)
        };
        Label type = new() { Text = lan ? "نوع ارتباط: شبکه داخلی" : "نوع ارتباط: اینترنت", Width = 545, Height = 31, Left = 23, Top = 96, TextAlign = ContentAlignment.MiddleRight };
        Label permissions = new()
        {
            Text = "مجوزهای این جلسه",
            Font = new(FontBook.Family, 11, FontStyle.Bold),
            Width = 545,
            Height = 31,
            Left = 23,
            Top = 128,
            TextAlign = ContentAlignment.MiddleRight
        };
        control.SetBounds(85, 163, 478, 30);
        clipboard.SetBounds(85, 197, 478, 30);
        files.SetBounds(85, 231, 478, 30);
        resume.SetBounds(30, 269, 535, 44);
        Button allow = new()
        {
            Text = "تأیید اتصال",
            DialogResult = DialogResult.OK,
            Left = 324,
            Top = 335,
            Width = 230,
            Height = 45,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(35, 139, 101),
            ForeColor = Color.White
        };
        Button deny = new()
        {
            Text = "رد درخواست",
            DialogResult = DialogResult.Cancel,
            Left = 32,
            Top = 335,
            Width = 230,
            Height = 45,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(150, 51, 62),
            ForeColor = Color.White
        };
        allow.FlatAppearance.BorderSize = 0;
        deny.FlatAppearance.BorderSize = 0;
        // The checkboxes are fields so the Allow* properties can read them, but they still must be
        // added here to be shown.
        Controls.AddRange(new Control[] { title, device, type, permissions, control, clipboard, files, resume, allow, deny });
        // Enter triggers allow and Escape triggers deny; closing the window any other way leaves
        // the result as something other than OK.
        AcceptButton = allow;
        CancelButton = deny;
    }
}
