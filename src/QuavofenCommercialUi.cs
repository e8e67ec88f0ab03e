namespace IxreVio;

using System.Diagnostics;
using System.ComponentModel;
using System.IO;

internal static class QuavofenCommercialUi
{
    /// <summary>
    /// The scrollbar and the scroll container also read this palette.
    /// </summary>
    internal static readonly Color Background = Color.FromArgb(17, 23, 33), Surface = Color.FromArgb(28, 37, 51), Border = Color.FromArgb(60, 73, 93);
    internal static readonly Color Text = Color.FromArgb(240, 243, 249), Muted = Color.FromArgb(161, 174, 192), Accent = Color.FromArgb(253, 103, 43);
    /// <summary>
    /// Holds the forms already styled. An entry is removed when its form closes.
    /// </summary>
    private static readonly HashSet<Form> Applied = [];
    internal static void Apply(Form main)
    {
        // A disposed form is skipped. A second call on the same open form returns here, so
        // handlers are not attached twice.
        if (main.IsDisposed || Applied.Contains(main))
            return;

        Applied.Add(main);
        main.FormClosed += (_, _) => Applied.Remove(main);
        SetApplicationIcon(main);
        // Typography runs before the footer exists, so it walks only the form's own controls; the
        // footer sets its own fonts.
        UnifyTypography(main.Controls);
        RemoveRedundantViewerNavigation(main.Controls);
        CollapseActivityArea(main.Controls);
        InstallCommercialFooter(main);
    }

    private static void UnifyTypography(Control.ControlCollection children)
    {
        foreach (Control child in children)
        {
            // Only the family changes and size and style are kept, so a 10pt bold label stays 10pt
            // bold in FontBook.Family. The three named inputs and Segoe UI Symbol text are left
            // alone, and controls already in the family get no new Font.
            if ((child is Label or TextBoxBase or Button or ComboBox or CheckBox or NumericUpDown)
                && child.Name is not ("LanIpPortInput" or "LanPortNumeric" or "NetworkProxyIpPort")
                && !child.Font.Name.Equals("Segoe UI Symbol", StringComparison.OrdinalIgnoreCase)
                && child.Font.FontFamily.Name != FontBook.Family.Name)
                child.Font = new(FontBook.Family, child.Font.Size, child.Font.Style);
            // Labels placed directly on a QuavofenPanel, except QuavofenText, show the panel's background
            // through a transparent back colour.
            if (child is Label { Parent: QuavofenPanel } panelLabel and not QuavofenText)
                panelLabel.BackColor = Color.Transparent;
            if (child.HasChildren)
                UnifyTypography(child.Controls);
        }
    }

    private static void SetApplicationIcon(Form form)
    {
        try
        {
            using var iconStream = typeof(QuavofenCommercialUi).Assembly
                .GetManifestResourceStream("IxreVio.Assets.IxreVio.ico");
            if (iconStream is null)
                return;
            using var branded = new Icon(iconStream);
            // A clone is assigned because the loaded icon is disposed at the end of the using
            // scope. A missing resource or an unreadable icon leaves the existing icon in place.
            form.Icon = (Icon)branded.Clone();
        }
        catch (ArgumentException)
        {
        }
        catch (IOException)
        {
        }
    }

    private static void RemoveRedundantViewerNavigation(Control.ControlCollection items)
    {
        foreach (Control control in items.Cast<Control>().ToArray())
        {
            // Buttons and link labels whose trimmed text equals the label are hidden but stay in
            // the tree; a null Text counts as empty.
            if (control is Button or LinkLabel && (control.Text ?? string.Empty).Trim() == "دسکتاپ از راه دور")
                control.Visible = false;
            // Menu entries are not controls, so each MenuStrip's items are walked separately.
            if (control is MenuStrip main)
                foreach (ToolStripItem item in main.Items)
                    HideMenuIfRedundant(item);
            if (control.HasChildren)
                RemoveRedundantViewerNavigation(control.Controls);
        }
    }

    private static void HideMenuIfRedundant(ToolStripItem item)
    {
        if ((item.Text ?? string.Empty).Trim() == "دسکتاپ از راه دور")
            item.Visible = false;
        // Submenus are searched to any depth, and the children of a hidden entry are still
        // checked.
        if (item is ToolStripDropDownItem parent)
            foreach (ToolStripItem child in parent.DropDownItems)
                HideMenuIfRedundant(child);
    }

    private static void CollapseActivityArea(Control.ControlCollection controls)
    {
        foreach (Control control in controls)
        {
            if (control is GroupBox activity && activity.Text.Contains("گزارش فعالیت", StringComparison.Ordinal)
                && activity.Dock != DockStyle.Fill)
            {
                // A zero width in MinimumSize and MaximumSize leaves width free, so only height is
                // bound to 70–128. The height is then capped at 110: a 300-pixel box becomes 110
                // and a 90-pixel box keeps 90.
                activity.MinimumSize = new(0, 70);
                activity.MaximumSize = new(0, 128);
                activity.Height = Math.Min(activity.Height, 110);
                activity.Padding = new(7);
            }
            if (control.HasChildren)
                CollapseActivityArea(control.Controls);
        }
    }

    /// <summary>
    /// Each entry holds a title, an https target and the name of an embedded PNG under
    /// IxreVio.Assets.Icons.
    /// </summary>
    private static readonly (string Title, string Url, string Icon)[] Contacts =
    [
        ("تلگرام", "https://t.me/taltavik", "telegram"),
        ("واتس\u200Cاپ", "https://wa.me/taltavik", "whatsapp"),
        ("اینستاگرام", "https://www.instagram.com/taltavik.ir/", "instagram"),
        ("لینکدین", "https://www.linkedin.com/in/taltavik/", "linkedin"),
        ("گیت\u200Cهاب", "https://github.com/taltavik", "github"),
        ("وب\u200Cسایت", "https://taltavik.example/", "globe")];

