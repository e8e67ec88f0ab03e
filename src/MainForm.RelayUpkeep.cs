/*
 * Main window logic that ties device approval, relay connection upkeep, the tray icon and keyboard
 * forwarding together. Timers drive the flow: pollTimer runs CheckStatus, which on approval calls
 * RefreshToken, which picks a relay and calls StartHost to open the host socket; relayMonitor runs
 * MonitorRelay, which calls ReconnectRelay when pongs go stale. The shared timestamps
 * lastRelayPong and lastHostConnected decide staleness and the online indicator. reconnectLock,
 * authLock, hostConnectLock and standbyLock keep overlapping timer ticks from opening or closing
 * sockets at the same time. Closing the window only hides it to the tray unless the tray exit item
 * or a revocation set quitting.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.Http.Json;
using System.Net.Security;
using System.Windows.Forms;
using System.Net.WebSockets;
using System.Text.Json;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("windows")]

namespace IxreVio;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Both arguments are optional; without them the identity is loaded and a new ControlApi is
    /// made. Timers and handlers are wired here but only started in Load.
    /// </summary>
    public MainForm(DeviceIdentity? device = null, ControlApi? control = null)
    {
        identity = device ?? DeviceIdentity.Load();
        api = control ?? new ControlApi();
        navy = Color.FromArgb(16, 37, 66); blue = Color.FromArgb(37, 99, 235); ink = Color.FromArgb(32, 48, 73); sub = Color.FromArgb(95, 110, 130);
        dBack = Color.FromArgb(17, 23, 33); dSurface = Color.FromArgb(27, 34, 47); dStroke = Color.FromArgb(55, 66, 84); dText = Color.FromArgb(236, 241, 248); dSub = Color.FromArgb(159, 173, 194); dOrange = Color.FromArgb(255, 133, 77); dBlue = Color.FromArgb(96, 165, 250);
        tabs = new TablessControl(); status = new Label(); invite = new TextBox(); remoteId = new TextBox(); approval = new Label(); publicIdLabel = new Label(); connection = new Label(); sessionLabel = new Label();
        logs = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill }; screen = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        standbyLock = new(1, 1); hostConnectLock = new(1, 1); authLock = new(1, 1); reconnectLock = new(1, 1); lifecycle = new CancellationTokenSource();
        pollTimer = new() { Interval = 30000 }; refreshTimer = new() { Interval = 600000 }; pingTimer = new(); clipboardPoll = new() { Interval = 700 }; relayMonitor = new() { Interval = 10000 };
        openSessions = new(); tray = new NotifyIcon(); relayToolTip = new ToolTip(); navItems = new(); navTargets = new[] { 0, 2 };
        unattended = UnattendedAccess.Load(); passwordAttempts = new PasswordAttemptLimiter();
        Text = "IxreVio — کنترل امن دسکتاپ";
        Width = 1060; Height = 750;
        MinimumSize = new Size(880, 640);
        // Icon extraction can fail; the error is ignored so the form still opens with its default
        // icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new Font(FontBook.Family, 10);
        BackColor = Color.FromArgb(245,248,253);
        KeyPreview = true;
        Controls.Add(tabs);
        BuildHome(); BuildSession(); BuildSettings(); BuildLogs();
        BuildChrome(); UpdatePublicId();
        pollTimer.Tick += async (_,_) => await CheckStatus();
        refreshTimer.Tick += async (_,_) => await RefreshToken();
        pingTimer.Interval = 15000;
        // Pings the primary and the standby socket independently; send errors are swallowed so an
        // async timer handler never throws.
        pingTimer.Tick += async (_,_) => { try { if (host?.IsOpen == true) await host.SendJson(new { type = "ping" }); } catch { } try { if (standbyHost?.IsOpen == true) await standbyHost.SendJson(new { type = "ping" }); } catch { } };
        relayMonitor.Tick += async (_,_) => await MonitorRelay();
        clipboardPoll.Tick += async (_,_) => await SyncHostClipboard();
        SetupTray();
        // hostClipboardSeen is set to the current clipboard number before clipboardPoll starts, so
        // the poll begins from the clipboard as it is at startup.
        Load += async (_,_) => { Log("IxreVio | ID " + identity.PublicId); pollTimer.Start(); pingTimer.Start(); relayMonitor.Start(); hostClipboardSeen = ClipboardVersion.Number; clipboardPoll.Start(); await CheckStatus(); StartLanListener(); VersionGate.CheckOnStartupAsync(this, message => Log(message)); };
        // KeyPreview lets the form see keys first; keys are forwarded only while a viewer is
        // accepted and tab index 1 is selected, and Tab and Escape stay local.
        KeyDown += async (_,e) => {
            if (!viewerAccepted || tabs.SelectedIndex != 1) return;
            if (e.KeyCode is Keys.Tab or Keys.Escape) return;
            await SendInput("key", 0, 0, (int)e.KeyCode, true);
        };
        KeyUp += async (_,e) => {
            if (!viewerAccepted || tabs.SelectedIndex != 1) return;
            if (e.KeyCode is Keys.Tab or Keys.Escape) return;
            await SendInput("key", 0, 0, (int)e.KeyCode, false);
        };
        // A user close is cancelled and the window hidden to the tray; other close reasons, or
        // quitting set by the tray exit item or a revocation, let it close.
        FormClosing += (sender, e) =>
        {
            if (!quitting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                tray.BalloonTipTitle = "IxreVio همچنان فعال است";
                tray.BalloonTipText = "برای خروج کامل، از منوی آیکون کنار ساعت استفاده کنید.";
                tray.ShowBalloonTip(2500);
            }
        };
        // The lifecycle token is cancelled before the sockets are disposed so pending lock waits
        // end, and the session list is iterated as a snapshot.
        FormClosed += async (_,_) => {
            CancelReconnectConsent();
            hostAccepted = false;
            hostSession?.Finish(); hostSession = null;
            lifecycle.Cancel(); pollTimer.Stop(); refreshTimer.Stop(); pingTimer.Stop(); relayMonitor.Stop();
            clipboardPoll.Stop();
            foreach (var open in openSessions.ToArray()) open.Disconnect();
            // The tray icon goes before the awaits, which may never resume once the loop ends.
            tray.Visible = false;
            tray.Dispose();
            if (lanServer is not null) await StopLanListener();
            if (host is not null) await host.DisposeAsync();
            if (standbyHost is not null) await standbyHost.DisposeAsync();
            if (viewer is not null) await viewer.DisposeAsync();
            lifecycle.Dispose();
        };
    }

    private void SetupTray()
    {
        tray.Icon = Icon ?? SystemIcons.Application;
        tray.Text = "IxreVio - بررسی ارتباط";
        tray.Visible = true;
        var menu = new ContextMenuStrip();
        menu.Items.Add("نمایش IxreVio", null, (s,e) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        menu.Items.Add("نمایش وضعیت سرور", null, (s,e) => { Show(); WindowState = FormWindowState.Normal; Activate(); MessageBox.Show(status.Text, "وضعیت اتصال IxreVio"); });
        // HostChannel is captured before DisconnectViewer so the reject goes to the channel that
        // was live when the item was clicked.
        menu.Items.Add("قطع همه جلسات", null, async (s,e) => { CancelReconnectConsent(); hostAccepted = false; var runningHost = HostChannel; await DisconnectViewer(); if (runningHost?.IsOpen == true) await runningHost.SendJson(new { type = "reject" }); Log("جلسات با دستور میزبان خاتمه یافت"); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("خروج کامل", null, (s,e) => { quitting = true; Close(); });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (s,e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
    }

    /// <summary>
    /// Reconnects when there is no open host, no pong has arrived 25 s after connecting, or the
    /// last pong is over 40 s old; for example, a pong at 10:00:00 and a tick at 10:00:41 triggers
    /// a reconnect.
    /// </summary>
    private async Task MonitorRelay()
    {
        if (!identity.Registered || lifecycle.IsCancellationRequested) return;
        if (host?.IsOpen != true ||
            (lastRelayPong == DateTime.MinValue &&
            (DateTime.UtcNow - lastHostConnected).TotalSeconds > 25) ||
            (lastRelayPong != DateTime.MinValue &&
            (DateTime.UtcNow - lastRelayPong).TotalSeconds > 40))
        {
            // Only an open but silent socket is reported here; a closed socket is reported by its
            // own Closed handler in StartHost.
            if (host?.IsOpen == true && relay is not null) RelayRoute.ReportHostFailure(relay);
            await ReconnectRelay();
        }
        if (identity.Registered)
        {
            await RelayRoute.RefreshIranAvailability();
            await EnsureStandbyHost();
        }
        UpdateRelayStatus();
    }

    /// <summary>
    /// WaitAsync(0) makes overlapping calls return at once instead of queueing a second reconnect.
    /// </summary>
    private async Task ReconnectRelay()
    {
        if (!await reconnectLock.WaitAsync(0)) return;
        try
        {
        // Shares hostConnectLock with StartHost so teardown and connect never run together.
        await hostConnectLock.WaitAsync(lifecycle.Token);
        try
        {
        // A pong can arrive between the stale check and this lock; never
        // replace a socket that has recently proven healthy.
        if (host?.IsOpen == true &&
            ((lastRelayPong != DateTime.MinValue &&
              (DateTime.UtcNow - lastRelayPong).TotalSeconds < 38) ||
             (lastRelayPong == DateTime.MinValue &&
              (DateTime.UtcNow - lastHostConnected).TotalSeconds < 25)))
            return;
        SetRelayIndicator(false);
        // Hosting over the LAN channel or the standby socket does not depend on the primary
        // socket, so the policy can keep that session.
        bool sessionOnLanOrStandby = hostAccepted && activeChannel is not null && (ReferenceEquals(activeChannel, lanChannel) || ReferenceEquals(activeChannel, standbyHost));
        if (RelaySessionPolicy.ShouldEndRelaySession(hostAccepted, sessionOnLanOrStandby))
        {
            MarkReconnectWindow();
            hostAccepted = false;
            // Aborts a transfer only when it runs over the channel being dropped.
            if (receivingChannel is not null && ReferenceEquals(receivingChannel, activeChannel)) AbortReceive("ارتباط ریموت قطع شد");
            activeChannel = null; hostSession?.Finish(); hostSession = null;
        }
        if (host is not null) { var old = host; host = null; await old.DisposeAsync(); }
        // Both timestamps are reset so staleness is measured again once StartHost sets
        // lastHostConnected.
        lastRelayPong = DateTime.MinValue;
        lastHostConnected = DateTime.MinValue;
        }
        finally { hostConnectLock.Release(); }
        // Called after hostConnectLock is released because RefreshToken reaches StartHost, which
        // waits on the same lock; holding it here would block.
        await RefreshToken();
        Log(host?.IsOpen == true ? "اتصال مجدد WebSocket برقرار شد؛ منتظر pong" : "اتصال مجدد ناموفق؛ تلاش خودکار ادامه دارد");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log("Reconnect: " + ex.GetType().Name); }
        finally { reconnectLock.Release(); }
    }

    /// <summary>
    /// Online needs an open socket and a pong within 38 s, so a freshly connected socket shows
    /// offline until its first pong.
    /// </summary>
    private void UpdateRelayStatus()
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired) { try { BeginInvoke(UpdateRelayStatus); } catch { } return; }
        bool online = host?.IsOpen == true && lastRelayPong != DateTime.MinValue && (DateTime.UtcNow - lastRelayPong).TotalSeconds < 38;
        SetRelayIndicator(online);
        tray.Text = online ? "IxreVio - آنلاین" : "IxreVio - قطع ارتباط";
    }

    private void BuildHome()
    {
        BuildModernDashboard();
    }

    private void BuildSession()
    {
        BuildModernSession();
    }

    private void BuildSettings()
    {
        BuildModernSettings();
    }

    private void BuildLogs()
    {
        var page = new TabPage("گزارش فعالیت") { BackColor = BackColor, Padding = new Padding(20) };
        tabs.TabPages.Add(page);
        page.Controls.Add(logs);
    }
    /// <summary>
    /// Right-to-left is turned off so the grouped ID reads in its own order, and UseMnemonic is off
    /// so an ampersand is shown as text.
    /// </summary>
    private void UpdatePublicId()
    {
        if (publicIdLabel.IsDisposed) return;
        publicIdLabel.RightToLeft = RightToLeft.No;
        publicIdLabel.TextAlign = ContentAlignment.MiddleRight;
        publicIdLabel.UseMnemonic = false;
        publicIdLabel.Text = QuavofenDisplay.GroupId(identity.PublicId);
    }
    /// <summary>
    /// Writes the same text to both status labels, marshalling to the UI thread when needed.
    /// </summary>
    private void SetStatus(string text) { if (IsDisposed) return; if (InvokeRequired) { BeginInvoke(() => SetStatus(text)); return; } status.Text = text; connection.Text = text; }
    private void Log(string message)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(() => Log(message)); return; }
        // Timestamp uses local time, and FaDigits converts the whole line including the time.
        var line = QuavofenDisplay.FaDigits(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
        logs.AppendText(line);
        if (activityPreview is not null && !activityPreview.IsDisposed)
        {
            activityPreview.AppendText(line);
            // Once the preview passes 4400 characters it keeps only the last 3000, so it trims in
            // batches rather than on every line.
            if (activityPreview.TextLength > 4400) activityPreview.Text = activityPreview.Text[^3000..];
        }
    }
    /// <summary>
    /// Maps known Health result codes to messages; any other code is shown raw in the status and
    /// log.
    /// </summary>
    private async Task CheckServerHealth()
    {
        SetStatus("بررسی اتصال امن با مرکز مدیریت...");
        var result = await api.Health();
        if (result == "ready") { SetStatus("مرکز مدیریت در دسترس است"); Log("Management panel online"); }
        else if (result == "ssl_invalid") { SetStatus("هشدار: گواهی SSL سرور معتبر نیست"); Log("SSL certificate is invalid; registration is blocked"); }
        else if (result == "http_503") { SetStatus("پنل مدیریت هنوز پیکربندی نشده است (503)"); Log("Management panel configuration is incomplete"); }
        else if (result == "http_404") { SetStatus("API مدیریت روی سرور پیدا نشد (404)"); Log("Management API not found"); }
        else { SetStatus("پنل مدیریت در دسترس نیست (" + result + ")"); Log("Management API unavailable: " + result); }
    }
    private async Task Register()
    {
        if (identity.Registered) { MessageBox.Show("این دستگاه قبلاً ثبت شده است؛ از بخش وضعیت استفاده کنید."); return; }
        // The invite is trimmed and uppercased before the check, so " ab12-cd34-ef56 " becomes
        // "AB12-CD34-EF56" and passes three groups of four hex characters.
        var code = invite.Text.Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-F0-9]{4}-[A-F0-9]{4}-[A-F0-9]{4}$"))
        { MessageBox.Show("کد دعوت باید در قالب XXXX-XXXX-XXXX وارد شود.", "کد دعوت", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Registration needs Health to return "ready"; otherwise CheckServerHealth runs to show
        // the specific reason before the warning.
        if (await api.Health() != "ready") { await CheckServerHealth(); MessageBox.Show("مرکز مدیریت IxreVio در حال حاضر برای ثبت درخواست آماده نیست. وضعیت اتصال و گواهی SSL هاست باید اصلاح شود.", "فعال‌سازی در دسترس نیست", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        try
        {
            await api.Register(identity, code);
            UpdatePublicId();
            Log("درخواست ثبت شد؛ منتظر تأیید مدیر");
            approval.Text = "در انتظار تأیید مدیر";
            approval.ForeColor = Color.DarkOrange;
            SetStatus("منتظر تأیید مدیر");
        }
        catch (Exception ex) { Log("خطای ثبت: " + ex.Message); MessageBox.Show("ثبت درخواست ناموفق: " + ex.Message); }
    }
    /// <summary>
    /// Does nothing until the device is registered; only "approved" keeps the connection, and any
    /// other status tears it down.
    /// </summary>
    private async Task CheckStatus()
    {
        if (!identity.Registered) return;
        try
        {
            var s = await api.Status(identity);
            UpdatePublicId();
            Log("وضعیت دسترسی: " + s);
            if (s == "approved")
            {
                ApprovalCache.Confirm();
                // On approval RefreshToken fetches a token and, through StartHost, opens the relay
                // socket if none is open.
                approval.Text = "تأیید شده"; approval.ForeColor = Color.SeaGreen; await RefreshToken();
                UpdateRelayStatus();
            }
            else
            {
                ApprovalCache.Revoke();
                await StopLanListener();
                // "pending" and "disabled" get their own labels; every other status falls to the
                // last label.
                approval.Text = s == "pending" ? "در انتظار تأیید" : s == "disabled" ? "مسدود شده" : "رد شده";
                approval.ForeColor = Color.DarkOrange; SetStatus(approval.Text);
                // token and relay are cleared so a later StartHost returns early until a new token
                // is issued.
                refreshTimer.Stop(); CancelReconnectConsent(); token = null; relay = null;
                await DisconnectViewer();
                if (host is not null) { await host.DisposeAsync(); host = null; }
                lastRelayPong = DateTime.MinValue; UpdateRelayStatus();
                // The flag is never reset here, so ApprovalRevoked fires at most once per form;
                // quitting lets the gate's Close really close this form instead of hiding it.
                if (!accessRevocationReported)
                {
                    accessRevocationReported = true; quitting = true;
                    ApprovalRevoked?.Invoke();
                }
            }
        }
        catch (Exception ex) { Log("خطای استعلام دسترسی: " + ex.Message); SetStatus("اختلال دسترسی به پنل"); }
    }
    /// <summary>
    /// Waits 250 ms before reading the clipboard, then checks again on the UI thread because the
    /// session may end during the wait.
    /// </summary>
    private async Task SendHostClipboardAfterCopy()
    {
        await Task.Delay(250);
        var channel = HostChannel;
        if (!hostAccepted || !grantClipboard || channel?.IsOpen != true)
            return;
        try
        {
            if (!IsDisposed)
                BeginInvoke(async () =>
                {
                    // Windows Forms clipboard access needs the UI thread; the channel identity
                    // check stops text going out on a channel that replaced the one captured
                    // before the wait.
                    if (!hostAccepted ||
                        !grantClipboard ||
                        !ReferenceEquals(channel, HostChannel) ||
                        !Clipboard.ContainsText())
                        return;

                    var text = Clipboard.GetText();
                    // Only non-empty text up to 32 × 1024 characters is sent.
                    if (text.Length <= 0 || text.Length > 32 * 1024) return;
                    try { await channel.SendJson(new { type = "clipboard", text }); }
                    catch (Exception ex) { Log("Clipboard sync: " + ex.Message); }
                });
        }
        catch (Exception ex) { Log("Clipboard sync: " + ex.Message); }
    }
    private async Task RefreshToken()
    {
        // WaitAsync(0) skips the refresh when another one is already running.
        if (!await authLock.WaitAsync(0)) return;
        try
        {
            var issued = await api.Token(identity);
            token = issued.Token;
            serverRelay = issued.PreferredRelay;
            // The relay is kept while the host is open, so a token refresh never moves a live
            // connection to another route.
            if (host?.IsOpen != true || string.IsNullOrEmpty(relay)) relay = await RelayRoute.ChooseAsync(issued.PreferredRelay);
            refreshTimer.Start();
            // Chooses between two log messages by comparing the chosen relay, ignoring case, with
            // one fixed relay address.
            Log(string.Equals(relay, RelayRoute.IranRelay, StringComparison.OrdinalIgnoreCase) ? "رله ایران انتخاب شد" : "رله Cloudflare انتخاب شد");
            // StartHost runs only for a relay that parses as an absolute URI.
            if (host?.IsOpen != true && Uri.TryCreate(relay, UriKind.Absolute, out _))
                await StartHost();
            await EnsureStandbyHost();
        }
        catch (Exception ex) { Log("خطای دریافت توکن: " + ex.Message); SetStatus("توکن اتصال دریافت نشد"); }
        finally { authLock.Release(); }
    }
    /// <summary>
    /// Tries each candidate endpoint in turn and each proxy attempt for it; the first socket that
    /// connects becomes host and the method returns.
    /// </summary>
    private async Task StartHost()
    {
        if (string.IsNullOrEmpty(relay) || string.IsNullOrEmpty(token)) return;
        await hostConnectLock.WaitAsync(lifecycle.Token);
        try
        {
        // Rechecked under the lock because another caller may have connected while this one
        // waited.
        if (host?.IsOpen == true) return;
        foreach (var endpoint in RelayRoute.Candidates(relay, serverRelay ?? relay).ToArray())
        {
            // standbyLock guards standbyHost and standbyEndpoint while deciding whether a standby
            // on the same route must be closed first.
            await standbyLock.WaitAsync(lifecycle.Token);
            bool skipForActiveStandby = false;
            try
            {
                if (RelayRoute.MustDropStandbyBeforePrimary(
                    standbyEndpoint, endpoint, standbyHost?.IsOpen == true))
                {
                    // When the standby carries the active session, that endpoint is skipped so the
                    // session is not cut.
                    if (ReferenceEquals(activeChannel, standbyHost))
                    {
                        // The standby channel carries the active session; leave it in place.
                        skipForActiveStandby = true;
                    }
                    else
                    {
                        var duplicateStandby = standbyHost;
                        standbyHost = null; standbyEndpoint = null; standbyLastPong = DateTime.MinValue;
                        if (duplicateStandby is not null) await duplicateStandby.DisposeAsync();
                        Log("اتصال پشتیبان هم‌مسیر پیش از راه‌اندازی میزبان اصلی بسته شد");
                    }
                }
            }
            finally { standbyLock.Release(); }
            if (skipForActiveStandby) continue;
            // A fresh DeskSocket is made for each attempt and disposed if Connect or the first
            // ping throws.
            foreach (var proxy in RelayRoute.ProxyAttempts(endpoint))
            {
                if (lifecycle.IsCancellationRequested || IsDisposed) return;
                var candidate = new DeskSocket();
                try
                {
                    // Handlers are attached before Connect so traffic or closure during connection
                    // reaches them.
                    candidate.Packet += msg => HostPacket(msg, candidate);
                    int closedReported = 0;
                    // The Closed handler acts only while this socket is still host;
                    // Interlocked.Exchange makes the failure report happen once per socket, and a
                    // replaced socket only logs.
                    candidate.Closed += msg => { if (ReferenceEquals(host, candidate)) { if (Interlocked.Exchange(ref closedReported, 1) == 0) { RelayRoute.ReportHostFailure(endpoint); Log("قطع میزبان در " + (endpoint == RelayRoute.IranRelay ? "ایران" : "Cloudflare") + "؛ اولویت مسیر مجدداً ارزیابی خواهد شد"); } if (ReferenceEquals(receivingChannel, candidate)) AbortReceive("ارتباط گیرنده قطع شد"); if (ReferenceEquals(activeChannel, candidate)) { MarkReconnectWindow(); hostAccepted = false; activeChannel = null; hostSession?.Finish(); hostSession = null; } lastRelayPong = DateTime.MinValue; UpdateRelayStatus(); } Log("ارتباط میزبان: " + msg); };
                    await candidate.Connect(endpoint, identity.Device, token, proxy);
                    if (host is not null) { var old = host; host = null; await old.DisposeAsync(); }
                    // lastRelayPong is reset and a ping sent at once, so MonitorRelay gives the
                    // first pong 25 s from lastHostConnected.
                    host = candidate; relay = endpoint; lastHostConnected = DateTime.UtcNow; lastRelayPong = DateTime.MinValue; await candidate.SendJson(new { type = "ping" });
                    Log("ارتباط امن برقرار شد؛ پاسخ سرور در حال بررسی است."); UpdateRelayStatus(); return;
                }
                catch (Exception ex) { var name = endpoint == RelayRoute.IranRelay ? "رله ایران" : "رله Cloudflare"; Log($"اتصال {name} ناموفق: " + ex.GetType().Name); try { await candidate.DisposeAsync(); } catch { } }
            }
            // Reached only after every proxy attempt for this endpoint failed, lowering its
            // priority in later route choices.
            RelayRoute.ReportHostFailure(endpoint);
        }
        // Reached when every endpoint failed or was skipped for an active standby.
        SetStatus("اتصال امن برقرار نشد؛ مسیر شبکه یا پراکسی بررسی شود");
        }
        finally { hostConnectLock.Release(); }
    }
}
