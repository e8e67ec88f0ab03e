/*
 * Holds the main window's state for hosting, viewing, relay links, incoming files and the
 * recent-computer list, and implements clipboard push, receive cancellation and the card grid.
 * Local clipboard text goes to the controlling side only while the host session is accepted,
 * clipboard access is granted and the host channel is open. Text received from that side is
 * written locally and its clipboard version recorded, so the next poll does not send it back.
 * BuildRecentCards creates the heading, search box and card panel, and RefreshRecentCards rebuilds
 * every card from the filtered history whenever the search text or an entry changes.
 */
using System.Drawing;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Runtime.InteropServices;
namespace IxreVio;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Equals 8,388,608 bytes (8 × 1024 × 1024).
    /// </summary>
    private const long MaxFileSize = 8L * 1024 * 1024;
    private TaskCompletionSource<bool>? transferReady;
    private string? transferId;
    private string? receivingPath;
    private string? receivingExpectedHash;
    private string? receivingId;
    private DeskSocket? receivingChannel;
    private bool receivingOfferPending;
    private long receivingSize;
    private long receivingWritten;
    private FileStream? receivingStream;
    private readonly ConnectionHistory history = ConnectionHistory.Load();
    private FlowLayoutPanel? recentCards;
    private TextBox? historySearch;
    private QuavofenInputFrame? historySearchFrame;
    /// <summary>
    /// Six accent colours; RefreshRecentCards picks one per card from a hash of the entry key, so a
    /// computer keeps its colour across rebuilds.
    /// </summary>
    private readonly Color[] historyPalette ={
        Color.FromArgb(37, 99, 235), Color.FromArgb(217, 78, 37), Color.FromArgb(16, 145, 113),
        Color.FromArgb(126, 75, 231), Color.FromArgb(203, 78, 163), Color.FromArgb(30, 129, 176)
    };
    private readonly DeviceIdentity identity;
    private ControlApi? api;
    private bool accessRevocationReported;
    private readonly Color navy;
    private readonly Color blue;
    private readonly Color ink;
    private readonly Color sub;
    private readonly TablessControl tabs;
    private readonly Label status;
    private readonly TextBox invite;
    private readonly TextBox remoteId;
    private readonly Label approval;
    private readonly Label publicIdLabel;
    private readonly Label connection;
    private readonly TextBox logs;
    private readonly PictureBox screen;
    private readonly Label sessionLabel;
    private DeskSocket? host;
    private DeskSocket? viewer;
    private DeskSocket? standbyHost;
    private readonly SemaphoreSlim standbyLock;
    private readonly SemaphoreSlim hostConnectLock;
    private string? standbyEndpoint;
    private DateTime standbyLastPong;
    private DateTime standbyConnected;
    private DateTime standbyLastAttempt;
    private string? relay;
    private string? token;
    private string? serverRelay;
    private bool hostAccepted;
    private bool viewerAccepted;
    private bool isSending;
    private bool grantControl;
    private bool grantClipboard;
    private bool grantFileTransfer;
    private readonly SemaphoreSlim authLock;
    private CancellationTokenSource? lifecycle;
    private readonly System.Windows.Forms.Timer pollTimer;
    private readonly System.Windows.Forms.Timer refreshTimer;
    private readonly System.Windows.Forms.Timer pingTimer;
    private readonly System.Windows.Forms.Timer clipboardPoll;
    /// <summary>
    /// Last clipboard sequence number already handled, shared by SyncHostClipboard and
    /// ApplyHostClipboard so each clipboard change is sent at most once.
    /// </summary>
    private uint hostClipboardSeen;
    /// <summary>
    /// Re-entrancy guard for SyncHostClipboard while a send is awaiting.
    /// </summary>
    private bool hostClipboardSending;
    private DateTime lastMove;
    private readonly List<RemoteViewerForm> openSessions;
    private DateTime lastRelayPong;
    private readonly SemaphoreSlim reconnectLock;
    private DateTime lastHostConnected;
    private HostSessionForm? hostSession;
    private volatile int captureWidth;
    private volatile int captureQuality;
    private volatile TaskCompletionSource<uint>? pendingFrameAck;
    private volatile bool peerSupportsFrameAck;
    private volatile bool peerSupportsTileFrames;
    private TaskCompletionSource<bool>? peerCapabilities;
    private uint nextFrameSequence;
    private long lastFrameRttMs;
    private bool remoteControlHeld;
    private readonly System.Windows.Forms.Timer relayMonitor;
    private readonly NotifyIcon tray;
    private bool quitting;
    private int sentFrameCount;
    private LanHostServer? lanServer;
    private DeskSocket? lanChannel;
    private DeskSocket? activeChannel;
    private readonly UnattendedAccess unattended;
    private DeskSocket? pendingPasswordChannel;
    private string? pendingNonce;
    private string? pendingOrigin;
    private DateTime passwordChallengeIssued;
    private readonly PasswordAttemptLimiter passwordAttempts;
    private DeskSocket? pendingApprovalChannel;
    private SessionApprovalForm? pendingApprovalDialog;
    private string? resumeDeviceUuid;
    private DateTime resumeWindowEnd;
    private bool resumeExplicitlyApproved;
    private bool resumeCanControl;
    private bool resumeCanClipboard;
    private bool resumeCanFiles;
    private int resumeSlots;
    private readonly Color dBack;
    private readonly Color dSurface;
    private readonly Color dStroke;
    private readonly Color dText;
    private readonly Color dSub;
    private readonly Color dOrange;
    private readonly Color dBlue;
    private readonly List<QuavofenButton> navItems;
    private readonly int[] navTargets;
    private TextBox? activityPreview;
    private Label? navIdValue;
    private Label? relayDot;
    private Button? retryRelayButton;
    private readonly ToolTip relayToolTip;

    /// <summary>
    /// Closes the receive stream, deletes the partial file and clears the receive fields, so the
    /// next transfer starts from empty state; dispose and delete errors are swallowed so the
    /// clearing always runs.
    /// </summary>
    private void AbortReceive(string reason)
    {
        Log("دریافت فایل لغو شد: " + reason);
        try { receivingStream?.Dispose(); } catch { }
        receivingStream = null;
        // The stream is disposed first so its handle is released before the ".part" file is
        // deleted.
        try { if (receivingPath != null) File.Delete(receivingPath + ".part"); } catch { }
        receivingPath = null;
        receivingExpectedHash = null;
        receivingId = null;
        receivingChannel = null;
        receivingWritten = 0;
        receivingSize = 0;
    }

    /// <summary>
    /// When the copy fails it returns without touching hostClipboardSeen; on success it stores the
    /// clipboard's new version so SyncHostClipboard treats this text as already seen and does not
    /// echo it to the sender.
    /// </summary>
    private async Task ApplyHostClipboard(string text)
    {
        if (!await SafeClipboard.CopyTextAsync(text))
            return;
        hostClipboardSeen = ClipboardVersion.Number;
        Log("کلیپ‌بورد دریافتی از کنترل‌کننده آماده Paste است");
    }

    /// <summary>
    /// Returns early unless the session is accepted, clipboard is granted, the host channel is open
    /// and no send is in progress; then it sends the clipboard text only if the clipboard version
    /// changed.
    /// </summary>
    private async Task SyncHostClipboard()
    {
        if (hostClipboardSending || !hostAccepted || !grantClipboard || HostChannel?.IsOpen != true)
            return;
        var version = ClipboardVersion.Number;
        // A version of 0 or one equal to the last handled version means there is nothing new to
        // send.
        if (version == 0 || version == hostClipboardSeen)
            return;
        // Marked as seen before the content checks, so non-text or oversized contents are skipped
        // once rather than re-read on every poll.
        hostClipboardSeen = version;
        if (!Clipboard.ContainsText()) return;
        string text;
        // Reading can throw while another process holds the clipboard; that change is then dropped
        // because its version is already marked seen.
        try { text = Clipboard.GetText(TextDataFormat.UnicodeText); }
        catch { return; }
        // Empty text and text over 32,768 characters (32 × 1024) are not sent.
        if (text.Length == 0 || text.Length > 32 * 1024)
            return;
        // Set before the await so a call that overlaps the send returns at the first check.
        hostClipboardSending = true;
        try
        {
            // The channel is read once into a local so the same object is both tested and used for
            // the send.
            var channel = HostChannel;
            if (channel?.IsOpen == true && hostAccepted && grantClipboard)
                await channel.SendJson(new { type = "clipboard", text });
        }
        catch (Exception ex) { Log("Clipboard host sync: " + ex.GetType().Name); }
        finally { hostClipboardSending = false; }
    }

    /// <summary>
    /// Adds the heading, search field and card panel to the canvas, sizes them once and fills the
    /// cards; typing in the search field triggers a full rebuild.
    /// </summary>
    private void BuildRecentCards(Panel canvas)
    {
        var heading = new Label
        {
            Name = "RecentHeading", Text = "رایانه‌های اخیر و علاقه‌مندی‌ها",
            Top = 352, Left = 12, Height = 35, Width = 590,
            Font = new Font(FontBook.Family, 13, FontStyle.Bold), ForeColor = dText,
            TextAlign = ContentAlignment.MiddleRight
        };
        canvas.Controls.Add(heading);
        historySearch = new TextBox
        {
            Name = "HistoryFilter", PlaceholderText = "⌕ جست‌وجو در نام یا شناسه...",
            Font = new Font(FontBook.Family, 10), AutoSize = false,
            ForeColor = dText, BackColor = Color.FromArgb(25, 35, 49), BorderStyle = BorderStyle.FixedSingle,
            RightToLeft = RightToLeft.Yes
        };
        historySearchFrame = new QuavofenInputFrame(historySearch, true) { Name = "HistorySearchFrame" };
        // The search frame sits at the left of the heading row (y 361 inside the heading's 352–387
        // band), opposite the right-aligned heading text.
        historySearchFrame.SetBounds(12, 361, 225, 36);
        historySearch.TextChanged += (_, _) => RefreshRecentCards();
        canvas.Controls.Add(historySearchFrame);
        recentCards = new FlowLayoutPanel
        {
            Name = "RecentCardGrid", Left = 12, Top = 410, Height = 178,
            BackColor = dBack, AutoScroll = false, WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(4,6,6,8)
        };
        canvas.Controls.Add(recentCards);
        // Panel width is the canvas width minus 24, but at least 620; the search box is min(520,
        // panel − 215) when the panel is wider than 680, else panel − 15. Example: canvas 1000
        // gives panel 976 and search 520; canvas 600 gives panel 620 and search 605.
        void LayoutRecent() { recentCards.Width = Math.Max(620, canvas.ClientSize.Width-24); historySearch.Width = recentCards.Width>680 ?
          Math.Min(520, recentCards.Width-215) : recentCards.Width-15; RefreshRecentCards(); }
        LayoutRecent();
        RefreshRecentCards();
    }

    /// <summary>
    /// Filters the history, disposes the current cards and creates one card per match (at most
    /// 120), or a placeholder panel when nothing matches.
    /// </summary>
    private void RefreshRecentCards()
    {
        var panel = recentCards;
        // The panel is null before BuildRecentCards runs and may be disposed after the window
        // closes.
        if (panel is null || panel.IsDisposed) return;
        var query = historySearch?.Text.Trim() ?? "";
        // An empty query keeps every entry; otherwise an entry matches when the display name
        // (culture-aware, case-insensitive) or the key or address (ordinal, case-insensitive)
        // contains the trimmed query.
        var entries = history.Entries.Where(x => query.Length == 0 ||
            x.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            x.Key.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            x.Address.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(120).ToArray();
        panel.SuspendLayout();
        // Old cards are disposed, not only removed, so each rebuild releases the previous cards'
        // window handles.
        foreach (Control old in panel.Controls.Cast<Control>().ToArray()) old.Dispose();
        panel.Controls.Clear();
        // Column maths: usable = width − padding (10) − 19, columns = usable / 194 clamped to 1–7,
        // card width = usable / columns − 12 clamped to 164–255. Example: width 976 gives usable
        // 947, 4 columns, card width 224.
        var usable = Math.Max(200, panel.Width - panel.Padding.Horizontal - 19);
        var columns = Math.Clamp(usable / 194, 1, 7);
        var width = Math.Clamp(usable / columns - 12, 164, 255);
        foreach (var entry in entries)
        {
            var isLan = entry.Kind == "lan";
            int seed = 0;
            // Rolling hash over the key's characters; overflow wraps, and the uint cast below
            // turns a negative seed into a valid palette index.
            foreach (char ch in entry.Key) seed = seed * 31 + ch;
            var accent = historyPalette[(uint)seed % (uint)historyPalette.Length];
            var card = new QuavofenPanel
            {
                Width = width, Height = 162, Margin = new Padding(5),
                FillColor = Color.FromArgb(27, 34, 47), StrokeColor = Color.FromArgb(62, 72, 90), CornerRadius = 14
            };
            var banner = new Panel { Left = 1, Top = 1, Width = width - 2, Height = 83, BackColor = accent };
            banner.Controls.Add(new Label
            {
                Text = isLan ? "⌁" : "⊞", Left = 8, Top = 5, Width = width - 16, Height = 52,
                TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Symbol", 30),
                ForeColor = Color.White, BackColor = Color.Transparent
            });
            banner.Controls.Add(new Label
            {
                Text = QuavofenDisplay.FaDigits(entry.DisplayName), AutoEllipsis = true,
                Left = 8, Top = 57, Width = width - 16, Height = 20, BackColor = Color.Transparent,
                ForeColor = Color.White, Font = new Font(FontBook.Family, 9, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            });
            var code = new Label
            {
                Left = 8, Top = 89, Width = width - 16, Height = 21,
                Text = QuavofenDisplay.FaDigits(isLan ? entry.Address : entry.Key),
                AutoEllipsis = true,
                Font = new Font(FontBook.Family, 9, FontStyle.Bold),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter
            };
            var meta = new Label
            {
                Text = isLan ? "شبکه داخلی • آخرین اتصال" : "اینترنت • آخرین اتصال",
                Left = 7, Top = 112, Width = width - 14, Height = 17,
                ForeColor = Color.FromArgb(159, 173, 194),
                Font = new Font(FontBook.Family, 8), TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true
            };
            var connectButton = new Button
            {
                Text = "اتصال", Left = 46, Top = 131, Width = width - 53, Height = 27,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(230, 94, 37), ForeColor = Color.White,
                Font = new Font(FontBook.Family, 9, FontStyle.Bold), Cursor = Cursors.Hand
            };
            connectButton.FlatAppearance.BorderSize = 0;
            // The lambda captures this iteration's entry and isLan, so each card connects to its
            // own computer.
            connectButton.Click += async (_, _) =>
            {
                if (isLan) await ConnectLanFavorite(entry.Address);
                else { remoteId.Text = entry.Key; await ConnectViewer(); }
            };
            var star = new Button
            {
                Text = entry.Favorite ? "★" : "☆", Left = 6, Top = 131, Width = 34, Height = 27,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(45,55,74),
                ForeColor = entry.Favorite ? Color.FromArgb(255,202,91) : Color.White, Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Symbol", 12)
            };
            star.FlatAppearance.BorderSize = 0;
            // Flips the favourite flag from the entry as it was when the card was built, then
            // rebuilds so the star glyph and colour reflect the new state.
            star.Click += (_, _) => { history.Favorite(entry.Key, entry.Kind, !entry.Favorite); RefreshRecentCards(); };
            var menu = new ContextMenuStrip();
            menu.Items.Add("اتصال", null, async (_, _) =>
            {
                if (isLan) await ConnectLanFavorite(entry.Address);
                else { remoteId.Text = entry.Key; await ConnectViewer(); }
            });
            menu.Items.Add("تغییر نام", null, (_, _) =>
            {
                var name = SimpleTextPrompt.Ask("تغییر نام رایانه", entry.DisplayName, this);
                // A null answer means the prompt was cancelled, and the name is left unchanged.
                if (name != null)
                {
                    history.Rename(entry.Key, entry.Kind, name);
                    RefreshRecentCards();
                }
            });
            menu.Items.Add(entry.Favorite ? "برداشتن از علاقه‌مندی‌ها" : "افزودن به علاقه‌مندی‌ها", null,
                (_, _) => { history.Favorite(entry.Key, entry.Kind, !entry.Favorite); RefreshRecentCards(); });
            // Entries are addressed by key and kind together, so removing one leaves any entry
            // with the same key but another kind.
            menu.Items.Add("حذف از فهرست", null, (_, _) => { history.Forget(entry.Key, entry.Kind); RefreshRecentCards(); });
            card.ContextMenuStrip = menu; card.Disposed += (_, _) => menu.Dispose();
            card.Controls.Add(banner); card.Controls.Add(code); card.Controls.Add(meta);
            card.Controls.Add(connectButton); card.Controls.Add(star);
            panel.Controls.Add(card);
        }
        // Placeholder text depends on whether a search filter is active or the history is simply
        // empty.
        if (panel.Controls.Count == 0)
        {
            var empty = new QuavofenPanel
            {
                FillColor = Color.FromArgb(23, 29, 40), StrokeColor = dStroke,
                CornerRadius = 12, Height = 111, Width = Math.Max(275, panel.Width-16), Margin = new Padding(3)
            };
            empty.Controls.Add(new Label
            {
                Text = query.Length > 0 ? "رایانه‌ای با این مشخصات پیدا نشد."
                    : "هنوز اتصال قبلی ثبت نشده است. پس از اولین اتصال، رایانه‌ها اینجا نمایش داده می‌شوند.",
                Dock = DockStyle.Fill, ForeColor = dSub, Font = new Font(FontBook.Family, 10), TextAlign = ContentAlignment.MiddleCenter
            });
            panel.Controls.Add(empty);
        }
        // Passing true lays out all added cards in one pass after the batch of additions.
        panel.ResumeLayout(true);
    }

    public event Action? ApprovalRevoked;

    /// <summary>
    /// Reads the assembly's informational version attribute, falling back to "preview" when it is
    /// absent.
    /// </summary>
    private static string DisplayVersion => typeof(MainForm).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "preview";

    /// <summary>
    /// Builds a flat auto-sized button at least 105×37; the outline variant uses a pale background
    /// with ink text, the default uses the blue fill with white text.
    /// </summary>
    private Button MakeButton(string txt, EventHandler onclick, bool outline = false)
    {
        var button = new Button
        {
            Text = txt, AutoSize = true, MinimumSize = new Size(105, 37), Padding = new Padding(10, 4, 10, 4),
            BackColor = outline ? Color.FromArgb(239, 244, 251) : blue, ForeColor = outline ? ink : Color.White,
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Margin = new Padding(5)
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += onclick;
        return button;
    }

    /// <summary>
    /// Auto-sized label in the shared font family; colour defaults to a dark blue-grey when none is
    /// given.
    /// </summary>
    private static Label MakeLabel(string title, int size = 10, bool bold = false, Color? color = null) =>
        new Label
        { Text = title, Font = new Font(FontBook.Family, size, bold ? FontStyle.Bold : FontStyle.Regular), AutoSize = true, ForeColor = color ?? Color.FromArgb(32, 48, 73), Margin = new Padding(6, 9, 6, 9) };

    /// <summary>
    /// White panel docked to the top with equal padding on all sides.
    /// </summary>
    private static Panel MakePanel(int padding = 18) => new Panel { BackColor = Color.White, Padding = new Padding(padding), Dock = DockStyle.Top };

    /// <summary>
    /// Top-docked fixed-height row that places controls right to left without wrapping.
    /// </summary>
    private static FlowLayoutPanel Row(int height = 55) =>
        new FlowLayoutPanel
        { FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoSize = false, Dock = DockStyle.Top, Height = height, Padding = new Padding(0, 3, 0, 3) };

    /// <summary>
    /// Adds the controls to the panel in argument order.
    /// </summary>
    private static void Add(FlowLayoutPanel p, params Control[] cs) { foreach (var c in cs) p.Controls.Add(c); }
}
