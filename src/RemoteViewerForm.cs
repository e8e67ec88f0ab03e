/*
 * Runs a remote desktop viewer window. The constructor builds a floating toolbar, a chat card and
 * a picture box, turns mouse and keyboard events into JSON input messages, and starts timers that
 * watch frame arrival, the local clipboard and reconnect attempts. Connect tries relay endpoints
 * and proxy options until a DeskSocket opens. The host then answers with packets read by
 * HandlePacket, where "accept" sets the control, clipboard and file flags that gate every outgoing
 * action. Binary frames reach HandleFrame either as whole images swapped into the display or as
 * tiles painted into a shared canvas, and each shown frame is acknowledged. On reconnect the
 * socket field is replaced, and only a close event from the current socket shows the disconnect
 * card and starts up to three automatic retries.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO;
using System.Windows.Forms;

namespace IxreVio;

/// <summary>نمایش تصویر ریموت، ارسال ورودی، گفت\u200Cوگو و ارسال فایل مجاز.</summary>
sealed class RemoteViewerForm : Form
{
    /// <summary>
    /// Host identifier shown in the title and labels; the UUID below is what Connect passes to the
    /// socket.
    /// </summary>
    private readonly string targetId;
    private readonly string targetUuid;
    /// <summary>
    /// Updated by Connect to whichever endpoint actually opened, so a later reconnect starts from
    /// the last working relay.
    /// </summary>
    private string relay;
    /// <summary>
    /// Replaced only when renewToken returns a value longer than 40 characters; otherwise the
    /// previous token is reused.
    /// </summary>
    private string token;
    private readonly Func<Task<string>>? renewToken;
    /// <summary>
    /// Replaced on every reconnect and on every connect attempt after the first, so handlers must
    /// read this field rather than capture the instance.
    /// </summary>
    private DeskSocket socket = new();
    private readonly ComboBox quality = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 136, Font = new Font(FontBook.Family, 10), BackColor = Color.FromArgb(35, 47, 64), ForeColor = Color.White };
    private readonly SharpPictureBox display = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 15, 23), SizeMode = PictureBoxSizeMode.Zoom, TabStop = true };
    private readonly Label indicator = new() { Text = "در حال اتصال به سرور...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
    private readonly TextBox conversation = new() { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(19, 26, 36), ForeColor = Color.White };
    private readonly TextBox compose = new() { Dock = DockStyle.Fill, MaxLength = 3000, PlaceholderText = "پیام به کامپیوتر میزبان...", ForeColor = Color.White, BackColor = Color.FromArgb(30, 42, 59) };
    /// <summary>
    /// Every 2.5 seconds it checks socket state and frame age and sets the status indicator; see
    /// its Tick handler in the constructor.
    /// </summary>
    private readonly System.Windows.Forms.Timer watchdog = new() { Interval = 2500 };
    /// <summary>
    /// MinValue keeps SessionReady false until the first frame after acceptance arrives, so mouse
    /// and key input stays blocked until a picture is on screen.
    /// </summary>
    private DateTime lastFrame = DateTime.MinValue;
    /// <summary>
    /// Time of the last forwarded mouse move, used to throttle moves to one per 60 ms.
    /// </summary>
    private DateTime lastMotion = DateTime.MinValue;
    /// <summary>
    /// Counts displayed frames and tiles; reaching 1 switches the indicator to the live state, and
    /// Reconnect resets it to 0.
    /// </summary>
    private int frameCount;
    /// <summary>زمانی که حتی یک فریم جلسه دریافت شده باشد، جلسه واقعاً آماده است.</summary>
    public bool SessionReady => accepted && (DateTime.UtcNow - lastFrame).TotalSeconds < 15;
    /// <summary>
    /// accepted and the three can* flags mirror the host's last "accept" packet and are cleared on
    /// reject, peer_left, socket close and reconnect; stretched and pixelExact choose how the
    /// display maps image pixels, which Mouse and ReceiveTile must follow.
    /// </summary>
    private bool accepted = false, closing = false, canControl = false, canClipboard = false, canFiles = false, stretched = false;
    private bool fullScreen = false, pixelExact = false;
    /// <summary>
    /// Border style and bounds saved on entering full screen, so leaving it restores the exact
    /// previous window.
    /// </summary>
    private FormBorderStyle previousBorder;
    private Rectangle previousBounds;
    /// <summary>
    /// One file offer at a time: the id and completion source are set per file in
    /// SendFilesFromClipboard and completed by "file-ready" or "file-reject" packets whose id
    /// matches.
    /// </summary>
    private TaskCompletionSource<bool>? fileReady;
    private string? pendingFileId;
    private int framesAtLastReport = 0;
    private int lastFrameWidth = 0;
    private int lastFrameHeight = 0;
    private DateTime lastFpsReport = DateTime.UtcNow;
    /// <summary>
    /// Full-resolution bitmap that tiles are drawn into; it is also the display's Image while tile
    /// frames are in use, so it is replaced only when the remote dimensions change.
    /// </summary>
    private Bitmap? tileCanvas;
    /// <summary>
    /// Polls the local clipboard version every 560 ms to push copied text to the host.
    /// </summary>
    private readonly System.Windows.Forms.Timer clipboardWatch = new() { Interval = 560 };
    /// <summary>
    /// Drives automatic reconnects every 4.6 seconds while the disconnect card is shown.
    /// </summary>
    private readonly System.Windows.Forms.Timer reconnectWatch = new() { Interval = 4600 };
    /// <summary>
    /// Animates the dots on the disconnect card.
    /// </summary>
    private readonly System.Windows.Forms.Timer pulseWatch = new() { Interval = 95 };
    private QuavofenPanel? disconnectCard;
    private Label? disconnectDescription;
    private Label? connectionPulse;
    /// <summary>
    /// Clipboard sequence number already handled, so neither text received from the host nor text
    /// present before acceptance is sent back.
    /// </summary>
    private uint guestClipboardSeen;
    /// <summary>
    /// Prevents overlapping clipboard sends when a poll tick fires while the previous send is still
    /// awaiting.
    /// </summary>
    private bool guestClipboardSending;
    private bool reconnectBusy;
    /// <summary>
    /// Number of automatic retries in the current outage; capped at 3, and reset when the card
    /// first appears or is hidden.
    /// </summary>
    private int automaticRetries;
    private DateTime lastApprovedAt = DateTime.MinValue;
    public event Action? SessionClosed;
    public event Action? SessionConnected;

    /// <summary>
    /// Builds the UI and wires events but does not connect; the caller must call Connect.
    /// refreshAccessToken, when given, is awaited at the start of each Connect to obtain a fresh
    /// token.
    /// </summary>
    public RemoteViewerForm(string targetId, string targetUuid, string relay, string token,
        Func<Task<string>>? refreshAccessToken = null)
    {
        this.targetId = targetId;
        this.targetUuid = targetUuid;
        this.relay = relay;
        this.token = token;
        renewToken = refreshAccessToken;
        Text = $"IxreVio — {targetId}";
        Width = 1180;
        Height = 760;
        MinimumSize = new Size(760, 480);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(20, 25, 34);
        ForeColor = Color.White;
        Font = new Font(FontBook.Family, 10);
        KeyPreview = true;
        RightToLeft = RightToLeft.Yes;

        // First layout pass: a top bar and a fixed tool strip. Most of it is replaced below by the
        // content panel and floating toolbar, and the form's controls are cleared at the end.
        var top = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Color.FromArgb(31, 40, 55) };
        var endButton = MakeButton("قطع ارتباط", Color.FromArgb(142, 54, 59), async (_, _) => await EndSession());
        endButton.Dock = DockStyle.Left; endButton.Width = 125;
        var identity = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15, 10, 15, 9) };
        var target = new Label { Text = "کامپیوتر مقصد: " + targetId, Dock = DockStyle.Top, Height = 24, Font = new Font(FontBook.Family, 12, FontStyle.Bold) };
        indicator.Dock = DockStyle.Bottom; indicator.Height = 26; indicator.ForeColor = Color.FromArgb(255, 187, 103);
        identity.Controls.Add(target); identity.Controls.Add(indicator);
        top.Controls.Add(identity); top.Controls.Add(endButton);

        var chat = new QuavofenPanel
        {
            Dock = DockStyle.None, Width = 338, Height = 380,
            FillColor = Color.FromArgb(24, 34, 51), EndColor = Color.FromArgb(15, 25, 43),
            StrokeColor = Color.FromArgb(74, 101, 143), CornerRadius = 20, Padding = new Padding(16)
        };
        var chatTitle = new Label { Text = "گفت\u200Cوگوی امن  •  جلسه ریموت", Dock = DockStyle.Top, Height = 45, Font = new Font(FontBook.Family, 11, FontStyle.Bold), ForeColor = Color.White };
        var closeChat = MakeButton("×", Color.FromArgb(75, 90, 112), (_, _) => chat.Visible = false);
        closeChat.Dock = DockStyle.Top; closeChat.Height = 29;
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 85 };
        var send = MakeButton("ارسال پیام", Color.FromArgb(255, 115, 53), async (_, _) => await SendChat());
        send.Dock = DockStyle.Bottom; send.Height = 38;
        bottom.Controls.Add(send); bottom.Controls.Add(compose);
        chat.Controls.Add(conversation); chat.Controls.Add(bottom); chat.Controls.Add(closeChat); chat.Controls.Add(chatTitle);

        // Hosts the picture box; AutoScroll lets the 1:1 mode scroll an image larger than the
        // window.
        var viewerPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(11,17,26), Padding = new Padding(5), AutoScroll = true };

        viewerPanel.Controls.Add(display);
        Controls.Add(viewerPanel);
        Controls.Add(chat);
        Controls.Add(top);

        var tools = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 53,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(8, 8, 8, 4),
            BackColor = Color.FromArgb(25,32,44)
        };
        quality.FlatStyle = FlatStyle.Flat;
        quality.DrawMode = DrawMode.OwnerDrawFixed;
        quality.ItemHeight = 28;
        // Owner-drawn items so the dark theme applies to the dropdown list; the selected item gets
        // the lighter fill.
        quality.DrawItem += (sender, e) =>
        {
            if (e.Index < 0) return;
            using var brush = new SolidBrush(e.State.HasFlag(DrawItemState.Selected) ? Color.FromArgb(56,78,105) : Color.FromArgb(35,47,64));
            e.Graphics.FillRectangle(brush, e.Bounds);
            TextRenderer.DrawText(e.Graphics, quality.Items[e.Index]?.ToString() ?? "", quality.Font, e.Bounds, Color.White,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.RightToLeft);
            e.DrawFocusRectangle();
        };
        // Four presets whose order matches the width and JPEG tables in SendQuality; the default
        // index 2 selects 2560 px.
        quality.Items.AddRange(new object[] { "سریع • 1280px", "متعادل • 1920px", "واضح • 2560px", "بومی • 3840px" });
        quality.SelectedIndex = 2;
        // Takes effect only after acceptance, because SendQuality returns early before then.
        quality.SelectedIndexChanged += async (_, _) => await SendQuality();
        var qualityLabel = new Label { Text = "کیفیت تصویر", AutoSize = true, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(10, 10, 6, 0) };
        var fit = MakeButton("کشیده/متناسب", Color.FromArgb(49,68,91), (_, _) =>
        {
            // Stretch/zoom toggling is ignored in 1:1 mode, where the image is drawn unscaled.
            if (pixelExact) return;
            stretched = !stretched;
            display.SizeMode = stretched ? PictureBoxSizeMode.StretchImage : PictureBoxSizeMode.Zoom;
        });
        fit.Width = 132; fit.Height = 32;
        Button? pixelButton = null;
        // Toggles 1:1 mode: the picture box is undocked and sized to the image so the panel
        // scrolls. Leaving it resets the scroll first, then re-docks and restores the stretch or
        // zoom mode. HandleFrame and ReceiveTile resize the box on each new image while this mode
        // is on.
        pixelButton = MakeButton("۱:۱ واقعی", Color.FromArgb(55,80,106), (_,_) => {
            pixelExact = !pixelExact;
            if (pixelExact) {
                display.Dock = DockStyle.None;
                display.SizeMode = PictureBoxSizeMode.Normal;
                if (display.Image != null) display.Size = display.Image.Size;
                viewerPanel.AutoScroll = true;
                pixelButton!.Text = "متناسب";
            } else {
                viewerPanel.AutoScrollPosition = Point.Empty;
                display.Dock = DockStyle.Fill;
                display.SizeMode = stretched ? PictureBoxSizeMode.StretchImage : PictureBoxSizeMode.Zoom;
                pixelButton!.Text = "۱:۱ واقعی";
            }
        });
        pixelButton.Width = 105; pixelButton.Height = 32;
        var maximize = MakeButton("تمام\u200Cصفحه", Color.FromArgb(49,68,91), (_, _) => ToggleFullscreen());
        maximize.Width = 113; maximize.Height = 32;
        var chatButton = MakeButton("نمایش چت", Color.FromArgb(49,68,91), (_, _) => chat.Visible = !chat.Visible);
        chatButton.Width = 106; chatButton.Height = 32;
        var reconnectButton = MakeButton("↻ اتصال مجدد", Color.FromArgb(52,98,88), async (_, _) => await Reconnect());
        reconnectButton.Width = 127; reconnectButton.Height = 32;
        tools.Controls.Add(qualityLabel);
        tools.Controls.Add(quality);
        tools.Controls.Add(fit);
        tools.Controls.Add(pixelButton);
        tools.Controls.Add(maximize);
        tools.Controls.Add(chatButton);
        tools.Controls.Add(reconnectButton);

        viewerPanel.Dock = DockStyle.Fill;
        chat.Visible = false;

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(11,17,26) };
        content.Controls.Add(viewerPanel);
        content.Controls.Add(chat);
        // Rounded toolbar floating over the image, which replaces the earlier top bar and tool
        // strip; its height is animated between folded and open.
        var floating = new QuavofenPanel { Height = 106, CornerRadius = 17, FillColor = Color.FromArgb(29,43,66), EndColor = Color.FromArgb(22,34,55), StrokeColor = Color.FromArgb(78,112,154) };
        var toolTitle = new Label { Text = "IxreVio  •  " + targetId, AutoEllipsis = true, Font = new Font(FontBook.Family, 10, FontStyle.Bold), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter };
        Button fold = null!;
        Button drop = null!;
        var folded = false;
        var animationTarget = 106;
        // Roughly 60 Hz animation timer that eases the floating panel's height toward
        // animationTarget.
        var motion = new System.Windows.Forms.Timer { Interval = 16 };
        motion.Tick += (_, _) =>
        {
            if (floating.IsDisposed) { motion.Stop(); return; }
            // Each tick moves a third of the remaining distance, at least 2 px, and snaps when
            // within 2 px. Example folding from 92 to 44: delta -48 gives a step of -16 (76), then
            // -32 gives -10 (66), and so on until it snaps to 44.
            int delta = animationTarget - floating.Height;
            if (Math.Abs(delta) <= 2)
            {
                floating.Height = animationTarget;
                motion.Stop();
                return;
            }
            floating.Height += Math.Sign(delta) * Math.Max(2, Math.Abs(delta) / 3);
        };
        fold = MakeButton("⌃", Color.FromArgb(54,76,103), (_, _) => { folded = !folded; Layout(true); });
        drop = MakeButton("قطع", Color.FromArgb(143,48,62), async (_, _) => await EndSession());
        // The same toolbar controls are added here; a WinForms control has one parent, so adding
        // them moves them out of the earlier strip.
        var wrappedTools = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, WrapContents = true, AutoScroll = false, BackColor = Color.FromArgb(29,39,54), Padding = new Padding(8,3,8,2) };
        quality.Width = 128;
        qualityLabel.Text = "وضوح"; qualityLabel.Margin = new Padding(6, 9, 3, 0);
        fit.Text = "اندازه تصویر"; fit.Width = 98;
        pixelButton!.Width = 98;
        maximize.Text = "تمام\u200Cصفحه"; maximize.Width = 104;
        chatButton.Text = "گفت\u200Cوگو"; chatButton.Width = 86;
        reconnectButton.Text = "اتصال مجدد"; reconnectButton.Width = 103;
        wrappedTools.Controls.Add(qualityLabel);
        wrappedTools.Controls.Add(quality);
        wrappedTools.Controls.Add(fit);
        wrappedTools.Controls.Add(pixelButton);
        wrappedTools.Controls.Add(maximize);
        wrappedTools.Controls.Add(chatButton);
        wrappedTools.Controls.Add(reconnectButton);
        // From here the tools variable refers to the wrapping panel, which Layout sizes and hides
        // when folded.
        tools = wrappedTools;
        floating.Controls.Add(tools);
        floating.Controls.Add(toolTitle);
        // The status indicator is moved from the old top bar into the floating panel and shrunk to
        // a small badge.
        floating.Controls.Add(indicator);
        floating.Controls.Add(fold);
        floating.Controls.Add(drop);
        indicator.Dock = DockStyle.None;
        indicator.TextAlign = ContentAlignment.MiddleCenter;
        indicator.AutoEllipsis = true;
        indicator.Text = "●";
        content.Controls.Add(floating);
        // Deferred with BeginInvoke so the layout runs after the click handler that toggles chat
        // visibility, and bring-to-front uses the new state.
        chatButton.Click += (_, _) => BeginInvoke(new Action(() => Layout(false)));
        content.Resize += (_, _) => Layout(false);
        // Drops the first-pass top bar and viewer panel from the form; the viewer panel already
        // sits inside content.
        Controls.Clear();
        Controls.Add(content);
        Shown += (_, _) => Layout(false);
        // Positions the floating bar, its buttons and the chat card from the content size. Example
        // at 1180 px: width min(940, 1162) = 940, so one 48 px row and a target height of 92. At
        // 600 px wide: width 582, an 86 px row and a target of 130. Folded: width up to 360 and a
        // target of 44.
        void Layout(bool animate = false)
        {
            if (IsDisposed || Disposing) return;
            int availableWidth = Math.Max(320, content.ClientSize.Width);
            int width = folded ? Math.Min(360, availableWidth - 14) : Math.Min(940, availableWidth - 18);
            int rowHeight = width >= 700 ? 48 : width >= 490 ? 86 : 126;
            animationTarget = folded ? 44 : 44 + rowHeight;
            // When animating, the current height is kept, and the motion timer then walks it to
            // animationTarget; otherwise the final height is applied at once.
            floating.SetBounds(Math.Max(4, (availableWidth - width) / 2), 9, width, animate ? floating.Height : animationTarget);
            if (animate)
            {
                motion.Stop();
                motion.Start();
            }
            else
            {
                motion.Stop();
            }
            fold.SetBounds(7, 6, 34, 31);
            drop.SetBounds(width - 65, 6, 57, 31);
            toolTitle.SetBounds(51, 5, Math.Max(80, width - 269), 33);
            indicator.SetBounds(width - 211, 8, 138, 27);
            indicator.TextAlign = ContentAlignment.MiddleRight;
            // The chat card sits at the right edge, at least 12 px from the left. Its top is just
            // under the floating bar but raised so the card fits above the bottom, and never less
            // than 71. Its height is the client height minus 86, kept between 235 and 420.
            chat.SetBounds(
                Math.Max(12, content.ClientSize.Width - chat.Width - 18),
                Math.Min(Math.Max(71, floating.Bottom + 9), Math.Max(71, content.ClientSize.Height - chat.Height - 12)),
                chat.Width,
                Math.Min(420, Math.Max(235, content.ClientSize.Height - 86)));
            if (chat.Visible) chat.BringToFront();
            tools.SetBounds(5, 42, width - 10, rowHeight);
            tools.Visible = !folded;
            fold.Text = folded ? "⌄" : "⌃";
            // The floating bar goes above the image, then the chat, when visible, goes above the
            // floating bar.
            floating.BringToFront();
            if (chat.Visible) chat.BringToFront();
        }
        Layout(false);
        // Adds the disconnect card, then starts the clipboard poll and sets up the retry and pulse
        // timers.
        InitializeViewerExperience(content, chat);

        display.MouseDown += async (_, e) => await Mouse("down", e);
        display.MouseUp += async (_, e) => await Mouse("up", e);
        // Moves are sent at most once every 60 ms; down, up and wheel events are never throttled.
        display.MouseMove += async (_, e) => { if ((DateTime.UtcNow - lastMotion).TotalMilliseconds < 60) return; lastMotion = DateTime.UtcNow; await Mouse("move", e); };
        display.MouseWheel += async (_, e) => await Mouse("wheel", e);
        // Form-level key handling via KeyPreview. It does nothing while the chat box has focus or
        // before acceptance, and Tab and Escape stay local.
        KeyDown += async (_, e) =>
        {
            if (compose.Focused || !accepted) return;
            // Ctrl+V is never forwarded as-is. Files on the clipboard are offered as transfers,
            // and text up to 32768 characters is sent as a paste message. Otherwise the keystroke
            // is replayed on the host as Ctrl (17) and V (0x56) key events.
            if (e.Control && e.KeyCode == Keys.V)
            {
                e.SuppressKeyPress = true;
                if (Clipboard.ContainsFileDropList()) { if (canFiles) _ = SendFilesFromClipboard(); }
                else if (Clipboard.ContainsText())
                {
                    if (!canClipboard || !canControl) return;
                    var text = Clipboard.GetText(); if (text.Length <= 32768) await socket.SendJson(new { type = "clipboard-paste", text });
                }
                else if (canControl)
                { await Input("key", 0, 0, 17, true); await Input("key", 0, 0, 0x56, true); await Input("key", 0, 0, 0x56, false); await Input("key", 0, 0, 17, false); }
                return;
            }
            // Keys go as raw Keys codes with down=true; the matching up event is sent from KeyUp.
            if (e.KeyCode is Keys.Tab or Keys.Escape || !canControl) return;
            e.SuppressKeyPress = true;
            await Input("key", 0, 0, (int)e.KeyCode, true);
        };
        KeyUp += async (_, e) =>
        {
            // Skips Ctrl+V so no stray up event follows the suppressed down. Input still checks
            // canControl, so nothing is sent without control rights.
            if (e.KeyCode is Keys.Tab or Keys.Escape || compose.Focused || (e.Control && e.KeyCode == Keys.V)) return;
            await Input("key", 0, 0, (int)e.KeyCode, false);
        };
        // Enter sends the chat message; Shift+Enter is left to the text box.
        compose.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; await SendChat(); } };
        AttachSocket(socket);
        // Priority order: a closed socket shows the disconnect card; an accepted session with no
        // frame for over 13 seconds shows a capture warning; otherwise, while SessionReady, the
        // indicator goes live.
        watchdog.Tick += (_, _) =>
        {
            if (closing) return;
            if (!socket.IsOpen)
            {
                ShowDisconnectNotice("اتصال امن با میزبان برقرار نیست.");
                return;
            }
            if (accepted && (DateTime.UtcNow - lastFrame).TotalSeconds > 13)
            { SetState("اتصال پذیرفته شده ولی تصویر دریافت نمی\u200Cشود؛ وضعیت تصویربرداری میزبان را بررسی کنید.", false); return; }
            if (SessionReady)
            {
                var now = DateTime.UtcNow;
                var seconds = Math.Max(0.1, (now - lastFpsReport).TotalSeconds);
                var fps = (frameCount - framesAtLastReport) / seconds;
                framesAtLastReport = frameCount;
                lastFpsReport = now;
                _ = fps;
                SetState("●", true);
            }
        };
        watchdog.Start();
        // closing is set first so watchdog ticks and close events arriving during teardown do not
        // reopen the disconnect card. SessionClosed fires last, after the socket and image are
        // released.
        FormClosed += async (_, _) =>
        {
            closing = true;
            CleanupViewerExperience();
            motion.Stop(); motion.Dispose();
            watchdog.Stop(); watchdog.Dispose();
            try { await socket.DisposeAsync(); } catch { }
            display.Image?.Dispose();
            SessionClosed?.Invoke();
        };
    }

    /// <summary>
    /// Subscribes the form to a socket's packets, frames and close event. The close handler
    /// compares against the current field, so a socket already replaced by Reconnect or Connect can
    /// no longer show the disconnect card.
    /// </summary>
    private void AttachSocket(DeskSocket connection)
    {
        connection.Packet += HandlePacket;
        connection.Frame += HandleFrame;
        connection.Closed += reason => SafeUI(() =>
        {
            if (ReferenceEquals(connection, socket)) { accepted = false; canControl = false; ShowDisconnectNotice(reason); }
        });
    }

    private async Task SendQuality()
    {
        // Sends nothing before acceptance; the accept handler calls this once the session is
        // granted.
        if (!accepted || !socket.IsOpen) return;
        int[] widths = { 1280, 1920, 2560, 3840 };
        int[] jpegQualities = { 68, 88, 91, 91 };
        // A SelectedIndex of -1 clamps to 0. Example: index 2 sends width 2560 with JPEG quality
        // 91.
        int index = Math.Clamp(quality.SelectedIndex, 0, 3);
        try { await socket.SendJson(new { type = "quality", width = widths[index], jpeg = jpegQualities[index] }); }
        catch (Exception ex) { SafeUI(() => History("کیفیت تصویر: " + ex.Message)); }
    }

    private void ToggleFullscreen()
    {
        // Bounds and border style must be saved before the border is removed and the window
        // maximized.
        if (!fullScreen)
        {
            previousBounds = Bounds;
            previousBorder = FormBorderStyle;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            fullScreen = true;
        }
        else
        {
            // Leaves the maximized state before restoring border and bounds, so the saved
            // rectangle applies to a normal window.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = previousBorder;
            Bounds = previousBounds;
            fullScreen = false;
        }
    }

    /// <summary>دسکتاپ قبلی را با یک رمز تازه بازسازی می\u200Cکند؛ Socket قبلی حتماً پیش از اتصال جدید بسته می\u200Cشود.</summary>
    private async Task Reconnect()
    {
        // reconnectBusy blocks the toolbar button, the card button and the retry timer from
        // starting overlapping reconnects; the finally below clears it even when Connect throws.
        if (closing || reconnectBusy) return;
        reconnectBusy = true;
        // All permissions and frame counters are cleared, so input and frames are ignored until a
        // new "accept" packet arrives.
        accepted = false; canControl = false; canClipboard = false; canFiles = false; frameCount = 0;
        // Nulling the canvas forces the next tile frame to build a new one from its origin tile;
        // the old canvas is disposed along with the displayed image.
        lastFrame = DateTime.MinValue; tileCanvas = null;
        var oldImage = display.Image; display.Image = null; oldImage?.Dispose();
        var old = socket;
        // The new socket is attached before the old one is disposed, so the old socket's close
        // event fails the reference check in AttachSocket and is ignored.
        socket = new DeskSocket();
        AttachSocket(socket);
        try { await old.DisposeAsync(); } catch { }
        SetState("در حال اتصال مجدد به رایانه مقصد...", false);
        try { await Connect(); } finally { reconnectBusy = false; }
    }

    private async Task SendFilesFromClipboard()
    {
        if (!accepted || !canFiles || !socket.IsOpen) return;
        // Takes at most 5 paths that still exist as files; directories and missing paths are
        // skipped.
        var selected = Clipboard.GetFileDropList().Cast<string>().Where(File.Exists).Take(5).ToArray();
        if (selected.Length == 0) return;
        foreach (var path in selected)
        {
            var file = new FileInfo(path);
            // Files must be 1 byte to 8 MiB; empty or larger files are skipped and the loop moves
            // on.
            if (file.Length <= 0 || file.Length > 8L * 1024 * 1024) { History("فایل بزرگ\u200Cتر از محدودیت ۸ مگابایت است: " + file.Name); continue; }
            var id = Guid.NewGuid().ToString("N"); pendingFileId = id;
            // RunContinuationsAsynchronously keeps the packet handler that completes this source
            // from running the rest of the transfer inline.
            fileReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // The whole file is read once to hash it, then read again below for sending.
                var hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path))).ToLowerInvariant();
                await socket.SendJson(new { type = "file-offer", id, name = file.Name, size = file.Length, sha256 = hash });
                // true comes from "file-ready" and false from "file-reject". After 35 seconds with
                // neither, WaitAsync throws TimeoutException, which the catch below records.
                if (!await fileReady.Task.WaitAsync(TimeSpan.FromSeconds(35))) { History("مقصد دریافت فایل را رد کرد: " + file.Name); continue; }
                // 14000-byte chunks are sent as base64. Example: an 8 MiB file (8,388,608 bytes)
                // needs 600 chunks. The loop stops early if the socket closes, and file-end is
                // still attempted.
                using var stream = File.OpenRead(path); var bytes = new byte[14000]; int n;
                while ((n = await stream.ReadAsync(bytes)) > 0 && socket.IsOpen)
                    await socket.SendJson(new { type = "file-chunk", id, data = Convert.ToBase64String(bytes, 0, n) });
                await socket.SendJson(new { type = "file-end", id });
                SafeUI(() => History("ارسال شد: " + file.Name));
            }
            catch (Exception ex) { SafeUI(() => History("ارسال فایل ناموفق: " + ex.Message)); }
            finally { pendingFileId = null; fileReady = null; }
        }
    }

    /// <summary>
    /// Shared button factory; the hover color is the base color lightened by 16%.
    /// </summary>
    private static Button MakeButton(string text, Color color, EventHandler onClick)
    {
        var button = new QuavofenButton
        {
            Text = text, ActiveColor = color, HoverColor = ControlPaint.Light(color, .16f), TextColor = Color.White,
            Radius = 10, Font = new Font(FontBook.Family, 9, FontStyle.Bold), Cursor = Cursors.Hand,
            FlatAppearance = { BorderSize = 0 }
        };
        button.Click += onClick; return button;
    }

    /// <summary>
    /// Runs UI work on the UI thread, posting with BeginInvoke when called from another thread. It
    /// does nothing once the form is disposing, and any exception from posting or running inline is
    /// swallowed.
    /// </summary>
    private void SafeUI(Action action)
    {
        if (IsDisposed || Disposing) return;
        try { if (InvokeRequired) BeginInvoke(action); else action(); } catch { }
    }

    private void SetState(string message, bool live)
    {
        // Live state shows a fixed online badge. Other messages over 22 characters are cut to 19
        // plus an ellipsis; a 30-character message shows as 20 characters. The full text stays in
        // Tag and AccessibleDescription.
        indicator.Text = live ? "● آنلاین" : (message.Length > 22 ? message[..19] + "…" : message); indicator.ForeColor = live ? Color.FromArgb(89, 232, 156) : Color.FromArgb(255, 187, 103);
        indicator.Tag = message; indicator.AccessibleDescription = message;
    }

    private void History(string line)
    {
        // Only lines starting with one of the two chat prefixes (the local sender or the host)
        // reach the conversation box; every other line passed here is dropped.
        if (!line.StartsWith("شما: ", StringComparison.Ordinal) &&
            !line.StartsWith("میزبان: ", StringComparison.Ordinal)) return;
        conversation.AppendText(line + Environment.NewLine);
    }

    /// <summary>
    /// Opens a relay connection only. The host's decision arrives later as a packet, so returning
    /// normally means connected to the relay, not accepted.
    /// </summary>
    public async Task Connect()
    {
        Exception? finalError = null;
        var explicitLocal = relay.StartsWith("wss://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(relay, UriKind.Absolute, out var typedRelay) && System.Net.IPAddress.TryParse(typedRelay.Host, out _);
        if (renewToken != null)
        {
            try
            {
                // A failed refresh is shown in the status but does not stop the attempt; the
                // existing token is used instead.
                var t = await renewToken();
                if (t.Length > 40)
                {
                    token = t;
                }
            }
            catch (Exception ex) { SafeUI(() => SetState("دریافت مجوز جدید: " + ex.GetType().Name, false)); }
        }
        var endpoints = explicitLocal ? new[] { relay } : RelayRoute.Candidates(relay, RelayRoute.CloudflareRelay).ToArray();
        foreach (var endpoint in endpoints)
        {
            var proxyOptions = RelayRoute.ProxyAttempts(endpoint).ToArray();
            for (int i = 0; i < proxyOptions.Length; i++)
            {
                if (closing) return;
                // The very first attempt reuses the current socket; every later attempt, for
                // another proxy option or endpoint, gets a fresh socket, swapped in before the old
                // one is disposed.
                if (i > 0 || !ReferenceEquals(endpoint, endpoints[0])) { var old = socket; socket = new DeskSocket(); AttachSocket(socket); try { await old.DisposeAsync(); } catch { } }
                // On success the working endpoint is kept in relay, and the method returns without
                // trying the rest.
                try { await socket.Connect(endpoint, targetUuid, token, proxyOptions[i]); relay = endpoint; SafeUI(() => SetState("● متصل به رله؛ منتظر پاسخ میزبان", false)); return; }
                catch (Exception ex) { finalError = ex; if (endpoint == RelayRoute.CloudflareRelay) RelayRoute.ReportHostFailure(endpoint); continue; }
            }
        }
        // Reached only when every endpoint and proxy combination failed. A last error that is a
        // TimeoutException gets the timeout hint; anything else gets the generic message.
        SafeUI(() => ShowDisconnectNotice(finalError is TimeoutException ? "زمان اتصال تمام شد؛ اینترنت، پراکسی و Relay بررسی شود." : "هیچ\u200Cیک از مسیرهای مجاز به میزبان پاسخ نداد."));
    }

    private void HandlePacket(JsonElement packet)
    {
        // A missing "type" becomes an empty string, which matches no branch, so the packet is
        // ignored.
        var type = packet.TryGetProperty("type", out var value) ? value.GetString() ?? "" : "";
        // پرچم\u200Cها باید پیش از نمایش پیام قبول یا تصویر ناقص بعدی فعال شوند.
        if (type == "accept")
        {
            SafeUI(HideDisconnectNotice);
            // Each grant counts only when the property is the JSON literal true; a missing
            // property or any other value means denied.
            canControl = packet.TryGetProperty("grantControl", out var cg) && cg.ValueKind == JsonValueKind.True;
            canClipboard = packet.TryGetProperty("grantClipboard", out var ccb) && ccb.ValueKind == JsonValueKind.True;
            canFiles = packet.TryGetProperty("grantFileTransfer", out var cf) && cf.ValueKind == JsonValueKind.True;
            accepted = true;
            SafeUI(() =>
            {
                // The current clipboard number is marked as seen so text copied before acceptance
                // is not sent to the host.
                guestClipboardSeen = ClipboardVersion.Number;
                SessionConnected?.Invoke();
            });
            // Announces frame protocol 3 right after acceptance, before the quality request below.
            _ = socket.SendJson(new { type = "frame-capabilities", protocol = 3 });
            SafeUI(async () =>
            {
                // Resets frame age so SessionReady stays false until a frame arrives on this
                // acceptance.
                lastFrame = DateTime.MinValue;
                SetState(canControl ? "● میزبان پذیرفت؛ کنترل مجاز است" : "● جلسه فقط مشاهده؛ کنترل غیرفعال است", false);
                History("میزبان درخواست را پذیرفت.");
                await SendQuality();
            });
        }
        if (type == "auth-failed")
        {
            SafeUI(() => { SetState("رمز معتبر نبود؛ همچنان می\u200Cتوانید منتظر تأیید دستی میزبان بمانید.", false); History("رمز دسترسی تأیید نشد."); });
        }
        // Both clear every permission and show the disconnect card, which starts automatic
        // retries.
        if (type is "reject" or "peer_left")
        {
            accepted = false; canControl = false; canClipboard = false; canFiles = false;
            SafeUI(() => ShowDisconnectNotice(type == "reject" ? "میزبان درخواست را رد کرد." : "ارتباط با میزبان قطع شد."));
        }
        if (type == "clipboard" && accepted && canClipboard && packet.TryGetProperty("text", out var clip) && clip.ValueKind == JsonValueKind.String)
            SafeUI(async () => { if (await SafeClipboard.CopyTextAsync(clip.GetString() ?? "")) guestClipboardSeen = ClipboardVersion.Number; });
        // Ready and reject are matched against the pending offer id; packets for any other id are
        // ignored.
        if (type == "file-ready" && packet.TryGetProperty("id", out var readyId) && readyId.GetString() == pendingFileId) fileReady?.TrySetResult(true);
        if (type == "file-reject" && packet.TryGetProperty("id", out var rejectId) && rejectId.GetString() == pendingFileId) fileReady?.TrySetResult(false);
        if (type == "file-done" && packet.TryGetProperty("name", out var doneName)) SafeUI(() => History("فایل در مقصد دریافت و اعتبارسنجی شد: " + doneName.GetString()));
        if (type == "chat" && packet.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
            SafeUI(() => History("میزبان: " + text.GetString()));
        // The host asks for the device password. The dialog runs on the UI thread, and an empty or
        // cancelled entry leaves the session waiting for manual approval. Otherwise a proof built
        // from the password, salt and nonce is sent instead of the password.
        if (type == "auth-challenge" && packet.TryGetProperty("nonce", out var challenge) && packet.TryGetProperty("salt", out var salt))
            SafeUI(async () => {
                var password = PasswordDialog.Prompt("ورود بدون تأیید دستی", "رمز اختصاصی این کامپیوتر را وارد کنید.", this);
                if (string.IsNullOrEmpty(password)) { History("ورود با رمز لغو شد؛ منتظر تأیید دستی میزبان می\u200Cمانیم."); return; }
                try {
                    var proof = UnattendedAccess.ComputeProof(password, salt.GetString() ?? "", challenge.GetString() ?? "");
                    await socket.SendJson(new { type = "auth-proof", proof });
                    History("اعتبارسنجی رمز دستگاه ارسال شد.");
                } catch (Exception ex) { History("خطای اعتبارسنجی: " + ex.Message); }
            });
    }

    private void HandleFrame(byte[] bytes)
    {
        // Frames arriving before acceptance, or smaller than 100 bytes or larger than 1,000,000,
        // are dropped without acknowledgement.
        if (!accepted || bytes.Length < 100 || bytes.Length > 1_000_000) return;
        // Tile frames are tried first; anything else is treated as a whole image, optionally
        // preceded by a sequence number.
        if (DeskSocket.ParseTileFrame(bytes, out var tileSequence, out var tileRect, out var tileDimensions))
        {
            ReceiveTile(bytes, tileSequence, tileRect, tileDimensions);
            return;
        }
        bool hasSequence = DeskSocket.ParseFrame(bytes, out var sequence, out var imageOffset);
        try
        {
            using var imageBytes = new System.IO.MemoryStream(bytes, imageOffset, bytes.Length - imageOffset, false);
            // The decoded bitmap depends on its stream, which the using disposes, so an
            // independent copy is made for display.
            using var source = new Bitmap(imageBytes);
            var clone = new Bitmap(source);
            SafeUI(() =>
            {
                if (IsDisposed) { clone.Dispose(); return; }
                // The old image is disposed only after the new one is assigned, so the box never
                // paints a disposed bitmap; it may be the tile canvas, so the next tile builds anew.
                var old = display.Image; display.Image = clone; old?.Dispose(); tileCanvas = null;
                if (pixelExact) display.Size = clone.Size;
                lastFrameWidth = clone.Width;
                lastFrameHeight = clone.Height;
                lastFrame = DateTime.UtcNow; frameCount++;
                if (frameCount == 1) SetState("●", true);
                // An ack is sent only when the frame carried a sequence number.
                if (hasSequence && socket.IsOpen) _ = socket.SendJson(new { type = "frame-ack", seq = sequence });
            });
        }
        catch (Exception ex) { SafeUI(() => History("خطای رمزگشایی تصویر: " + ex.Message)); }
    }

    private void ReceiveTile(byte[] bytes, uint seq, Rectangle rect, Size dimensions)
    {
        try
        {
            // The image data starts after a 20-byte tile header.
            using var bytesStream = new System.IO.MemoryStream(bytes, 20, bytes.Length - 20, false);
            using var image = Image.FromStream(bytesStream);
            var patch = new Bitmap(image);
            // A patch whose decoded size differs from its declared rectangle is discarded and not
            // acknowledged.
            if (patch.Width != rect.Width || patch.Height != rect.Height)
            {
                patch.Dispose();
                return;
            }
            if (IsDisposed || Disposing) { patch.Dispose(); return; }
            SafeUI(() =>
            {
                try
                {
                    if (IsDisposed) return;
                    // A new canvas is created when none exists or the remote size changed, and
                    // only from a tile at (0,0); other tiles of a new size are dropped until the
                    // origin tile arrives.
                    if (tileCanvas == null || tileCanvas.Width != dimensions.Width || tileCanvas.Height != dimensions.Height)
                    {
                        if (rect.X != 0 || rect.Y != 0) return;
                        // The canvas becomes the display image itself, so drawing into it changes
                        // what is shown and only needs an invalidate.
                        tileCanvas = new Bitmap(dimensions.Width, dimensions.Height, PixelFormat.Format24bppRgb);
                        var oldImage = display.Image;
                        display.Image = tileCanvas;
                        oldImage?.Dispose();
                        if (pixelExact) display.Size = tileCanvas.Size;
                    }

                    using (var graphics = Graphics.FromImage(tileCanvas))
                        graphics.DrawImageUnscaled(patch, rect.X, rect.Y);

                    if (pixelExact)
                    {
                        display.Invalidate(rect);
                    }
                    else
                    {
                        // Maps the tile rectangle to screen space to repaint just that area,
                        // widened by 3 px for rounding. Example zoom with a 1920x1080 remote in a
                        // 960x600 box: scale 0.5, origin (0, 30). A tile at (100,200) sized 64x64
                        // invalidates from (47,127) to (85,165).
                        double scale = stretched
                            ? display.Width / (double)dimensions.Width
                            : Math.Min(display.Width / (double)dimensions.Width, display.Height / (double)dimensions.Height);
                        // Stretch mode scales each axis on its own; zoom uses one scale for both
                        // axes and centers the image.
                        double yScale = stretched ? display.Height / (double)dimensions.Height : scale;
                        double originX = stretched ? 0 : (display.Width - dimensions.Width * scale) / 2;
                        double originY = stretched ? 0 : (display.Height - dimensions.Height * yScale) / 2;
                        var repaintArea = Rectangle.FromLTRB(
                            (int)Math.Floor(originX + rect.Left * scale) - 3,
                            (int)Math.Floor(originY + rect.Top * yScale) - 3,
                            (int)Math.Ceiling(originX + rect.Right * scale) + 3,
                            (int)Math.Ceiling(originY + rect.Bottom * yScale) + 3);
                        display.Invalidate(repaintArea);
                    }
                    lastFrameWidth = dimensions.Width;
                    lastFrameHeight = dimensions.Height;
                    lastFrame = DateTime.UtcNow;
                    frameCount++;
                    if (frameCount == 1) SetState("●", true);
                    // Tiles always carry a sequence number, so every drawn tile is acknowledged.
                    if (socket.IsOpen) _ = socket.SendJson(new { type = "frame-ack", seq });
                }
                catch (Exception ex) { History("Delta UI: " + ex.GetType().Name); }
                finally { patch.Dispose(); }
            });
        }
        catch (Exception ex) { SafeUI(() => History("خطای پردازش ناحیه تصویر: " + ex.Message)); }
    }

    private async Task SendChat()
    {
        // The trimmed text must be 1 to 3000 characters. It is echoed and cleared only after the
        // send succeeds, so a failed send keeps the draft.
        var text = compose.Text.Trim();
        if (!accepted || text.Length == 0 || text.Length > 3000) return;
        try { await socket.SendJson(new { type = "chat", text }); History("شما: " + text); compose.Clear(); }
        catch (Exception ex) { History(ex.Message); }
    }

    private async Task Mouse(string kind, MouseEventArgs e)
    {
        // Requires control rights, a recent frame and an image; otherwise the event is ignored.
        if (!canControl || !SessionReady || display.Image == null) return;
        var image = display.Image;
        double width, height, left, top;
        // Finds the on-screen rectangle of the image. In 1:1 mode the box is the image size at its
        // own origin; stretch fills the box; zoom letterboxes it.
        if (pixelExact)
        {
            width = image.Width; height = image.Height; left = 0; top = 0;
        }
        else if (stretched)
        {
            width = display.Width; height = display.Height; left = 0; top = 0;
        }
        else
        {
            var scale = Math.Min((double)display.Width / image.Width, (double)display.Height / image.Height);
            width = image.Width * scale; height = image.Height * scale; left = (display.Width - width) / 2; top = (display.Height - height) / 2;
        }
        if (width <= 0 || height <= 0) return;
        // Converts to 0..1 coordinates relative to the image. Example zoom: a 1920x1080 image in a
        // 1000x600 box is drawn 1000x562.5 at top 18.75, so a click at (500,300) sends x=0.5,
        // y=0.5; clicks in the bars are ignored.
        var x = (e.X - left) / width; var y = (e.Y - top) / height;
        if (x < 0 || x > 1 || y < 0 || y > 1) return;
        // The wheel sends its delta as the code; otherwise right is 2 and every other button is 1.
        // The down flag is always true, and kind carries down, up or move.
        await Input(kind, x, y, kind == "wheel" ? e.Delta : e.Button == MouseButtons.Right ? 2 : 1, true);
    }

    private async Task Input(string kind, double x, double y, int code, bool down)
    {
        if (!canControl || !SessionReady || !socket.IsOpen) return;
        // Send failures are dropped; the watchdog and close event handle a lost link.
        try { await socket.SendJson(new { type = "input", kind, x, y, code, down }); } catch { }
    }

    private async Task EndSession()
    {
        // closing is set before the close message so watchdog ticks and close events do not show
        // the disconnect card during shutdown.
        if (closing) return; closing = true;
        try { if (socket.IsOpen) await socket.SendJson(new { type = "close" }); } catch { }
        Close();
    }

    /// <summary>
    /// Closes the window from any thread through SafeUI.
    /// </summary>
    public void Disconnect()
    {
        if (!IsDisposed) SafeUI(() => Close());
    }

    private void InitializeViewerExperience(Panel content, Panel chat)
    {
        chat.Dock = DockStyle.None;
        chat.Visible = false; chat.BringToFront();
        disconnectCard = new QuavofenPanel
        {
            FillColor = Color.FromArgb(26,38,59), EndColor = Color.FromArgb(19,29,45),
            StrokeColor = Color.FromArgb(106,132,180), CornerRadius = 25,
            Size = new(466,245), Visible=false, Padding=new(22)
        };
        var icon = new Label { Text="◉", Font=new(FontBook.Family,22,FontStyle.Bold), ForeColor=Color.FromArgb(255,174,115), TextAlign=ContentAlignment.MiddleCenter };
        icon.SetBounds(22,18,48,48);
        var title = new Label { Text="ارتباط ریموت قطع شد", Font=new(FontBook.Family,15,FontStyle.Bold), ForeColor=Color.White, TextAlign=ContentAlignment.MiddleRight };
        title.SetBounds(85,16,352,44);
        disconnectDescription = new Label { Text="ارتباط با میزبان از دست رفته است.", AutoEllipsis=true, Font=new(FontBook.Family,10f), ForeColor=Color.FromArgb(204,220,241), TextAlign=ContentAlignment.MiddleRight };
        disconnectDescription.SetBounds(24,74,414,54);
        connectionPulse = new Label { Text="در حال بررسی...", Font=new(FontBook.Family,9f), ForeColor=Color.FromArgb(129,186,241), TextAlign=ContentAlignment.MiddleRight };
        connectionPulse.SetBounds(23,128,411,27);
        var reconnect = MakeButton("↻ اتصال مجدد", Color.FromArgb(37,140,112), async (_,_) => { reconnectWatch.Stop(); await Reconnect(); });
        reconnect.SetBounds(247,171,189,43);
        var close = MakeButton("پایان جلسه", Color.FromArgb(125,69,91), async (_,_) => await EndSession());
        close.SetBounds(25,171,199,43);
        disconnectCard.Controls.AddRange(new Control[]{ title, icon, disconnectDescription, connectionPulse, reconnect, close });
        content.Controls.Add(disconnectCard);
        void PlaceDisconnect()
        {
            if (disconnectCard.IsDisposed) return;
            // Centers the card in the content area, keeping it at least 5 px from the left and 63
            // px from the top so it stays below the floating bar.
            disconnectCard.Location = new(Math.Max(5,(content.ClientSize.Width-disconnectCard.Width)/2),Math.Max(63,(content.ClientSize.Height-disconnectCard.Height)/2));
        }
        content.Resize += (_,_) => PlaceDisconnect(); PlaceDisconnect();
        clipboardWatch.Tick += async (_,_) => await PollGuestClipboard();
        // Marks the current clipboard as seen so text copied before the session is never sent.
        guestClipboardSeen = ClipboardVersion.Number;
        clipboardWatch.Start();
        reconnectWatch.Tick += async (_,_) =>
        {
            // Skips ticks while closing, connected or already reconnecting, and stops the timer
            // for good once accepted.
            if (closing || accepted || reconnectBusy) { if (accepted) reconnectWatch.Stop(); return; }
            // After 3 automatic attempts the timer stops and a stopped message is shown; the card
            // button still allows manual retries.
            if (automaticRetries >= 3)
            {
                reconnectWatch.Stop();
                if (connectionPulse != null) connectionPulse.Text="بازیابی خودکار متوقف شد؛ برای تلاش مجدد دکمه را انتخاب کنید.";
                return;
            }
            automaticRetries++;
            if (connectionPulse != null) connectionPulse.Text=$"تلاش بازیابی خودکار {automaticRetries} از ۳";
            await Reconnect();
        };
        pulseWatch.Tick += (_,_) =>
        {
            if (disconnectCard?.Visible != true) return;
            // Ticks divided by TicksPerMillisecond give milliseconds, so the phase steps every 400 ms
            // through 0 to 3, showing 1 to 4 dots. The stopped message is left as is.
            int phase = (int)((DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond / 400L) % 4);
            if (connectionPulse != null && !connectionPulse.Text.Contains("متوقف"))
                connectionPulse.Text = "در حال بازیابی ارتباط" + new string('·',phase+1);
        };
    }

    private void ShowDisconnectNotice(string reason, bool autoRetry=true)
    {
        if (closing || IsDisposed || Disposing) return;
        SetState("● ارتباط قطع شد", false);
        if (disconnectCard == null) return;
        // Retries and timers start only when the card first appears; repeated calls while it is
        // visible update the text without resetting the retry count.
        if (!disconnectCard.Visible) { automaticRetries=0; if(autoRetry){reconnectWatch.Start();pulseWatch.Start();} else {reconnectWatch.Stop();pulseWatch.Stop();} }
        disconnectCard.Visible = true;
        // Long reasons are cut to 180 characters.
        disconnectDescription!.Text = reason.Length > 180 ? reason[..180] : reason;
        connectionPulse!.Text = autoRetry ? "بازیابی خودکار اتصال در حال آغاز است." : "اتصال مجدد نیازمند اقدام شماست.";
        disconnectCard.BringToFront();
    }

    private void HideDisconnectNotice()
    {
        // Called on acceptance; it stops both timers and resets the retry count for the next
        // outage.
        reconnectWatch.Stop(); pulseWatch.Stop(); automaticRetries=0;
        if (disconnectCard!=null) disconnectCard.Visible=false;
        lastApprovedAt=DateTime.UtcNow;
    }

    private async Task PollGuestClipboard()
    {
        // Only one send at a time, and only while accepted with clipboard rights on an open
        // socket.
        if (guestClipboardSending || !accepted || !canClipboard || !socket.IsOpen) return;
        var version = ClipboardVersion.Number;
        // Version 0 is treated as unavailable. The number is marked seen before reading, so
        // content that cannot be read or is not text is skipped rather than retried on every tick.
        if (version == 0 || version == guestClipboardSeen) return;
        guestClipboardSeen = version;
        string clip;
        try { if (!Clipboard.ContainsText()) return; clip = Clipboard.GetText(TextDataFormat.UnicodeText); }
        catch { return; }
        // Empty text and text over 32768 characters are not sent.
        if (clip.Length == 0 || clip.Length > 32768) return;
        guestClipboardSending = true;
        try { if (accepted && socket.IsOpen) await socket.SendJson(new { type = "clipboard", text = clip }); }
        catch { }
        finally { guestClipboardSending = false; }
    }

    private void CleanupViewerExperience()
    {
        // Stops and disposes the clipboard, reconnect and pulse timers; the closing handler
        // disposes the watchdog and motion timers separately.
        clipboardWatch.Stop(); clipboardWatch.Dispose(); reconnectWatch.Stop(); reconnectWatch.Dispose(); pulseWatch.Stop(); pulseWatch.Dispose();
    }
}
