/*
 * Builds a right-to-left settings window in which a column of buttons, one per supplied section,
 * swaps that section's newly created controls into a scrolling page and highlights the pressed
 * button. The first section opens when the window is first shown. A separate one-time hook
 * re-applies the shared look, each time the application goes idle, to any open form whose type is
 * named MainForm.
 */
namespace IxreVio;

internal sealed class QuavofenCompactSettingsDialog : Form
{
    private readonly FlowLayoutPanel _navigation = new()
    {
        Dock = DockStyle.Right, Width = 163, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, BackColor = QuavofenCommercialUi.Surface, Padding = new(7)
    };
    private readonly QuavofenScrollContainer _page = new() { Dock = DockStyle.Fill };

    internal QuavofenCompactSettingsDialog(IReadOnlyList<QuavofenSettingsSection> sections)
    {
        // A null or empty list is rejected here, so the rest of the constructor can rely on at
        // least one section button existing.
        if (sections == null || sections.Count == 0) throw new ArgumentException("Bind real settings sections before opening the dialog", nameof(sections));
        Text = "تنظیمات IxreVio";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new(650, 470);
        Size = new(830, 600);
        Font = new("Tahoma", 9F);
        RightToLeft = RightToLeft.Yes;
        BackColor = QuavofenCommercialUi.Background;
        ForeColor = QuavofenCommercialUi.Text;
        // The filling page is added before the docked navigation column so that docking places the
        // column along the right edge first and the page takes only the space that remains.
        Controls.Add(_page);
        Controls.Add(_navigation);
        foreach (var section in sections)
        {
            Button button = new()
            {
                Width = 141,
                Height = 38,
                Text = section.Title,
                FlatStyle = FlatStyle.Flat,
                BackColor = QuavofenCommercialUi.Surface,
                ForeColor = QuavofenCommercialUi.Text,
                Margin = new(2, 2, 2, 3),
                TextAlign = ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = QuavofenCommercialUi.Border;
            button.Click += (_, _) =>
            {
                // CreateControls is called again on every click rather than reusing an earlier
                // result.
                _page.SetContent(section.CreateControls());
                foreach (Control item in _navigation.Controls) item.BackColor = item == button ? Color.FromArgb(75, 49, 37) : QuavofenCommercialUi.Surface;
            };
            _navigation.Controls.Add(button);
        }
        if (_navigation.Controls.Count > 0 && _navigation.Controls[0] is Button first) Shown += (_, _) => first.PerformClick();
    }
}

internal static class QuavofenCommercialUiBootstrap
{
    private static bool _installed;

    internal static void Install()
    {
        // The flag means only the first Install call attaches the Idle handler; later calls do
        // nothing.
        if (_installed) return;
        _installed = true;
        Application.Idle += (_, _) =>
        {
            foreach (Form item in Application.OpenForms)
                if (item.GetType().Name == "MainForm") QuavofenCommercialUi.Apply(item);
        };
    }
}