    private static void InstallCommercialFooter(Form form)
    {
        // The search covers all descendants, so an existing footer with this name stops a second
        // install.
        if (form.Controls.Find("QuavofenCommercialFooter", true).Length > 0)
            return;
        Label copyright;

        Panel bar = new()
        {
            Name = "QuavofenCommercialFooter", Dock = DockStyle.Bottom, Height = 34, BackColor = Surface
        };
        copyright = new()
        {
            Text = "© 2026 taltavik.example · تمامی حقوق محفوظ است",
            ForeColor = Muted, AutoSize = false, Width = 292, Height = 28,
            TextAlign = ContentAlignment.MiddleRight, Font = new(FontBook.Family, 9)
        };
        bar.Controls.Add(copyright);

        Button support = new()
        {
            Text = "پشتیبانی", Width = 91, Height = 26, FlatStyle = FlatStyle.Flat,
            BackColor = Surface, ForeColor = Text, Cursor = Cursors.Hand, Font = new(FontBook.Family, 9)
        };
        support.FlatAppearance.BorderSize = 0;
        support.Click += (_, _) =>
        {
            using QuavofenSupportDialog dialog = new();
            dialog.ShowDialog(form);
        };
        bar.Controls.Add(support);

        List<Button> icons = [];
        ToolTip tooltips = new();
        foreach (var contact in Contacts)
        {
            Button button = new()
            {
                Width = 28, Height = 27, FlatStyle = FlatStyle.Flat,
                BackColor = Surface, ForeColor = Text, Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.Image = LoadIcon(contact.Icon);
            // When no image loads, a bullet keeps the button visible and clickable.
            button.Text = button.Image is null ? "•" : "";
            tooltips.SetToolTip(button, contact.Title);
            string target = contact.Url;
            button.Click += (_, _) => OpenUrl(target);
            icons.Add(button);
            bar.Controls.Add(button);
        }
        form.Controls.Add(bar);
        bar.BringToFront();
        void Reflow()
        {
            copyright.SetBounds(Math.Max(5, bar.Width - 309), 3, Math.Min(292, bar.Width - 10), 28);
            support.SetBounds(9, 4, 91, 26);
            int x = 105;
            foreach (Button icon in icons)
            {
                icon.SetBounds(x, 3, 28, 27);
                icon.Visible = x + 32 < copyright.Left - 4;
                x += 31;
            }
        }
        bar.Resize += (_, _) => Reflow();
        Reflow();
        // KeyPreview lets the form see F9 before the focused control; Handled is set after the
        // modal dialog closes.
        form.KeyPreview = true;
        form.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.F9)
                return;
            using QuavofenSupportDialog dialog = new();
            dialog.ShowDialog(form);
            e.Handled = true;
        };
        form.FormClosed += (_, _) => tooltips.Dispose();
    }

    internal static Image? LoadIcon(string name)
    {
        try
        {
            using var stream = typeof(QuavofenCommercialUi).Assembly
                .GetManifestResourceStream("IxreVio.Assets.Icons." + name + ".png");
            if (stream is null)
                return null;
            using var source = new Bitmap(stream);
            // The image is scaled to 17×17. A missing resource or any load failure returns null,
            // which callers must handle.
            return new Bitmap(source, new(17, 17));
        }
        catch
        {
            return null;
        }
    }

    internal static void OpenUrl(string url)
    {
        // Anything that is not an absolute https URI is ignored without feedback.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            return;
        try
        {
            // Shell execution passes the URI to the system's default handler. A launch failure
            // shows a message instead of throwing.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            MessageBox.Show("امکان بازکردن مرورگر وجود ندارد.");
        }
    }

    internal sealed class QuavofenSupportDialog : Form
    {
        internal QuavofenSupportDialog()
        {
            Text = "پشتیبانی و حقوق نرم\u200Cافزار"; RightToLeft = RightToLeft.Yes;
            BackColor = Background; ForeColor = QuavofenCommercialUi.Text; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
            ClientSize = new(500, 355);
            Controls.Add(new Label
            {
                Text = "ارتباط با پشتیبانی IxreVio", Font = new("Tahoma", 11, FontStyle.Bold), ForeColor = QuavofenCommercialUi.Text,
                Left = 15, Top = 14, Width = 465, Height = 33, TextAlign = ContentAlignment.MiddleCenter
            });
            int index = 0;
            foreach (var contact in Contacts)
            {
                // Contacts are laid out two per row: index 3 gives row 1, column 1, so Left 255
                // and Top 127. Six contacts end at Top 241, above the notice at 283.
                int row = index / 2, column = index % 2;
                Button item = new()
                {
                    Text = contact.Title + " · " + new Uri(contact.Url).Host,
                    Left = 17 + column * 238, Top = 62 + row * 65, Width = 225, Height = 49, FlatStyle = FlatStyle.Flat,
                    BackColor = Surface, ForeColor = QuavofenCommercialUi.Text, Cursor = Cursors.Hand
                };
                item.FlatAppearance.BorderColor = Border;
                item.Image = LoadIcon(contact.Icon);
                item.ImageAlign = ContentAlignment.MiddleRight;
                item.TextImageRelation = TextImageRelation.ImageBeforeText;
                string url = contact.Url;
                item.Click += (_, _) => OpenUrl(url);
                Controls.Add(item);
                index++;
            }
            Controls.Add(new Label
            {
                Text = "© IxreVio — تمامی حقوق مادی و معنوی متعلق به taltavik.example است.",
                Top = 283, Left = 20, Width = 460, Height = 42,
                TextAlign = ContentAlignment.MiddleCenter, ForeColor = Muted
            });
        }
    }
}
