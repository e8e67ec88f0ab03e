/*
 * Edits the saved connection preferences. It loads NetworkPreferences and maps the stored Mode and
 * RelayMode strings to dropdown positions. On save it maps the positions back, stores them and
 * closes with OK. The proxy box is editable only while manual proxy is selected, and a failed save
 * keeps the dialog open.
 */
using System.Drawing;

namespace IxreVio;

internal sealed class NetworkSetupForm : Form
{
    private readonly ComboBox mode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox relay = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox proxy = new();
    private readonly Label status = new() { AutoSize = false, ForeColor = Color.FromArgb(251, 190, 130) };

    internal NetworkSetupForm()
    {
        var p = NetworkPreferences.Load();
        Text = "تنظیمات اتصال IxreVio";
        ClientSize = new Size(560, 335); MinimumSize = new(540, 360); MaximumSize = new(720, 380);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        BackColor = Color.FromArgb(25, 32, 45); ForeColor = Color.White; Font = new(FontBook.Family, 11);
        var title = new Label { Text = "مسیر ارتباط با سرور", Left = 24, Top = 14, Width = 510, Height = 36, Font = new(FontBook.Family, 14, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight };
        var modeLabel = new Label { Text = "نوع اتصال", Left = 360, Top = 64, Width = 170, Height = 29, TextAlign = ContentAlignment.MiddleRight };
        mode.SetBounds(24, 66, 315, 32); mode.Items.AddRange(new object[] { "خودکار (پیشنهادی)", "اتصال مستقیم", "پراکسی دستی" });
        // Indexes must match the Items order above: 1 is direct, 2 is manual, and any other stored
        // value, including unknown ones, shows as automatic (0).
        mode.SelectedIndex = p.Mode == "direct" ? 1 : p.Mode == "manual" ? 2 : 0;
        var relayLabel = new Label { Text = "انتخاب مسیر سرور", Left = 360, Top = 111, Width = 170, Height = 29, TextAlign = ContentAlignment.MiddleRight };
        relay.SetBounds(24, 111, 315, 32); relay.Items.AddRange(new object[] { "خودکار (پیشنهادی)", "مسیر ایران", "مسیر جایگزین" });
        // Same mapping for the relay: iran is 1, cloudflare is 2, anything else falls back to
        // automatic.
        relay.SelectedIndex = p.RelayMode == "iran" ? 1 : p.RelayMode == "cloudflare" ? 2 : 0;
        var proxyLabel = new Label { Text = "نشانی پراکسی", Left = 360, Top = 157, Width = 170, Height = 30, TextAlign = ContentAlignment.MiddleRight };
        proxy.SetBounds(24, 158, 315, 32); proxy.PlaceholderText = "http://127.0.0.1:7890"; proxy.RightToLeft = RightToLeft.No; proxy.Text = p.ProxyAddress;
        // Sync runs once here so the proxy box starts in the state that matches the loaded mode,
        // not only after the first change.
        mode.SelectedIndexChanged += (_, _) => Sync(); Sync();
        status.SetBounds(24, 202, 510, 47); status.Text = "تنظیمات فقط روی این رایانه ذخیره می\u200Cشود و شناسه دستگاه را تغییر نمی\u200Cدهد.";
        // DialogResult.None keeps a click from closing the form by itself; the handler closes it
        // only after Save returns without throwing.
        var save = new Button { Text = "ذخیره و بررسی اتصال", Left = 295, Top = 269, Width = 239, Height = 40, DialogResult = DialogResult.None };
        var cancel = new Button { Text = "انصراف", Left = 24, Top = 269, Width = 140, Height = 40, DialogResult = DialogResult.Cancel };
        save.Click += (_, _) => {
            try {
                // Positions map back to the same strings the constructor reads. The proxy text is
                // stored trimmed even while the box is disabled, so leaving manual mode keeps the
                // last typed address.
                var value = new NetworkPreferences {
                    Mode = mode.SelectedIndex == 1 ? "direct" : mode.SelectedIndex == 2 ? "manual" : "auto",
                    RelayMode = relay.SelectedIndex == 1 ? "iran" : relay.SelectedIndex == 2 ? "cloudflare" : "auto",
                    ProxyAddress = proxy.Text.Trim()
                };
                // If Save throws, DialogResult stays unset and the exception message replaces the
                // status text.
                value.Save(); DialogResult = DialogResult.OK; Close();
            } catch (Exception ex) { status.Text = ex.Message; }
        };
        Controls.AddRange(title, modeLabel, mode, relayLabel, relay, proxyLabel, proxy, status, save, cancel);
        CancelButton = cancel;
    }

    private void Sync() => proxy.Enabled = mode.SelectedIndex == 2;
}
