/*
 * Runs both sides of a remote session inside the main form. Packets from the main host socket or
 * the standby socket go through HostPacket, which answers session requests, accepts or rejects
 * them and applies the controller's input, clipboard, quality, chat and file messages. Once a
 * session is accepted, CaptureLoop streams JPEG frames and paces itself on the acknowledgements
 * that HostPacket hands back through pendingFrameAck. On the viewing side, ConnectViewer checks a
 * ten-digit ID, finds a relay where the target is online and opens a separate viewer window.
 * Socket callbacks and the UI thread share the session fields, and UI work is marshaled with
 * BeginInvoke.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Threading;

namespace IxreVio;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Keeps a second connection open on the relay that RelayRoute.OtherRelay pairs with the
    /// current one. Both locks are taken with a zero timeout, so an overlapping call returns at
    /// once instead of queuing behind a connect in progress.
    /// </summary>
    private async Task EnsureStandbyHost()
    {
        if (lifecycle.IsCancellationRequested || IsDisposed || !identity.Registered || !(token?.Length > 50) || string.IsNullOrEmpty(relay)) return;
        if (!await hostConnectLock.WaitAsync(0)) return;
        try
        {
        if (!await standbyLock.WaitAsync(0)) return;
        try
        {
            string endpoint = RelayRoute.OtherRelay(relay);
            // This one endpoint is skipped while RelayRoute reports it as cooling down.
            if (endpoint == RelayRoute.CloudflareRelay && RelayRoute.CloudflareCoolingDown) return;
            // The standby counts as verified if a pong arrived in the last 48 seconds, or if it
            // connected under 28 seconds ago and has not had time to reply. Example: connected 40
            // s ago with the last pong 50 s ago gives false.
            var verified = standbyLastPong != DateTime.MinValue && (DateTime.UtcNow - standbyLastPong).TotalSeconds < 48
                || (DateTime.UtcNow - standbyConnected).TotalSeconds < 28;
            if (RelayRoute.MayReuseStandby(standbyEndpoint, endpoint, standbyHost?.IsOpen == true, verified)) return;
            // At most one reconnect attempt runs per 20 seconds, and the stamp is set before
            // trying, so failed attempts are throttled too.
            if ((DateTime.UtcNow - standbyLastAttempt).TotalSeconds < 20) return; standbyLastAttempt = DateTime.UtcNow;
            if (standbyHost != null) {
                // A standby socket that now carries the accepted session is left alone.
                if (ReferenceEquals(activeChannel, standbyHost)) return;
                // The fields are cleared before disposing, so the old socket's Closed handler no
                // longer matches standbyHost and returns without reporting a failure or ending a
                // session.
                var old = standbyHost; standbyHost = null; standbyEndpoint = null; standbyLastPong = DateTime.MinValue;
                try { await old.DisposeAsync(); } catch { }
            }
            // Each proxy mode from RelayRoute is tried in turn, and the first successful connect
            // returns.
            foreach (var useProxy in RelayRoute.ProxyAttempts(endpoint))
            {
            var next = new DeskSocket();
            try
            {
                // Passing next lets HostPacket tell standby packets apart from the main host
                // channel.
                next.Packet += p => HostPacket(p, next);
                // The flag is per socket, and Interlocked.Exchange makes the failure report happen
                // at most once even if Closed fires more than once.
                int standbyCloseReported = 0;
                next.Closed += message => { if (!ReferenceEquals(standbyHost, next)) return;
                    if (Interlocked.Exchange(ref standbyCloseReported, 1) == 0) RelayRoute.ReportHostFailure(endpoint);
                    // If this standby had become the active channel, its closing ends the session
                    // just as peer_left does.
                    standbyLastPong = DateTime.MinValue; if (ReferenceEquals(activeChannel, next)) { MarkReconnectWindow(); hostAccepted = false; activeChannel = null; hostSession?.Finish(); hostSession = null; } Log("رله پشتیبان: " + message); };
                await next.Connect(endpoint, identity.Device, token, useProxy);
                // standbyHost is set only after Connect succeeds, so the Closed handler ignores
                // this socket until then.
                standbyHost = next;
                standbyEndpoint = endpoint;
                standbyConnected = DateTime.UtcNow;
                // The pong clock starts empty, so verification depends on the 28-second connect
                // grace until the reply to this ping arrives.
                standbyLastPong = DateTime.MinValue;
                await next.SendJson(new { type = "ping" });
                Log("رله پشتیبان در دامنه IxreVio متصل شد");
                return;
            }
            catch
            {
                // A failed socket is disposed and the loop moves on to the next proxy mode.
                try { await next.DisposeAsync(); } catch { }
            }
            }
            // Reached only when every proxy attempt failed.
            RelayRoute.ReportHostFailure(endpoint);
        }
        finally { standbyLock.Release(); }
        } finally { hostConnectLock.Release(); }
    }
    /// <summary>
    /// from names the socket the packet came from; null means the main host channel.
    /// </summary>
    private void HostPacket(JsonElement p, DeskSocket from = null)
    {
        var source = from ?? host; if (source == null) return;
        var type = Get(p, "type");
        // Password proofs are handled on any channel, ahead of the active-channel gate, because
        // they arrive before a session is accepted.
        if (type == "auth-proof") { ProcessPasswordResponse(source, Get(p, "proof")); return; }
        // Packets that are not request, pong, ping or hello are dropped unless they come from the
        // active channel.
        if (type is not ("request" or "pong" or "ping" or "hello") && !ReferenceEquals(source, activeChannel)) return;
        // On the active channel, SessionPermissions.Allows also filters by the control, clipboard
        // and file grants.
        if (ReferenceEquals(source, activeChannel) && !SessionPermissions.Allows(type, grantControl, grantClipboard, grantFileTransfer)) return;
        if (type == "pong")
        {
            if (ReferenceEquals(source, standbyHost)) standbyLastPong = DateTime.UtcNow;
            if (ReferenceEquals(source, host))
            {
                lastRelayPong = DateTime.UtcNow;
                // The main relay is reported stable only when a pong comes more than 90 seconds
                // after the host connected.
                if (relay is not null && (DateTime.UtcNow - lastHostConnected).TotalSeconds > 90) RelayRoute.ReportStableHost(relay);
                UpdateRelayStatus();
            }
            return;
        }
        // seq is clamped to 0..uint.MaxValue so the checked cast cannot overflow; a missing or
        // negative seq becomes 0, which CaptureLoop never uses for acknowledged frames.
        if (type == "frame-ack") { pendingFrameAck?.TrySetResult(checked((uint)Math.Max(0, Math.Min(uint.MaxValue, Num(p, "seq"))))); return; }
        // Protocol 2 enables acknowledged frames, and 3 or higher also enables tile frames;
        // completing peerCapabilities ends CaptureLoop's wait.
        if (type == "frame-capabilities" && hostAccepted && (int)Num(p, "protocol") >= 2)
        { peerSupportsFrameAck = true; peerSupportsTileFrames = (int)Num(p, "protocol") >= 3; peerCapabilities?.TrySetResult(true); Log("کنترل‌کننده فریم‌های قابل تأیید را پشتیبانی می‌کند"); return; }
        if (type == "request")
        {
            // A request that arrives while a session is accepted or open is rejected at once,
            // without reaching the UI thread.
            if (hostAccepted || activeChannel?.IsOpen == true) { _ = source.SendJson(new { type = "reject" }); return; }
            var remote = Get(p, "device");
            // The checks are repeated on the UI thread because the session state may change before
            // this runs.
            BeginInvoke(async () =>
            {
                if (IsDisposed) return;
                if (hostAccepted || activeChannel?.IsOpen == true) { await source.SendJson(new { type = "reject" }); return; }
                // Only one approval runs at a time: a repeat request from the same channel is
                // ignored, and any other channel is rejected.
                if (pendingApprovalChannel != null) { if (!ReferenceEquals(pendingApprovalChannel, source)) await source.SendJson(new { type = "reject" }); return; }
                pendingApprovalChannel = source;
                try
                {
                // A remembered consent for this device skips the dialog and reuses the stored
                // grants.
                if (TryResumeAuthorizedConnection(remote, source, out var remembered))
                {
                    await AcceptIncoming(source, remote, remembered.Control, remembered.Clipboard, remembered.Files);
                    Log("اتصال مجدد همان دستگاه با مجوز موقت میزبان برقرار شد");
                    return;
                }
                // The password path stays open while the dialog is shown, and it may accept the
                // channel first.
                await OfferPasswordAuthentication(source, remote);
                // A LAN channel gets a fixed label, a ten-digit ASCII ID is shown as it is, and
                // anything else gets a generic label.
                var name = ReferenceEquals(source, lanChannel) ? "رایانه شبکه داخلی" : remote.Length == 10 && remote.All(char.IsAsciiDigit) ? remote : "کاربر مجاز";
                using var form = new SessionApprovalForm(name, ReferenceEquals(source, lanChannel));
                pendingApprovalDialog = form;
                var result = form.ShowDialog(this);
                pendingApprovalDialog = null;
                // If the password path already accepted this channel, the dialog result is
                // ignored.
                if (hostAccepted && ReferenceEquals(activeChannel, source)) return;
                pendingPasswordChannel = null; pendingNonce = null; pendingOrigin = null;
                if (result == DialogResult.OK)
                {
                    // Consent is stored before accepting, so a short reconnect can resume with the
                    // same grants.
                    RememberReconnectConsent(remote, source, form.AllowShortReconnect, form.AllowControl, form.AllowClipboard, form.AllowFiles);
                    await AcceptIncoming(source, remote, form.AllowControl, form.AllowClipboard, form.AllowFiles);
                    Log("دسترسی با تأیید دستی میزبان برقرار شد");
                }
                else
                {
                    await source.SendJson(new { type = "reject" });
                    Log("درخواست رد شد");
                }
                }
                finally { pendingApprovalDialog = null; pendingApprovalChannel = null; if (ReferenceEquals(pendingPasswordChannel, source)) { pendingPasswordChannel = null; pendingNonce = null; pendingOrigin = null; } }
            });
        }
        else if (type == "input" && hostAccepted && grantControl)
        {
            // Missing fields give coordinates 0 and code 0, and down defaults to true.
            var kind = Get(p, "kind"); double x = Num(p, "x"), y = Num(p, "y"); int code = (int)Num(p, "code"); bool down = Bool(p, "down", true);
            // remoteControlHeld follows the remote down and up state of key code 17.
            NativeInput.Handle(kind, x, y, code, down); hostSession?.UpdateActivity(kind); if (kind == "key" && code == 17) remoteControlHeld = down;
        }
        else if (type == "clipboard" && hostAccepted && grantClipboard)
        {
            var text = Get(p, "text");
            // Only text of 1 to 32768 characters is applied, and the session is checked again on
            // the UI thread.
            if (text.Length > 0 && text.Length <= 32768 && !IsDisposed) BeginInvoke(() =>
            {
                if (hostAccepted && grantClipboard && ReferenceEquals(activeChannel, source)) ApplyHostClipboard(text);
            });
        }
        else if (type == "peer_left")
        {
            // This packet passes the gate only from the active channel; it ends the session,
            // aborts any file being received and opens the reconnect window.
            MarkReconnectWindow();
            if (receivingChannel != null) AbortReceive("کنترل‌کننده خارج شد");
            hostAccepted = false; activeChannel = null; Log("کنترل‌کننده خارج شد"); hostSession?.Finish(); hostSession = null; UpdateRelayStatus();
        }
        else if (type == "quality" && hostAccepted)
        {
            // Width is clamped to 480–3840 and JPEG quality to 35–95; missing fields read as 0 and
            // clamp to the minimums.
            captureWidth = Math.Clamp((int)Num(p, "width"), 480, 3840);
            captureQuality = Math.Clamp((int)Num(p, "jpeg"), 35, 95);
            Log($"کیفیت تصویر تغییر کرد: {captureWidth}px / JPEG {captureQuality}");
        }
        else if (type == "clipboard-paste" && hostAccepted && grantClipboard && grantControl)
        {
            var text = Get(p, "text");
            if (text.Length > 0 && text.Length <= 32768 && !IsDisposed) BeginInvoke(() =>
            {
                if (!hostAccepted || !grantClipboard || !grantControl || !ReferenceEquals(activeChannel, source)) return;
                try
                {
                    // The clipboard write is awaited synchronously on the UI thread, and nothing
                    // is typed if it fails.
                    if (!SafeClipboard.CopyTextAsync(text).GetAwaiter().GetResult()) return;
                    hostClipboardSeen = ClipboardVersion.Number;
                    // Code 17 is held down while 86 is pressed and released, and is released last.
                    NativeInput.Handle("key", 0, 0, 17, true);
                    NativeInput.Handle("key", 0, 0, 86, true);
                    NativeInput.Handle("key", 0, 0, 86, false);
                    NativeInput.Handle("key", 0, 0, 17, false);
                }
                catch (Exception ex) { Log("خطای پیست متن: " + ex.Message); }
            });
        }
        else if (type == "chat" && hostAccepted)
        {
            var text = Get(p, "text");
            if (text.Length > 0)
            {
                hostSession?.ReceiveChat(text);
                Log("پیام کنترل‌کننده: " + text);
                if (!IsDisposed) BeginInvoke(() =>
                {
                    tray.BalloonTipTitle = "پیام جدید از رایانه متصل";
                    // The balloon shows at most 180 characters; the full text still goes to the
                    // session window and the log.
                    tray.BalloonTipText = text.Length > 180 ? text[..180] : text;
                    tray.ShowBalloonTip(2500);
                });
            }
        }
        else if (type.StartsWith("file-") && hostAccepted && grantFileTransfer)
        {
            // true selects host-side handling; ViewerPacket passes false.
            HandleFilePacket(p, true);
        }
    }
    /// <summary>
    /// isSending prevents a second loop. The loop waits up to 1.6 s for frame-capabilities and then
    /// falls back to compatibility mode; a tile-capable peer is handed to CaptureLoopDelta.
    /// </summary>
    private async Task CaptureLoop(CancellationToken ct)
    {
        if (isSending) return; isSending = true; int failures = 0; byte[] priorFrame = null; DateTime lastFrameSentAt = DateTime.MinValue;
        try
        {
            if (peerCapabilities != null)
            {
                // Only the timeout is caught here; cancellation goes to the outer handler.
                try { await peerCapabilities.Task.WaitAsync(TimeSpan.FromMilliseconds(1600), ct); }
                catch (TimeoutException) { Log("کلاینت قدیمی: حالت سازگاری تصویر فعال شد"); }
            }
            if (peerSupportsTileFrames) { await CaptureLoopDelta(ct); return; }
            while (hostAccepted && HostChannel?.IsOpen == true && !ct.IsCancellationRequested)
            {
                try
                {
                    // Width and quality are read once per frame, so a quality packet takes effect
                    // on the next capture.
                    var capWidth = captureWidth;
                    var capQuality = captureQuality;
                    var frame = DesktopCapture.Capture(capWidth, capQuality);
                    // Each recapture lowers quality, then width, until the JPEG fits in 225,000
                    // bytes. Example: a 300 KB frame at quality 90 is retried at 55, then 2160/52,
                    // 1920/48, 1440/42 and finally 960/32.
                    if (frame.Length > 225_000) frame = DesktopCapture.Capture(capWidth, Math.Min(55L, capQuality));
                    if (frame.Length > 225_000) frame = DesktopCapture.Capture(Math.Min(capWidth, 2160), 52L);
                    if (frame.Length > 225_000) frame = DesktopCapture.Capture(Math.Min(capWidth, 1920), 48L);
                    if (frame.Length > 225_000) frame = DesktopCapture.Capture(Math.Min(capWidth, 1440), 42L);
                    if (frame.Length > 225_000) frame = DesktopCapture.Capture(960, 32L);
                    // A frame still too large is skipped, and the log fires on the 1st, 13th, 25th
                    // failure and so on.
                    if (frame.Length > 225_000) { if (++failures % 12 == 1) Log("تصویر بیش از سقف رله؛ " + frame.Length + " بایت"); await Task.Delay(300, ct); continue; }
                    // Send a frame even when the desktop is temporarily unchanged.
                    if (priorFrame != null && frame.AsSpan().SequenceEqual(priorFrame) && (DateTime.UtcNow - lastFrameSentAt).TotalSeconds < 3) { await Task.Delay(170, ct); continue; }
                    // priorFrame and lastFrameSentAt change only when a frame goes out, so an unchanged
                    // desktop is resent about every 3 seconds.
                    priorFrame = frame; lastFrameSentAt = DateTime.UtcNow;
                    var sequence = ++nextFrameSequence;
                    // Sequence 0 is skipped on wraparound because it is the number used for
                    // unacknowledged frames.
                    if (sequence == 0) sequence = ++nextFrameSequence;
                    var channel = HostChannel;
                    if (channel == null || !channel.IsOpen) return;
                    // Without acknowledgement support, frames go out with sequence 0 about every
                    // 400 ms, with no waiting.
                    if (!peerSupportsFrameAck) { await channel.SendFrame(frame, 0); sentFrameCount++; if (sentFrameCount % 10 == 0) Log("حالت کلاینت قدیمی: " + sentFrameCount + " فریم"); await Task.Delay(400, ct); continue; }
                    // pendingFrameAck is set before sending, so a fast acknowledgement is not
                    // lost, and continuations run apart from HostPacket's thread.
                    var ack = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
                    pendingFrameAck = ack;
                    var sendWatch = Stopwatch.StartNew();
                    await channel.SendFrame(frame, sequence);
                    var acked = await ack.Task.WaitAsync(TimeSpan.FromSeconds(9), ct);
                    // Any mismatched sequence ends the stream.
                    if (acked != sequence) { Log("عدم تطبیق شماره فریم؛ اتصال نیازمند بررسی است"); return; }
                    lastFrameRttMs = sendWatch.ElapsedMilliseconds;
                    sentFrameCount++;
                    if (sentFrameCount == 1) Log("اولین تصویر تأیید شد: " + frame.Length + " بایت، RTT " + lastFrameRttMs + "ms");
                    if (sentFrameCount % 10 == 0) Log("فریم‌های تأییدشده: " + sentFrameCount + " • " + lastFrameRttMs + "ms • " + (frame.Length / 1024) + "KB");
                    if (sentFrameCount % 5 == 0) hostSession?.UpdateFrames(sentFrameCount, frame.Length);
                    failures = 0;
                    // The pause shrinks as RTT grows: 115 minus RTT capped at 105, with at least
                    // 12 ms. RTT 40 gives 75 ms, and RTT 200 gives 12 ms.
                    await Task.Delay(Math.Max(12, 115 - (int)Math.Min(105, lastFrameRttMs)), ct);
                }
                catch (TimeoutException)
                {
                    Log("Timeout دریافت تأیید تصویر (۹ ثانیه)، توقف جریان قدیمی");
                    return;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Other errors are retried after 350 ms, and the loop stops after 10 failures
                    // with no acknowledged frame between them.
                    if (++failures % 4 == 1) Log("خطای ارسال تصویر: " + ex.Message);
                    await Task.Delay(350, ct);
                    if (failures >= 10) return;
                }
                finally { pendingFrameAck = null; }
            }
        }
        catch (OperationCanceledException) { }
        finally { pendingFrameAck = null; isSending = false; Log("جریان تصویر متوقف شد"); }
    }
    private async Task ConnectViewer()
    {
        // The ID must be exactly ten ASCII digits with no leading zero, after converting digits
        // and removing spaces.
        var targetId = QuavofenDisplay.AsciiDigits(remoteId.Text.Trim()).Replace(" ", "");
        if (targetId.Length != 10 || targetId[0] == '0' || !targetId.All(char.IsAsciiDigit)) { MessageBox.Show("شناسه مقصد باید دقیقاً ۱۰ رقم لاتین باشد."); return; }
        if (!await VersionGate.CanConnectAsync(this, false)) return;
        if (!identity.Registered || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(relay))
        { MessageBox.Show("ارتباط اینترنتی IxreVio آماده نیست. وضعیت شبکه و تنظیمات اتصال را بررسی کنید."); return; }
        if (targetId == identity.PublicId) { MessageBox.Show("اتصال به همان دستگاه مجاز نیست."); return; }
        // A window whose title ends with this ID is brought forward instead of opening a
        // duplicate.
        if (openSessions.Any(x => !x.IsDisposed && x.Text.EndsWith(targetId, StringComparison.Ordinal))) { openSessions.First(x => !x.IsDisposed && x.Text.EndsWith(targetId, StringComparison.Ordinal)).Activate(); return; }
        string uuid;
        try { uuid = await api.Resolve(identity, targetId); }
        catch (Exception ex) { Log("خطای یافتن مقصد: " + ex.Message); MessageBox.Show("دستگاه مقصد پیدا نشد یا مجاز نیست: " + ex.Message); return; }
        sessionLabel.Text = "در حال بررسی حضور دستگاه مقصد...";

        var selectedRelay = relay;
        var presence = new PresenceProbe.Result(false, false, "نامشخص");
        // The first candidate relay that reports the target online is chosen, and an explicit
        // offline answer is kept so the message can tell offline from unknown.
        foreach (var candidate in RelayRoute.Candidates(relay, serverRelay ?? relay))
        {
            var checkedPresence = await PresenceProbe.Check(candidate, uuid, token);
            if (checkedPresence.Online) { selectedRelay = candidate; presence = checkedPresence; break; }
            if (checkedPresence.Status == "آفلاین") presence = checkedPresence;
        }
        if (!presence.Online)
        {
            sessionLabel.Text = presence.Status == "آفلاین" ? "دستگاه مقصد آفلاین است" : "وضعیت دستگاه مقصد مشخص نیست";
            MessageBox.Show(presence.Status == "آفلاین" ? "کامپیوتر مقصد آفلاین است." : "امکان تأیید آنلاین بودن مقصد وجود ندارد. پس از بررسی ارتباط دوباره تلاش کنید.", "وضعیت دستگاه", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (presence.Busy) { MessageBox.Show("این دستگاه در حال حاضر جلسه دیگری دارد.", "وضعیت دستگاه"); return; }
        sessionLabel.Text = "● دستگاه مقصد آنلاین است";

        // The callback gives the viewer window a way to fetch a fresh token from the API.
        var viewerForm = new RemoteViewerForm(targetId, uuid, selectedRelay, token, async () => (await api.Token(identity)).Token);
        viewerForm.SessionConnected += () => { history.Record(targetId, "remote", targetId); RefreshRecentCards(); };
        // Removing the window on close lets a later connect to the same ID open a new one.
        viewerForm.SessionClosed += () => { openSessions.Remove(viewerForm); Log("پنجره اتصال " + targetId + " بسته شد."); };
        openSessions.Add(viewerForm);
        viewerForm.Show();
        viewerForm.Connect();
        Log("پنجره مستقل برای " + targetId + " باز شد؛ منتظر تصویر واقعی");
    }
    private void ViewerPacket(JsonElement p)
    {
        var type = Get(p, "type");
        // viewerAccepted is set on the socket thread right away, so SendInput's gate changes
        // before the label does.
        if (type == "accept") { viewerAccepted = true; BeginInvoke(() => { sessionLabel.Text = "اتصال برقرار است • کنترل فعال"; Log("میزبان اتصال را تأیید کرد"); }); }
        else if (type is "reject" or "peer_left") { viewerAccepted = false; BeginInvoke(() => { sessionLabel.Text = "درخواست رد یا اتصال قطع شد"; Log("جلسه پایان یافت"); }); }
        else if (type == "clipboard") { var text = Get(p, "text"); if (text.Length > 0 && text.Length <= 32768) BeginInvoke(() => { try { Clipboard.SetText(text); Log("کلیپ‌بورد دریافت شد"); } catch { } }); }
        else if (type.StartsWith("file-")) HandleFilePacket(p, false);
    }
    private async Task DisconnectViewer()
    {
        foreach (var session in openSessions.ToArray()) session.Disconnect();
        viewerAccepted = false;
        if (viewer is not null)
        {
            // Send errors are ignored so the socket is still disposed.
            try { await viewer.SendJson(new { type = "close" }); } catch { }
            await viewer.DisposeAsync(); viewer = null;
        }
        sessionLabel.Text = "اتصال برقرار نیست";
    }
    private async Task SendInput(string kind, double x, double y, int code = 0, bool down = true)
    {
        if (!viewerAccepted || viewer?.IsOpen != true) return;
        try { await viewer.SendJson(new { type = "input", kind, x, y, code, down }); } catch { }
    }
    private async Task MouseInput(string kind, MouseEventArgs e)
    {
        if (!viewerAccepted || screen.Image is null) return;
        // The position is mapped to 0..1 on the image as it is drawn, scaled to fit and centered.
        // Example: a 1000x500 control with a 1920x1080 image gives scale 0.463, drawn at 889x500
        // with ox 55.6, so a click at x 500 maps to 0.5.
        var img = screen.Image; var scale = Math.Min((double)screen.Width / img.Width, (double)screen.Height / img.Height);
        var dw = img.Width * scale; var dh = img.Height * scale; var ox = (screen.Width - dw) / 2; var oy = (screen.Height - dh) / 2;
        var x = (e.X - ox) / dw; var y = (e.Y - oy) / dh; if (x is < 0 or > 1 || y is < 0 or > 1) return;
        // The code is the wheel delta for wheel events, 2 for the right button and 1 otherwise.
        await SendInput(kind, x, y, kind == "wheel" ? e.Delta : e.Button == MouseButtons.Right ? 2 : 1);
    }
    private async Task SendClipboard()
    {
        if (!viewerAccepted || viewer == null) return;
        try
        {
            var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            // The 32768-character limit matches the receive-side limit.
            if (text.Length > 32768) { MessageBox.Show("کلیپ‌بورد بسیار طولانی است."); return; }
            await viewer.SendJson(new { type = "clipboard", text }); Log("متن کلیپ‌بورد ارسال شد");
        }
        catch (Exception ex) { Log(ex.Message); }
    }
    /// <summary>
    /// Missing keys or values of the wrong kind give "", 0 or the fallback instead of throwing.
    /// </summary>
    static string Get(JsonElement j, string key) => j.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static double Num(JsonElement j, string key) => j.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    static bool Bool(JsonElement j, string key, bool fallback) => j.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : fallback;
    /// <summary>
    /// Makes source the active channel with the given grants, tells the viewer, opens the host
    /// session window and starts streaming frames.
    /// </summary>
    private async Task AcceptIncoming(DeskSocket source, string remote, bool control, bool clipboard, bool files)
    {
        activeChannel = source; hostAccepted = true;
        grantControl = control; grantClipboard = clipboard; grantFileTransfer = files;
        peerSupportsFrameAck = false; peerSupportsTileFrames = false;
        peerCapabilities = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        await source.SendJson(new { type = "accept", grantControl = control, grantClipboard = clipboard, grantFileTransfer = files });
        hostSession?.Finish();
        var session = hostSession = new HostSessionForm(remote);
        session.EndRequested += async () =>
        {
            CancelReconnectConsent();
            if (ReferenceEquals(activeChannel, source)) { hostAccepted = false; activeChannel = null; }
            try { await source.SendJson(new { type = "reject" }); } catch { }
            session.Finish(); if (ReferenceEquals(hostSession, session)) hostSession = null;
            UpdateRelayStatus(); Log("جلسه با دستور میزبان خاتمه یافت");
        };
        session.ChatRequested += text => source.SendJson(new { type = "chat", text });
        session.Show(this);
        UpdateRelayStatus();
        _ = CaptureLoop(lifecycle.Token);
    }

    /// <summary>
    /// Keeps a manual approval that allowed a short reconnect: the same relay device may come back
    /// within two minutes of a drop (MarkReconnectWindow), at most three times, with the same
    /// grants. LAN peers are known only by address, so they are always asked again.
    /// </summary>
    private void RememberReconnectConsent(string remote, DeskSocket source, bool allowShort, bool control, bool clipboard, bool files)
    {
        CancelReconnectConsent();
        if (!allowShort || ReferenceEquals(source, lanChannel) || remote.Length == 0) return;
        resumeDeviceUuid = remote; resumeExplicitlyApproved = true; resumeSlots = 3;
        resumeCanControl = control; resumeCanClipboard = clipboard; resumeCanFiles = files;
    }

    private void CancelReconnectConsent()
    {
        resumeDeviceUuid = null; resumeWindowEnd = DateTime.MinValue; resumeExplicitlyApproved = false;
        resumeCanControl = resumeCanClipboard = resumeCanFiles = false; resumeSlots = 0;
    }

    /// <summary>Opens the two-minute window when a session with a remembered consent drops.</summary>
    private void MarkReconnectWindow()
    {
        if (resumeDeviceUuid is not null && resumeExplicitlyApproved) resumeWindowEnd = DateTime.UtcNow.AddMinutes(2);
    }

    private bool TryResumeAuthorizedConnection(string remote, DeskSocket source, out (bool Control, bool Clipboard, bool Files) grants)
    {
        grants = default;
        if (resumeDeviceUuid is null || !resumeExplicitlyApproved || resumeSlots <= 0 || ReferenceEquals(source, lanChannel)) return false;
        if (DateTime.UtcNow > resumeWindowEnd || !string.Equals(remote, resumeDeviceUuid, StringComparison.OrdinalIgnoreCase)) return false;
        resumeSlots--; resumeWindowEnd = DateTime.MinValue;
        grants = (resumeCanControl, resumeCanClipboard, resumeCanFiles);
        return true;
    }
}
