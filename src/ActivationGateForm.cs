/*
 * Gates entry to the main workspace on device approval. An unregistered identity gets
 * invitation-code entry, and a registered one gets a status check; MainForm opens only when the
 * server reports approved, or when the status call throws and a cached approval is under 24 hours
 * old. Control enters through Verify from the Shown event, the refresh button and a 9-second
 * timer. Submit registers the device and then calls VerifyStatusOnly directly. The busy flag keeps
 * these async handlers from overlapping, and transitioning shuts them out while MainForm is open.
 */
using System.Text.RegularExpressions;
namespace IxreVio;

internal sealed class ActivationGateForm : Form
{
    private readonly DeviceIdentity identity;
    /// <summary>
    /// Not readonly because a confirmed network settings dialog swaps in a fresh ControlApi, but
    /// only when the current one is exactly ControlApi and not an injected subclass.
    /// </summary>
    private ControlApi api;
    /// <summary>
    /// busy serialises Submit and Verify, started makes the first Verify run once on Shown, and
    /// transitioning is true while MainForm owns the session.
    /// </summary>
    private bool busy, started, transitioning;
    private MainForm? main;
    private readonly Color background = Color.FromArgb(15, 18, 25), surface = Color.FromArgb(27, 32, 43), ink = Color.FromArgb(236, 243, 252), muted = Color.FromArgb(163, 177, 198), accent = Color.FromArgb(255, 113, 51);
    private readonly QuavofenText title = new(), hint = new(), status = new(), device = new(), instructions = new();
    private readonly QuavofenButton send = new(), refresh = new();
    private readonly TextBox invitation = new();
    /// <summary>
    /// The timer only calls Verify; VerifyStatusOnly starts it for every non-approved outcome and
    /// stops it on approval or offline entry.
    /// </summary>
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 9000 };
    private readonly QuavofenPanel card = new();
    private readonly QuavofenPanel heading;
    private readonly QuavofenText brand, subtitle, privacy;
    private readonly Panel accentDot;
    private readonly QuavofenButton networkSettings;

    public ActivationGateForm(DeviceIdentity? deviceIdentity = null, ControlApi? controlApi = null)
    {
        identity = deviceIdentity ?? DeviceIdentity.Load(); api = controlApi ?? new ControlApi();
        Text = identity.Registered ? "IxreVio | بررسی مجوز دستگاه" : "IxreVio | فعال\u200Cسازی اولیه";
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new(820, 550); MinimumSize = new(720, 560); MaximumSize = new(1200, 770); BackColor = background; ForeColor = ink; Font = new(FontBook.Family, 11); RightToLeft = RightToLeft.Yes;
        // If the executable's icon cannot be extracted, the error is swallowed and the form keeps
        // its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        heading = new QuavofenPanel { FillColor = Color.FromArgb(46, 39, 41), EndColor = Color.FromArgb(25, 45, 68), StrokeColor = Color.FromArgb(77, 70, 77), CornerRadius = 20 };
        Controls.Add(heading);
        brand = NewText("IxreVio  |  کیمی\u200Cدسک", 21, true, Color.White); heading.Controls.Add(brand);
        subtitle = NewText("راه\u200Cاندازی امن و تأیید دسترسی دستگاه", 11, false, Color.FromArgb(205, 220, 241)); heading.Controls.Add(subtitle);
        accentDot = new Panel { BackColor = accent, Height = 9, Width = 9 }; heading.Controls.Add(accentDot);
        networkSettings = new QuavofenButton { Text = "تنظیمات شبکه", ActiveColor = Color.FromArgb(55, 70, 94), HoverColor = Color.FromArgb(66, 86, 111), TextColor = Color.White, Font = new(FontBook.Family, 10, FontStyle.Bold) }; heading.Controls.Add(networkSettings);
        networkSettings.Click += delegate { using var form = new NetworkSetupForm(); if (form.ShowDialog(this) == DialogResult.OK) { if (api.GetType() == typeof(ControlApi)) api = new ControlApi(); _ = Verify(); } };
        card.FillColor = surface; card.StrokeColor = Color.FromArgb(50, 62, 81); card.CornerRadius = 18; Controls.Add(card);
        title = NewText("در حال بررسی مجوز دستگاه", 16, true, ink);
        hint = NewText("برای ادامه باید دستگاه شما توسط مدیر تأیید شده باشد.", 11, false, muted);
        instructions = NewText("کد دعوت فقط هنگام راه\u200Cاندازی اولیه دریافت می\u200Cشود.", 10, false, muted);
        // The device ID is forced left-to-right with a Latin font so its characters keep their
        // order inside the right-to-left form.
        device = NewText("شناسه دستگاه: " + identity.PublicId, 14, true, Color.FromArgb(145, 205, 255)); device.RightToLeft = RightToLeft.No; device.Font = new("Segoe UI", 16, FontStyle.Bold);
        status = NewText("در حال برقراری ارتباط امن...", 11, false, Color.FromArgb(255, 189, 125)); status.AutoSize = false; status.TextAlign = ContentAlignment.MiddleRight; status.Height = 54;
        foreach (Control control in new Control[] { title, hint, instructions, device, status }) card.Controls.Add(control);
        // MaxLength 14 fits exactly the XXXX-XXXX-XXXX format that Submit validates: twelve
        // characters plus two hyphens.
        invitation.Font = new("Segoe UI", 18, FontStyle.Bold); invitation.PlaceholderText = "AB12-CD34-EF56 یا خالی"; invitation.TextAlign = HorizontalAlignment.Center; invitation.RightToLeft = RightToLeft.No; invitation.MaxLength = 14; invitation.BackColor = Color.FromArgb(16, 22, 32); invitation.ForeColor = ink; invitation.BorderStyle = BorderStyle.FixedSingle;
        invitation.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = Submit(); } }; card.Controls.Add(invitation);
        send.Text = "ثبت دستگاه (با کد یا بدون کد)"; send.ActiveColor = accent; send.HoverColor = Color.FromArgb(232, 91, 36); send.TextColor = Color.White; send.Font = new(FontBook.Family, 11, FontStyle.Bold); send.Click += (_, _) => _ = Submit(); card.Controls.Add(send);
        refresh.Text = "بررسی دوباره وضعیت"; refresh.ActiveColor = Color.FromArgb(55, 70, 94); refresh.HoverColor = Color.FromArgb(66, 86, 111); refresh.TextColor = ink; refresh.Click += (_, _) => _ = Verify(); card.Controls.Add(refresh);
        privacy = NewText("TLS امن  •  دعوت\u200Cنامه معتبر  •  تأیید مدیر  •  رضایت میزبان هنگام اتصال", 10, false, muted); Controls.Add(privacy);
        Resize += (_, _) => LayoutSurface(); LayoutSurface();
        invitation.Visible = !identity.Registered; send.Visible = !identity.Registered; if (identity.Registered) instructions.Visible = false;
        // Every input starts disabled, so nothing can be sent before the first Verify finishes and
        // its finally block re-enables the controls that fit.
        invitation.Enabled = false; send.Enabled = false; refresh.Enabled = false;
        // Without the started flag, a second Shown event (after MainForm hands control back and
        // Show is called) would start another initial Verify on top of the one already issued.
        poll.Tick += (_, _) => _ = Verify(); Shown += (_, _) => { if (!started) { started = true; _ = Verify(); } }; FormClosed += (_, _) => poll.Dispose();
    }
    private QuavofenText NewText(string message, int point, bool strong, Color color) => new() { Text = message, ForeColor = color, Font = new(FontBook.Family, point, strong ? FontStyle.Bold : FontStyle.Regular), RightToLeft = RightToLeft.Yes, TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent };
    /// <summary>
    /// Two layouts: with the invitation box hidden, status spans the card and refresh is centred;
    /// for a 690-wide card, status is 636 wide and refresh sits at x = (690 - 240) / 2 = 225.
    /// </summary>
    private void ArrangeAuthControls()
    {
        int width = card.Width;
        if (!invitation.Visible)
        {
            status.SetBounds(27, 167, Math.Max(1, width - 54), 56);
            status.TextAlign = ContentAlignment.MiddleCenter;
            refresh.SetBounds(Math.Max(25, (width - 240) / 2), 235, 240, 46);
            return;
        }
        // With the invitation box shown, status and refresh share the left side; at width 690,
        // status is 320 wide and refresh is min(220, 336) = 220.
        status.SetBounds(25, 181, Math.Max(160, width - 370), 55);
        status.TextAlign = ContentAlignment.MiddleRight;
        refresh.SetBounds(25, 239, Math.Min(220, width - 354), 44);
    }
    /// <summary>
    /// Central screen update: it sets the texts and the visibility of the invitation controls, then
    /// recomputes enabled state and positions, so every outcome goes through one place.
    /// </summary>
    private void State(string heading, string description, string message, bool showInvitation)
    {
        title.Text = heading; hint.Text = description; status.Text = message; invitation.Visible = showInvitation; send.Visible = showInvitation; instructions.Visible = showInvitation;
        if (showInvitation) instructions.Text = "با کد اختصاصی تأیید خودکار؛ بدون کد نیازمند تأیید مدیر است.";
        // Because enablement depends on busy, calling State in the middle of Submit or Verify
        // keeps the inputs disabled until their finally blocks run.
        invitation.Enabled = showInvitation && !busy; send.Enabled = showInvitation && !busy; refresh.Enabled = !busy; ArrangeAuthControls();
        // The three labels are re-anchored to the card's right edge in case the new text changed
        // their width.
        title.Left = card.Width - title.Width - 25; hint.Left = card.Width - hint.Width - 25; instructions.Left = card.Width - instructions.Width - 25;
    }
    private async Task Submit()
    {
        // A registered identity never submits again; Enter and the button are ignored in that
        // case.
        if (busy || identity.Registered) return;
        string code = invitation.Text.Trim().ToUpperInvariant();
        // An empty code passes and registers without an invitation (admin approval path). Input is
        // upper-cased first, so ab12-cd34-ef56 is accepted.
        if (code.Length > 0 && !Regex.IsMatch(code, "^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$")) { State("کد دعوت نامعتبر", "قالب صحیح مانند AB12-CD34-EF56 است.", "ابتدا کد معتبر وارد کنید.", true); return; }
        busy = true; send.Enabled = false; refresh.Enabled = false;
        State("در حال ثبت درخواست", "اطلاعات از طریق HTTPS معتبر ارسال می\u200Cشود.", "لطفاً منتظر بمانید...", true);
        // VerifyStatusOnly is called directly because busy is still true here and Verify would
        // return at once.
        try { await api.Register(identity, code); invitation.Clear(); poll.Start(); State("در انتظار تأیید مدیر", "درخواست شما ثبت شد؛ مدیر باید مجوز دستگاه را تأیید کند.", "این صفحه خودکار وضعیت را بررسی می\u200Cکند.", false); await VerifyStatusOnly(); }
        catch (Exception error) { State("ثبت درخواست ناموفق", "ارتباط یا اطلاعات دعوت\u200Cنامه را بررسی کنید.", error.Message, true); }
        finally { busy = false; refresh.Enabled = true; invitation.Enabled = !identity.Registered && invitation.Visible; send.Enabled = !identity.Registered && send.Visible; }
    }
    private async Task Verify()
    {
        // Verify also bails while MainForm is open, so leftover timer ticks or clicks cannot
        // reopen or alter the gate.
        if (busy || transitioning) return;
        busy = true; refresh.Enabled = false;
        try
        {
            if (!identity.Registered)
            {
                // Unregistered devices only probe health; "ready" offers registration, and any
                // other string is shown as an error, with two specific codes given their own
                // messages.
                string health = await api.Health();
                if (health == "ready") { State("فعال\u200Cسازی اولیه IxreVio", "برای فعال\u200Cسازی خودکار کد شخصی وارد کنید؛ ثبت بدون کد نیاز به تأیید مدیر دارد.", "ارتباط امن با پنل مدیریت برقرار است.", true); return; }
                State("اتصال به مرکز مدیریت ناموفق بود", "فعلاً امکان ثبت درخواست وجود ندارد؛ بعداً دوباره تلاش کنید.", health == "ssl_invalid" ? "گواهی SSL نامعتبر است." : health == "http_503" ? "پنل مدیریت در حال راه\u200Cاندازی است." : "خطای ارتباط: " + health, false); return;
            }
            // Registered devices skip the health probe and go straight to the status query.
            await VerifyStatusOnly();
        }
        finally { busy = false; refresh.Enabled = true; invitation.Enabled = !identity.Registered && invitation.Visible; send.Enabled = !identity.Registered && send.Visible; }
    }
    /// <summary>
    /// Maps the server status to a screen. Only "approved" refreshes the cache; any other answer
    /// deletes it, so the offline fallback only applies when the server cannot be reached.
    /// </summary>
    private async Task VerifyStatusOnly()
    {
        try
        {
            string status = await api.Status(identity);
            if (status == "approved")
            {
                // The cache is written before the workspace opens, so the 24-hour offline window
                // counts from this last online approval.
                ApprovalCache.Confirm();
                State("مجوز دستگاه تأیید شد", "در حال ورود به محیط کنترل از راه دور...", "تأیید شده", false);
                poll.Stop();
                OpenWorkspace();
            }
            else
            {
                ApprovalCache.Revoke();
                if (status == "pending") { State("در انتظار تأیید مدیر", "درخواست ثبت شده است و هنوز تأیید نشده.", "بررسی خودکار هر ۹ ثانیه انجام می\u200Cشود.", false); poll.Start(); }
                else if (status == "disabled") { State("دسترسی این دستگاه مسدود شده", "برای بررسی و فعال\u200Cسازی مجدد با مدیر سامانه تماس بگیرید.", "دسترسی کنترل از راه دور غیرفعال است.", false); poll.Start(); }
                else if (status == "rejected") { State("درخواست دسترسی رد شده", "مدیر می\u200Cتواند از پنل، درخواست شما را دوباره برای بررسی باز کند.", "امکان ورود تا تأیید جدید وجود ندارد.", false); poll.Start(); }
                else { State("وضعیت نامشخص", "لطفاً دوباره تلاش کنید.", "وضعیت: " + status, false); poll.Start(); }
            }
        }
        catch (Exception error)
        {
            // The offline path is taken only when the query throws and the cached timestamp is
            // between 0 and 24 hours old; otherwise the error is shown and polling continues.
            if (identity.Registered && ApprovalCache.IsFresh()) { State("حالت آفلاین شبکه داخلی", "تأیید قبلی دستگاه هنوز معتبر است.", "امکان اتصال LAN تا ۲۴ ساعت از آخرین تأیید آنلاین برقرار است.", false); poll.Stop(); OpenWorkspace(); return; }
            State("استعلام وضعیت ممکن نشد", "بدون تأیید معتبر، محیط کنترل از راه دور باز نمی\u200Cشود.", error.Message, false); poll.Start();
        }
    }
    private void OpenWorkspace()
    {
        // transitioning blocks a second MainForm if approval arrives twice, for example from a
        // timer tick racing a refresh.
        if (transitioning || IsDisposed) return;
        transitioning = true;
        try
        {
            main = new MainForm(identity, api);
            main.ApprovalRevoked += () =>
            {
                if (IsDisposed || main is null) return;
                // transitioning is cleared before main.Close so the FormClosed handler below sees
                // false and does not close the gate too.
                transitioning = false;
                main.Close();
                main = null;
                Show();
                _ = Verify();
            };
            // Closing MainForm by the user ends the application flow by closing this gate; a
            // revocation-driven close is excluded by the flag reset above.
            main.FormClosed += (_, _) => { if (!IsDisposed && transitioning) Close(); };
            main.Show();
            Hide();
        }
        catch (Exception error)
        {
            // On failure the flag is reset so Verify and the timer can try again.
            transitioning = false;
            Show();
            State("خطای ورود به محیط اصلی", "برنامه نتوانست صفحه اصلی را باز کند.", error.Message, false);
        }
    }
    private void LayoutSurface()
    {
        // Card width is clamped to 550..690 and centred; a client width of 820 gives min(690, 770)
        // = 690 and x = (820 - 690) / 2 = 65.
        int width = Math.Min(690, Math.Max(550, ClientSize.Width - 50));
        int x = (ClientSize.Width - width) / 2;
        heading.SetBounds(x, 19, width, 125);
        brand.Location = new Point(heading.Width - brand.Width - 26, 16);
        subtitle.Location = new Point(heading.Width - subtitle.Width - 28, 67);
        accentDot.Location = new Point(27, 31);
        networkSettings.SetBounds(20, 82, 157, 33);
        card.SetBounds(x, 161, width, 300);
        title.Location = new Point(width - title.Width - 25, 17);
        hint.Location = new Point(width - hint.Width - 25, 63);
        device.Location = new Point(Math.Max(25, width - device.Width - 25), 101);
        instructions.Location = new Point(width - instructions.Width - 25, 145);
        invitation.SetBounds(width - 325, 183, 300, 44);
        send.SetBounds(width - 325, 239, 300, 44);
        // These two bounds are provisional; ArrangeAuthControls at the end overrides them
        // according to whether the invitation box is visible.
        refresh.SetBounds(25, 239, Math.Min(220, width - 354), 44);
        status.SetBounds(25, 181, Math.Max(185, width - 370), 55);
        // The privacy line sits at least 9 px below the card, pushed toward the bottom of the
        // window when there is room.
        privacy.Location = new Point(x + width - privacy.Width - 9, Math.Max(card.Bottom + 9, ClientSize.Height - privacy.Height - 15));
        ArrangeAuthControls();
    }
}
/// <summary>
/// Stores the UTC time of the last online approval, encrypted with DPAPI for the current Windows
/// user, so another account cannot read or forge it.
/// </summary>
internal static class ApprovalCache
{
    private static readonly string PathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreVio", "last-approved.bin");
    private const int Hours = 24;
    internal static bool IsFresh()
    {
        try
        {
            if (!File.Exists(PathName)) return false;
            // Any failure (a missing directory, a damaged or foreign blob, a decryption error)
            // reaches the catch and counts as not fresh.
            var payload = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(PathName), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // The payload must be exactly the 8 bytes of an Int64 tick count; a timestamp in the
            // future gives a negative age and is rejected, as is anything older than 24 hours.
            try { if (payload.Length != 8) return false; long ticks = BitConverter.ToInt64(payload, 0); DateTime time = new(ticks, DateTimeKind.Utc); TimeSpan age = DateTime.UtcNow - time; return age >= TimeSpan.Zero && age <= TimeSpan.FromHours(Hours); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
        }
        catch { return false; }
    }
    internal static void Confirm()
    {
        // Writing to a .tmp file and then moving it over the target means a reader sees either the
        // old blob or the complete new one, never a half-written file. Errors are ignored, so a
        // failed write simply leaves no offline window.
        try { Directory.CreateDirectory(Path.GetDirectoryName(PathName)!); byte[] protectedTicks = System.Security.Cryptography.ProtectedData.Protect(BitConverter.GetBytes(DateTime.UtcNow.Ticks), null, System.Security.Cryptography.DataProtectionScope.CurrentUser); File.WriteAllBytes(PathName + ".tmp", protectedTicks); File.Move(PathName + ".tmp", PathName, true); }
        catch { }
    }
    /// <summary>
    /// Deletion errors are swallowed; a cache that stays on disk is still limited by the 24-hour
    /// age check.
    /// </summary>
    internal static void Revoke() { try { File.Delete(PathName); } catch { } }
}
