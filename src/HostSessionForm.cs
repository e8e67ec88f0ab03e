/*
 * Shows the host a right-to-left session window with a status line, a chat log, a message box and
 * a button that ends access at once. Sending and ending are handed to the subscribers of
 * ChatRequested and EndRequested. Incoming chat, activity and frame updates arrive through public
 * methods that repost themselves onto the UI thread. A close by the user only minimizes the
 * window, and Finish is what ends it.
 */
namespace IxreVio;

using System.Drawing;
using System.Windows.Forms;

internal sealed class HostSessionForm : Form
{
    readonly Label state = new() { Dock = DockStyle.Top, Height = 36, ForeColor = Color.FromArgb(110, 225, 169) };
    readonly Label activity = new() { Dock = DockStyle.Top, Height = 28, ForeColor = Color.FromArgb(186, 202, 225) };
    /// <summary>
    /// UTC time of the last accepted activity update, used to let at most one through per second.
    /// </summary>
    DateTime lastActivity = DateTime.MinValue;
    readonly TextBox messages = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(17, 25, 37), ForeColor = Color.White };
    readonly TextBox input = new() { Dock = DockStyle.Fill, MaxLength = 3000, PlaceholderText = "پیام برای کنترل\u200Cکننده", BackColor = Color.FromArgb(30, 42, 58), ForeColor = Color.White };

    public event Func<Task>? EndRequested;
    public event Func<string, Task>? ChatRequested;

    public HostSessionForm(string viewerId)
    {
        Text = "IxreVio — جلسه فعال"; StartPosition = FormStartPosition.CenterScreen; MinimumSize = new(450, 340); Size = new(510, 440);
        BackColor = Color.FromArgb(28, 36, 50); ForeColor = Color.White; Font = new (FontBook.Family, 11F); RightToLeft = RightToLeft.Yes;

        var title = new Label { Dock = DockStyle.Top, Height = 43, Text = "جلسه اتصال فعال", Font = new(FontBook.Family, 12, FontStyle.Bold) };
        state.Text = "● متصل"; activity.Visible = false;
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 52 };
        var send = new Button { Text = "ارسال", Dock = DockStyle.Left, Width = 110, BackColor = Color.FromArgb(255, 113, 51) };
        // Enter without Shift sends, and SuppressKeyPress keeps the key from reaching the box.
        send.Click += async (_, _) => await Send(); input.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; await Send(); } };
        bottom.Controls.Add(input); bottom.Controls.Add(send);
        var end = new Button { Text = "قطع فوری دسترسی", Dock = DockStyle.Bottom, Height = 43, BackColor = Color.FromArgb(151, 51, 69), ForeColor = Color.White }; end.Click += async (_, _) => { if (EndRequested != null) await EndRequested(); };
        // Docking runs from the last-added control back, so title takes the top first with state
        // under it, end takes the very bottom with the input row above it, and messages fills the
        // rest.
        Controls.Add(messages); Controls.Add(bottom); Controls.Add(end); Controls.Add(state); Controls.Add(title);
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; WindowState = FormWindowState.Minimized; } };
    }

    async Task Send()
    {
        // The text is echoed and the box cleared only after ChatRequested completes; on an
        // exception the text stays in the box and the error message is logged instead.
        string text = input.Text.Trim(); if (text.Length == 0 || ChatRequested == null) return;
        try { await ChatRequested(text); Add("میزبان", text); input.Clear(); }
        catch (Exception ex) { Add("خطا", ex.Message); }
    }
    void Add(string side, string text)
    {
        // Calls from other threads are reposted through BeginInvoke, and a failure to post is
        // swallowed, so the message is simply dropped.
        if (IsDisposed) return; if (InvokeRequired) { try { BeginInvoke(() => Add(side, text)); } catch { } return; }
        messages.AppendText($"{DateTime.Now:HH:mm:ss} {side}: {text}{Environment.NewLine}");
    }
    public void ReceiveChat(string text) => Add("کنترل\u200Cکننده", text);
    public void UpdateActivity(string kind)
    {
        // Updates within one second of the last accepted one are dropped; the timestamp is taken
        // before the call is marshalled.
        if (IsDisposed || DateTime.UtcNow - lastActivity < TimeSpan.FromSeconds(1)) return;
        lastActivity = DateTime.UtcNow;
        if (InvokeRequired) { try { BeginInvoke(() => UpdateActivityCore(kind)); } catch { } return; }
        UpdateActivityCore(kind);
    }

    void UpdateActivityCore(string kind)
    {
    }
    public void UpdateFrames(int frames, int bytes)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(() => UpdateFrames(frames, bytes)); } catch { } return; }
        state.Text = "● متصل";
    }
    public void Finish()
    {
        // Disposing sets IsDisposed, so every later update call returns early.
        if (IsDisposed) return;
        if (InvokeRequired)
        { try { BeginInvoke(Finish); } catch { } return; }
        Dispose();
    }
}
