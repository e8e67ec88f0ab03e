/*
 * Lays out the home screen from the canvas width. The hero, the two cards, the recent-history
 * cards, any LAN quick panels and the activity card are placed top to bottom, and the canvas
 * height is then set to fit them. Resize and change events lead into ArrangeHome. Copying the
 * device ID checks its ten-digit form and tries the clipboard; if the clipboard is locked, a
 * dialog shows the ID already selected for manual copying.
 */
namespace IxreVio;

using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public sealed partial class MainForm : Form
{
    private sealed partial class HomeLayout
    {
        internal void ArrangeHome()
        {
            // The working width is the canvas less 24 pixels of margin, and never less than 430.
            int width = Math.Max(430, canvas.ClientSize.Width - 24);
            int left = 12;
            hero.SetBounds(left, 10, width, 108);
            arrangeHero();
            // Below 720 the cards stack, own at 132 and connect at 359; otherwise a width of 1000
            // gives half = 494, with connect at left 12 and own at 518.
            bool stacked = width < 720;
            int gap = 12;
            int half = (width - gap) / 2;
            int cardsTop = 132;
            if (stacked)
            {
                own.SetBounds(left, cardsTop, width, 215);
                connect.SetBounds(left, cardsTop + 227, width, 215);
            }
            else
            {
                connect.SetBounds(left, cardsTop, half, 215);
                own.SetBounds(left + half + gap, cardsTop, half, 215);
            }
            idFrame.SetBounds(17, 78, own.Width - 34, 58);
            owner.publicIdLabel.SetBounds(6, 5, idFrame.Width - 12, 47);
            copy.SetBounds(Math.Max(12, own.Width - 153), 146, 137, 34);
            shareNote.Location = new Point(Math.Max(12, own.Width - shareNote.Width - 17), 185);
            remoteField.SetBounds(16, 83, connect.Width - 32, 51);
            connectButton.SetBounds(16, 144, connect.Width - 32, 39);
            connectNote.Location = new Point(Math.Max(12, connect.Width - connectNote.Width - 17), 187);
            bottom.Visible = false;

            // The recent section starts 27 below the stacked cards (574 + 27 = 601) or 19 below
            // the side-by-side row (347 + 19 = 366).
            int recentTop = stacked ? cardsTop + 469 : cardsTop + 234;
            Control? heading = canvas.Controls.Find("RecentHeading", false).FirstOrDefault();
            if (owner.historySearch != null)
            {
                // The search box is a third of the width held between 160 and 235, so 600 gives
                // 200; the heading starts 20 past it and takes the rest, at least 120.
                int searchWidth = Math.Min(235, Math.Max(160, width / 3));
                owner.historySearchFrame?.SetBounds(left + 4, recentTop + 4, searchWidth, 36);
                owner.historySearchFrame?.BringToFront();
                heading?.SetBounds(left + searchWidth + 20, recentTop, Math.Max(120, width - searchWidth - 20), 36);
            }

            int cardsY = recentTop + 49;
            int cardsHeight = 178;
            if (owner.recentCards != null)
            {
                // Cards are rebuilt only when the width really changed, since the column count
                // depends on it.
                bool widthChanged = owner.recentCards.Width != width;
                owner.recentCards.SetBounds(left, cardsY, width, Math.Max(165, owner.recentCards.Height));
                if (widthChanged) owner.RefreshRecentCards();
                // One column per 185 pixels after 15 of padding, and rows for the entry count held
                // between 1 and 120: a width of 1000 gives 5 columns, and 12 entries give 3 rows
                // and a height of 518.
                int columns = Math.Max(1, (width - 15) / 185);
                int rows = (Math.Min(Math.Max(1, owner.history.Entries.Count), 120) + columns - 1) / columns;
                cardsHeight = Math.Max(169, rows * 170 + 8);
                owner.recentCards.Height = cardsHeight;
            }

            int lanTop = cardsY + cardsHeight + 14;
            foreach (Control lan in canvas.Controls.Find("LanQuickPanel", false))
            {
                lan.SetBounds(left, lanTop, width, 157);
                lan.BringToFront();
            }

            int activityTop = lanTop + 171;
            activityCard.SetBounds(left, activityTop, width, 99);
            activityTitle.Location = new Point(Math.Max(8, width - activityTitle.Width - 15), 6);
            owner.activityPreview.SetBounds(14, 30, width - 28, 59);
            // The canvas ends 13 pixels below the activity card, so the whole layout fits inside
            // it.
            canvas.Height = activityTop + 112;
        }

        internal void CanvasResized(object sender, EventArgs e)
        {
            // Only a width change rearranges; ArrangeHome sets canvas.Height itself, which raises
            // Resize again and would otherwise run the layout a second time.
            if (canvas.Width != previousWidth)
            {
                previousWidth = canvas.Width;
                ArrangeHome();
            }
        }

        internal void CanvasChanged(object sender, EventArgs e) => ArrangeHome();

        internal async void CopyPublicId(object sender, EventArgs e)
        {
            string id = owner.identity.PublicId;
            // Copies only a ten-digit ID with no leading zero, the same form ParseStored requires.
            if (!Regex.IsMatch(id, "^[1-9][0-9]{9}$"))
            {
                owner.Log("شناسه دستگاه معتبر نیست؛ کپی انجام نشد");
                MessageBox.Show("شناسه ۱۰ رقمی دستگاه معتبر نیست.", "کپی شناسه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var button = (Button)sender;
            // The button stays disabled for the whole attempt and is re-enabled in finally, so
            // clicks cannot overlap.
            button.Enabled = false;
            try
            {
                if (await SafeClipboard.CopyTextAsync(id))
                {
                    owner.Log("شناسه ۱۰ رقمی در کلیپ\u200Cبورد قرار گرفت");
                    string prior = button.Text;
                    button.Text = "✓ کپی شد";
                    // After 1.3 seconds the old caption is posted back to the UI thread, unless
                    // the form has been disposed by then.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(1300);
                        if (!owner.IsDisposed) owner.BeginInvoke(() => { button.Text = prior; });
                    });
                }
                else
                {
                    owner.Log("کپی شناسه: کلیپ\u200Cبورد توسط برنامه دیگری قفل است");
                    // When the copy reports failure, a fixed-size dialog shows the ID in a
                    // read-only box that is focused and fully selected on Shown, so Ctrl+C copies
                    // it at once.
                    using var manual = new Form
                    {
                        Text = "شناسه دستگاه — کپی دستی",
                        StartPosition = FormStartPosition.CenterParent,
                        Size = new Size(385, 170),
                        MinimumSize = new Size(385, 170),
                        MaximumSize = new Size(385, 170),
                        RightToLeft = RightToLeft.Yes,
                        Font = new Font(FontBook.Family, 11F)
                    };
                    var hint = new Label { Text = "کلیپ\u200Cبورد ویندوز مشغول است؛ شناسه زیر را انتخاب و Ctrl+C بزنید.", Dock = DockStyle.Top, Height = 58, TextAlign = ContentAlignment.MiddleCenter };
                    var valueBox = new TextBox { Text = id, ReadOnly = true, Dock = DockStyle.Top, Font = new Font("Segoe UI", 22F, FontStyle.Bold), TextAlign = HorizontalAlignment.Center };
                    // The hint is added last, so it docks first and sits above the value box.
                    manual.Controls.Add(valueBox);
                    manual.Controls.Add(hint);
                    manual.Shown += (_, _) => { valueBox.Focus(); valueBox.SelectAll(); };
                    manual.ShowDialog(owner);
                }
            }
            finally
            {
                button.Enabled = true;
            }
        }

        internal async void ConnectClicked(object sender, EventArgs e) => await owner.ConnectViewer();
    }

    private sealed class RecentSection
    {
        public MainForm owner = null!;
        public Panel canvas = null!;
        public Label heading = null!;

        internal void RefreshRequested(object sender, EventArgs e) => owner.RefreshRecentCards();

        internal void Resize()
        {
            // Keeps the recent cards as wide as the canvas, and the heading right-aligned 12
            // pixels from the edge but never left of 0.
            owner.recentCards.Width = canvas.Width;
            heading.Left = Math.Max(0, canvas.Width - heading.Width - 12);
        }
    }
}
