/*
 * Handles consent-based file transfer in both directions, streams changed screen regions from the
 * host, runs the local-network listener and direct connections, and answers unattended-password
 * challenges. A file send is a handshake: SendFile sends an offer and waits on transferReady.
 * HandleFilePacket completes transferReady when the peer answers, and on the receiving side it
 * writes chunks to a .part file whose size and SHA-256 are checked before it is renamed into
 * Downloads. CaptureLoopDelta sends one tile, then waits for that tile's acknowledgement through
 * pendingFrameAck before sending the next. Fields such as activeChannel, lanChannel,
 * receivingChannel and hostAccepted are shared by these paths, and the LAN close handler and
 * StopLanListener reset them. Password login runs in order: OfferPasswordAuthentication stores the
 * nonce, channel and time, and ProcessPasswordResponse uses them for one check.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace IxreVio;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Dispatches one file-transfer packet for either role; receivedByHost selects the host
    /// channel, otherwise the viewer socket. Replies to our own offer complete transferReady only
    /// when the id equals the pending transferId. An offer starts a consent prompt on the UI
    /// thread. Chunk and end packets are processed only while a receiving stream is open and the
    /// packet matches the accepted offer's channel and id.
    /// </summary>
    private void HandleFilePacket(JsonElement p, bool receivedByHost)
    {
        var type = Get(p, "type");
        var id = Get(p, "id");
        var socket = receivedByHost ? HostChannel : viewer;
        if (socket is null) return;
        // On the host side every packet is dropped unless the session is accepted, file transfer
        // is granted and the packet came on the current active channel, so a second or stale
        // connection cannot push files.
        if (receivedByHost && (!hostAccepted || !grantFileTransfer || !ReferenceEquals(socket, activeChannel))) return;
        // TrySetResult lets only the first ready or reject for this id take effect; later
        // duplicates do nothing.
        if (type == "file-ready" && transferReady is not null && id == transferId) transferReady.TrySetResult(true);
        else if (type == "file-reject" && transferReady is not null && id == transferId) transferReady.TrySetResult(false);
        else if (type == "file-done") Log("انتقال فایل موفق: " + Get(p, "name"));
        else if (type == "file-offer")
        {
            // Do not create or open anything until the user accepts the offer.
            string name = Get(p, "name"); long size = (long)Num(p, "size"); string hash = Get(p, "sha256");
            // Only one incoming transfer at a time: a pending prompt or an open receiving stream rejects
            // any new offer at once. An offer that fails the name, id, hash or size check against
            // MaxFileSize is also rejected.
            if (receivingOfferPending || receivingStream is not null || !FileTransferSecurity.ValidOffer(name, id, hash, size, MaxFileSize))
            {
                socket.SendJson(new { type = "file-reject", id = id });
                return;
            }
            // BeginInvoke cannot be used on a disposed form, so the offer is left unanswered here.
            if (IsDisposed || Disposing) return;
            // Set before the prompt is queued, so a second offer that arrives while the dialog is
            // pending is rejected by the check above. The finally block clears it.
            receivingOfferPending = true;
            // The prompt runs on the UI thread through BeginInvoke, so the packet handler returns
            // immediately instead of blocking on a modal dialog.
            BeginInvoke(new Action(async () =>
            {
                try
                {
                    if (!socket.IsOpen) return;
                    var accept = MessageBox.Show("کاربر مقابل می‌خواهد فایل «" + name + "» (" + Math.Ceiling(size / 1024.0) + " KB) را ارسال کند.\nآیا دریافت می‌کنید؟", "انتقال فایل", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // The socket and host permissions can change while the dialog is open, so they
                    // are checked again after the user answers.
                    if (accept != DialogResult.Yes || !socket.IsOpen || receivedByHost && (!hostAccepted || !grantFileTransfer || !ReferenceEquals(socket, activeChannel)))
                    {
                        if (socket.IsOpen) await socket.SendJson(new { type = "file-reject", id = id });
                        return;
                    }
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "IxreVio");
                    Directory.CreateDirectory(dir);
                    // The local-time prefix keeps repeated sends of the same name apart when they
                    // are at least a second apart.
                    receivingPath = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + name);
                    // CreateNew throws if the .part file already exists rather than overwriting
                    // it. The catch below then aborts the receive and rejects the offer.
                    receivingStream = new FileStream(receivingPath + ".part", FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    receivingSize = size; receivingWritten = 0;
                    // Stored in lowercase; the final comparison ignores case in any event.
                    receivingExpectedHash = hash.ToLowerInvariant();
                    // The id and channel are kept so FileTransferSecurity.Matches can tie later
                    // chunks to this offer.
                    receivingId = id; receivingChannel = socket;
                    // file-ready is sent only after the stream and all receiving fields are set.
                    // The sender waits for this reply before sending chunks, so its chunks find
                    // the receiving stream ready.
                    await socket.SendJson(new { type = "file-ready", id = id });
                    Log("پذیرش دریافت فایل " + name);
                }
                catch (Exception ex)
                {
                    // Any failure while preparing, such as creating the folder or an existing
                    // .part file, ends the receive attempt and tells the sender the offer was
                    // rejected.
                    AbortReceive("خطای آماده‌سازی دریافت: " + ex.GetType().Name);
                    if (socket.IsOpen) try { await socket.SendJson(new { type = "file-reject", id = id }); } catch { }
                }
                finally { receivingOfferPending = false; }
            }));
        }
        else if (type is not ("file-chunk" or "file-end")) return;
        else if (receivingStream is null) return;
        else if (!FileTransferSecurity.Matches(receivingChannel, socket, receivingId, id)) { socket.SendJson(new { type = "file-reject", id = id }); return; }
        else if (type == "file-chunk")
        {
            try
            {
                string chunk = Get(p, "data");
                // The encoded text is capped at 25000 characters, which decodes to at most 18750
                // bytes. The sender's 18000-byte buffer encodes to 24000 characters, inside this
                // limit.
                if (chunk.Length < 1 || chunk.Length > 25000)
                    throw new IOException("Chunk exceeds limit");
                var bytes = Convert.FromBase64String(chunk);
                // Refuses to write past the declared size. For example, with size 100 and 90 bytes
                // written, a 20-byte chunk gives 110 > 100, so the receive is aborted.
                if (bytes.Length < 1 || receivingWritten + bytes.Length > receivingSize)
                    throw new IOException("File larger than declared");
                // The size check above runs first, so the .part file never grows past the declared
                // size.
                receivingStream.Write(bytes);
                receivingWritten += bytes.Length;
            }
            catch (Exception ex) { AbortReceive(ex.GetType().Name); }
        }
        else
        {
            try
            {
                // The stream is closed before hashing so all written bytes are on disk when read
                // back. Setting receivingStream to null makes any later chunks for this transfer be
                // ignored.
                receivingStream.Dispose(); receivingStream = null;
                // A short file aborts here, before the hash is computed.
                if (receivingWritten != receivingSize) throw new IOException("Incomplete file");

                // Final SHA-256 check before publishing the file to Downloads.
                var temp = receivingPath + ".part";
                // The whole file is read into memory; its size is bounded by the MaxFileSize check
                // on the offer. ToHexString gives uppercase text, so the comparison below ignores
                // case.
                var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(temp)));
                if (!string.Equals(actual, receivingExpectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("SHA-256 mismatch");
                // overwrite is false, so an existing file with the final name makes Move throw,
                // and the catch aborts the receive.
                File.Move(temp, receivingPath, false);
                string publishedName = Path.GetFileName(receivingPath);
                Log("فایل سالم دریافت شد: " + receivingPath);
                // Clears the receiving state so the next offer passes the check at the top;
                // receivingStream is already null.
                receivingPath = receivingExpectedHash = receivingId = null; receivingChannel = null; receivingWritten = receivingSize = 0;
                // file-done carries the published name, which the sender's branch above logs.
                socket.SendJson(new { type = "file-done", id = id, name = publishedName });
            }
            catch (Exception ex) { AbortReceive(ex.GetType().Name); }
        }
    }

    /// <summary>
    /// Viewer-side sender. It picks a file, hashes it and offers it, then waits up to 30 seconds
    /// for HandleFilePacket to deliver the peer's answer through transferReady. It then streams
    /// chunks and an end packet. Success here only means sending finished; the receiver publishes
    /// the file after its own size and SHA-256 check.
    /// </summary>
    private async Task SendFile()
    {
        if (!viewerAccepted || viewer?.IsOpen != true) { MessageBox.Show("ابتدا اتصال باید تأیید شود."); return; }
        using var open = new OpenFileDialog { Title = "ارسال فایل به رایانه مقابل" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        var info = new FileInfo(open.FileName);
        // Empty files and files over MaxFileSize are refused locally, matching the receiver's
        // offer validation.
        if (info.Length <= 0 || info.Length > MaxFileSize)
        {
            MessageBox.Show("نسخه پیش‌نمایش فقط فایل‌های ۱ بایت تا ۸ مگابایت را منتقل می‌کند."); return;
        }
        try
        {
            var all = await File.ReadAllBytesAsync(info.FullName);
            // The hash covers the bytes read here, but the file is opened again for streaming. A
            // change to the file in between makes the receiver's hash check fail.
            string sha = Convert.ToHexString(SHA256.HashData(all)).ToLowerInvariant();
            // transferId and transferReady must exist before the offer is sent, because a fast
            // reply is recognised only when transferReady is non-null and the id matches.
            transferId = Guid.NewGuid().ToString("N");
            // RunContinuationsAsynchronously keeps the code after the await from running inline on
            // the packet thread that calls TrySetResult.
            transferReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await viewer.SendJson(new { type = "file-offer", id = transferId, name = info.Name, size = info.Length, sha256 = sha });
            Log("درخواست ارسال فایل: " + info.Name);
            // With no answer in 30 seconds, WaitAsync throws TimeoutException, which is logged
            // below. The finally then clears the pending state so a late reply is ignored.
            bool accepted = await transferReady.Task.WaitAsync(TimeSpan.FromSeconds(30));
            if (!accepted) { MessageBox.Show("مقصد دریافت فایل را نپذیرفت."); return; }
            using var stream = File.OpenRead(info.FullName);
            // 18000 bytes encode to exactly 24000 Base64 characters, under the receiver's
            // 25000-character limit.
            var buffer = new byte[18000]; int r;
            // The loop stops as soon as the viewer socket closes; in that case no file-end is sent
            // and the receiver is left waiting.
            while ((r = await stream.ReadAsync(buffer)) > 0 && viewer?.IsOpen == true)
                await viewer.SendJson(new { type = "file-chunk", id = transferId, data = Convert.ToBase64String(buffer, 0, r) });
            if (viewer?.IsOpen == true) await viewer.SendJson(new { type = "file-end", id = transferId });
            Log("فایل ارسال شد؛ در انتظار بررسی SHA-256 توسط مقصد");
        }
        catch (Exception ex) { Log("ارسال فایل ناموفق: " + ex.Message); }
        finally { transferReady = null; transferId = null; }
    }

    /// <summary>
    /// Host-side screen stream. Each pass takes a snapshot, finds the area that changed from the
    /// previous snapshot, and encodes it as one or more tiles under a per-tile byte limit. Each
    /// tile is sent only after the previous one is acknowledged. The loop runs while the session is
    /// accepted, the peer supports tile frames and the host channel is open. It ends on
    /// cancellation, on an acknowledgement timeout, or after five failures in a row.
    /// </summary>
    private async Task CaptureLoopDelta(CancellationToken ct)
    {
        // One remote frame is visible at a time, so never create an unbounded
        // backlog of ordered delta updates behind the relay connection.
        Bitmap? previous = null;
        DateTime lastKeyframe = DateTime.MinValue;
        int acknowledgements = 0, failures = 0;
        // Holds the send times within the last 1050 ms, used to allow at most 10 tiles in any such
        // window.
        var sentTimes = new Queue<DateTime>();
        // The LAN channel or the named relay host get a 950000-byte per-tile limit; any other
        // relay gets 230000. The flag is also passed to the encoder.
        bool highCapacityLink = ReferenceEquals(activeChannel, lanChannel) ||
            (Uri.TryCreate(relay, UriKind.Absolute, out var relayUri) &&
            relayUri.Host.Equals(new Uri(RelayRoute.IranRelay).Host, StringComparison.OrdinalIgnoreCase));
        int maximumBytes = highCapacityLink ? 950_000 : 230_000;
        try
        {
            while (hostAccepted && peerSupportsTileFrames && HostChannel?.IsOpen == true && !ct.IsCancellationRequested)
            {
                Bitmap? snapshot = null;
                try
                {
                    int quality = captureQuality;
                    snapshot = DeltaCapture.Snapshot(captureWidth);

                    // A full frame is sent when there is no previous snapshot, the size changed,
                    // or 240 seconds have passed since the last full frame.
                    bool full = previous is null || previous.Size != snapshot.Size ||
                        (DateTime.UtcNow - lastKeyframe).TotalSeconds >= 240;
                    var dirty = full ? new Rectangle(Point.Empty, snapshot.Size) : DeltaCapture.DirtyBounds(previous!, snapshot);
                    // Nothing changed: wait 95 ms and take a new snapshot. previous is kept, and
                    // the finally block disposes this snapshot.
                    if (dirty.IsEmpty)
                    {
                        await Task.Delay(95, ct);
                        continue;
                    }

                    // A major desktop transition is easier to recover with one full
                    // frame than with many unrelated tiles arriving out of order.
                    if ((long)dirty.Width * dirty.Height > (long)snapshot.Width * snapshot.Height * .73)
                    {
                        // Full frame is used when the changed area exceeds 73% of the screen. For
                        // example, on 1920×1080 (2,073,600 px), a change larger than 1,513,728 px
                        // is sent whole.
                        full = true;
                        dirty = new Rectangle(Point.Empty, snapshot.Size);
                    }

                    int sent = 0, bytesSent = 0;
                    // Splitting pushes the right or bottom half first and the left or top half
                    // last, so the left or top half is popped and sent first.
                    var pending = new Stack<Rectangle>();
                    pending.Push(dirty);
                    while (pending.Count > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        var tile = pending.Pop();
                        var encoded = DeltaCapture.EncodeRegion(snapshot, tile, maximumBytes, quality, highCapacityLink);
                        // An empty encoding is treated as too large for maximumBytes, and the tile
                        // is split along its longer side and tried again.
                        if (encoded.Length == 0)
                        {
                            // Split size-limited tiles until each fits in one
                            // relay payload.
                            if (tile.Width >= tile.Height && tile.Width > 1)
                            {
                                // Example: a 1000×400 tile becomes two 500×400 tiles at X and
                                // X+500. An odd width of 7 gives 3 and 4.
                                int half = Math.Max(1, tile.Width / 2);
                                pending.Push(new Rectangle(tile.X + half, tile.Y, tile.Width - half, tile.Height));
                                pending.Push(new Rectangle(tile.X, tile.Y, half, tile.Height));
                            }
                            else if (tile.Height > 1)
                            {
                                int half = Math.Max(1, tile.Height / 2);
                                pending.Push(new Rectangle(tile.X, tile.Y + half, tile.Width, tile.Height - half));
                                pending.Push(new Rectangle(tile.X, tile.Y, tile.Width, half));
                            }
                            else throw new InvalidDataException("Cannot fit image tile in relay payload");
                            continue;
                        }
                        // Sequence numbers wrap around and 0 is skipped, so the value after
                        // uint.MaxValue is 1.
                        uint sequence = ++nextFrameSequence;
                        if (sequence == 0) sequence = ++nextFrameSequence;
                        var ack = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
                        // Published before the send so the acknowledgement handler can complete it
                        // with the sequence it received.
                        pendingFrameAck = ack;
                        var current = HostChannel;
                        if (current?.IsOpen != true) throw new IOException("Host relay disconnected during frame");
                        var started = DateTime.UtcNow;
                        while (sentTimes.Count > 0 && (started - sentTimes.Peek()).TotalMilliseconds >= 1050)
                            sentTimes.Dequeue();
                        // After ten tiles in the window, wait until the oldest is 1050 ms old. For
                        // example, if the oldest was sent 800 ms ago, the wait is 250 ms; the
                        // queue is then pruned again.
                        if (sentTimes.Count >= 10)
                        {
                            double releaseAt = 1050;
                            int delay = (int)Math.Ceiling(releaseAt - (started - sentTimes.Peek()).TotalMilliseconds);
                            if (delay > 0) await Task.Delay(delay, ct);
                            started = DateTime.UtcNow;
                            while (sentTimes.Count > 0 && (started - sentTimes.Peek()).TotalMilliseconds >= 1050)
                                sentTimes.Dequeue();
                        }
                        sentTimes.Enqueue(DateTime.UtcNow);
                        var frameWatch = System.Diagnostics.Stopwatch.StartNew();
                        // Sends on the channel captured above, so a channel change during this
                        // tile does not redirect it.
                        await current.SendTileFrame(
                            encoded, sequence, tile, snapshot.Size, maximumBytes);
                        // Waits up to 9 seconds. A timeout throws TimeoutException and ends the
                        // stream in the catch below; a wrong sequence number counts as an ordinary
                        // failure.
                        if (await ack.Task.WaitAsync(TimeSpan.FromSeconds(9), ct) != sequence)
                            throw new InvalidDataException("Frame ACK mismatch");
                        // Round-trip time measured from just before the send until the
                        // acknowledgement.
                        lastFrameRttMs = frameWatch.ElapsedMilliseconds;
                        acknowledgements++; sentFrameCount++; sent++; bytesSent += encoded.Length;
                        pendingFrameAck = null;
                        // The session's frame counters are updated on every seventh acknowledged
                        // tile.
                        if (acknowledgements % 7 == 0)
                            hostSession?.UpdateFrames(sentFrameCount, encoded.Length);
                    }

                    // Only a full frame resets the 240-second keyframe timer.
                    if (full) lastKeyframe = DateTime.UtcNow;
                    previous?.Dispose();
                    // This snapshot becomes the comparison base. Setting snapshot to null stops
                    // the finally block from disposing it.
                    previous = snapshot; snapshot = null;
                    // Logs the first three passes and then every 18th, to keep the log short.
                    if (acknowledgements <= 3 || acknowledgements % 18 == 0)
                        Log("Sharp stream: " + (full ? "Full" : "Changed") + " " + dirty.Width + "×" + dirty.Height +
                            " • " + sent + " tile • " + (bytesSent / 1024) + "KB • ACK " + lastFrameRttMs + "ms");
                    // A successful pass resets the failure count, so only five failures in a row
                    // end the stream.
                    failures = 0;
                }
                catch (TimeoutException)
                {
                    // A stale unconfirmed frame should be discarded, not replaced later.
                    Log("Sharp stream: timed out waiting for frame confirmation; no stale-frame backlog");
                    // Returning ends the whole stream instead of retrying with an old frame.
                    return;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Logs the 1st and 3rd failures, ends on the 5th, and otherwise pauses 280 ms
                    // before the next snapshot.
                    if (++failures % 2 == 1)
                        Log("Sharp stream: " + ex.GetType().Name + " " + ex.Message);
                    if (failures >= 5) return;
                    await Task.Delay(280, ct);
                }
                finally
                {
                    snapshot?.Dispose();
                    // Clears the acknowledgement slot so a late acknowledgement finds nothing to
                    // complete.
                    pendingFrameAck = null;
                }
                snapshot = null;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            previous?.Dispose();
            pendingFrameAck = null;
            Log("Sharp image stream finished");
        }
    }

    /// <summary>
    /// Prefers the active channel, such as an accepted LAN socket, and falls back to the relay host
    /// socket.
    /// </summary>
    private DeskSocket? HostChannel => activeChannel ?? host;

    /// <summary>
    /// Starts the local-network listener only if it is enabled in settings, not already running,
    /// the identity is registered and ApprovalCache is fresh. Each incoming socket becomes
    /// lanChannel, and its packets go through HostPacket like relay traffic. A request packet built
    /// from the source address then starts the usual approval flow.
    /// </summary>
    private void StartLanListener()
    {
        var cfg = LanSettings.Load();
        if (!cfg.Enabled) return;
        if (lanServer is not null) return;
        if (!identity.Registered) return;
        if (!ApprovalCache.IsFresh()) return;
        try
        {
            lanServer = new LanHostServer((socket, source) =>
            {
                // Freshness is checked again for each connection, because it can expire after the
                // listener has started.
                if (!ApprovalCache.IsFresh())
                {
                    Log("اعتبار دسترسی LAN منقضی شده است؛ اتصال ورودی پذیرفته نمی‌شود.");
                    _ = socket.DisposeAsync();
                    return;
                }
                // Only the latest LAN socket is kept. An older socket's close handler clears only
                // the fields that still refer to it.
                lanChannel = socket;
                socket.Packet += packet => HostPacket(packet, socket);
                // Each ReferenceEquals check makes sure a closing socket resets only the receive,
                // LAN and session state that belongs to it.
                socket.Closed += reason =>
                {
                    if (ReferenceEquals(receivingChannel, socket)) AbortReceive("ارتباط LAN قطع شد");
                    if (ReferenceEquals(lanChannel, socket)) lanChannel = null;
                    if (ReferenceEquals(activeChannel, socket))
                    {
                        hostAccepted = false; activeChannel = null;
                        hostSession?.Finish(); hostSession = null;
                    }
                    Log("جلسه شبکه داخلی: " + reason);
                };
                // A request packet is built here so a LAN connection goes through the same
                // approval path as a relay request.
                var request = JsonSerializer.SerializeToElement(
                    new { type = "request", device = source });
                HostPacket(request, socket);
            });
            lanServer.Start(cfg.Port);
            Log("گوش‌دادن به اتصال شبکه داخلی روی پورت " + cfg.Port);
        }
        catch (Exception ex)
        {
            // On failure lanServer is set back to null, so a later call can try again.
            lanServer = null; Log("فعال‌سازی شبکه داخلی ناموفق: " + ex.Message);
        }
    }

    /// <summary>
    /// Clears lanServer before disposing so repeated calls return early and StartLanListener can
    /// run again. It then ends any receive and host session that were on the LAN channel.
    /// </summary>
    private async Task StopLanListener()
    {
        if (lanServer is null) return;
        var old = lanServer; lanServer = null;
        try { await old.DisposeAsync(); } catch { }
        if (ReferenceEquals(receivingChannel, lanChannel)) AbortReceive("شنونده LAN متوقف شد");
        if (ReferenceEquals(activeChannel, lanChannel))
        {
            activeChannel = null; hostAccepted = false;
        }
        lanChannel = null;
    }

    private async Task ConnectLanFavorite(string endpoint)
    {
        await ConnectLan(endpoint);
    }

    /// <summary>
    /// Opens a direct viewer session to ip:port. The endpoint's certificate thumbprint is checked
    /// against a value pinned per address: a changed thumbprint is refused, and a first-seen one
    /// must be confirmed by the user and is then pinned. An existing window for the address is
    /// reused.
    /// </summary>
    private async Task ConnectLan(string destination)
    {
        if (!LanSettings.TryParseDestination(destination, out var ip, out var port))
        {
            MessageBox.Show("آدرس شبکه داخلی معتبر نیست؛ مانند 192.168.1.20:39455");
            return;
        }
        if (!await VersionGate.CanConnectAsync(this, true)) return;
        var address = ip + ":" + port;
        try
        {
            var probe = await LanTls.Probe(ip, port, lifecycle!.Token);
            if (!probe.Available || string.IsNullOrEmpty(probe.Thumbprint))
            {
                MessageBox.Show("کامپیوتر مقصد در شبکه داخلی پاسخ IxreVio نمی‌دهد.", "اتصال شبکه داخلی");
                return;
            }
            var old = LanTls.Pinned(address);
            // Thumbprints are compared ignoring case.
            if (old is not null && !string.Equals(old, probe.Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("گواهی امنیتی کامپیوتر مقصد تغییر کرده است. برای جلوگیری از اتصال ناامن، درخواست مسدود شد.", "هشدار امنیتی", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (old is null)
            {
                var choice = MessageBox.Show("تأیید هویت اولین اتصال به " + address + "\nاثر انگشت گواهی:\n" + probe.Thumbprint + "\n\nاین اثر انگشت را با رایانه مقصد تطبیق دهید. اعتماد می‌کنید؟", "تأیید دستگاه شبکه داخلی", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (choice != DialogResult.Yes) return;
                LanTls.Trust(address, probe.Thumbprint);
            }
            // An open, undisposed window whose title contains the address is brought forward
            // instead of opening a second one.
            if (openSessions.Any(x => !x.IsDisposed && x.Text.Contains(address))) { openSessions.First(x => !x.IsDisposed && x.Text.Contains(address)).Activate(); return; }
            var session = new RemoteViewerForm(address, Guid.Empty.ToString(), "wss://" + address, "", null);
            // History is recorded only after the session actually connects, not when the window
            // opens.
            session.SessionConnected += () => { history.Record(address, "lan", address); RefreshRecentCards(); };
            // Removing the window on close lets the check above open a new one later.
            session.SessionClosed += () => openSessions.Remove(session);
            openSessions.Add(session);
            session.Show();
            session.Connect();
        }
        catch (Exception ex)
        {
            Log("LAN: " + ex.Message);
            MessageBox.Show("اتصال شبکه داخلی ممکن نیست: " + ex.Message, "LAN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Builds the quick-connect panel with an endpoint box and a connect button; the panel width
    /// follows the canvas on resize.
    /// </summary>
    private void BuildLanQuickConnect(Panel canvas)
    {
        var panel = new QuavofenPanel
        {
            Name = "LanQuickPanel",
            Left = 12, Top = 750, Height = 157,
            FillColor = dSurface, StrokeColor = dStroke, CornerRadius = 15
        };
        canvas.Controls.Add(panel);
        var heading = new Label
        {
            Text = "اتصال مستقیم شبکه داخلی", Font = new Font(FontBook.Family, 13, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleRight, ForeColor = dText,
            Left = 10, Top = 13, Width = 350, Height = 32
        };
        var note = new Label
        {
            Text = "بدون استفاده از اینترنت؛ آدرس IPv4 و پورت رایانه مقصد را وارد کنید.",
            TextAlign = ContentAlignment.MiddleRight, ForeColor = dSub,
            Left = 12, Top = 50, Width = 530, Height = 29
        };
        var lanTextBox = new TextBox
        {
            Name = "LanIpPortInput",
            Text = "192.168.1.20:39455",
            Font = new Font("Arial", 13, FontStyle.Regular),
            RightToLeft = RightToLeft.No,
            TextAlign = HorizontalAlignment.Center,
            Left = 12, Top = 92, Width = 265, Height = 39,
            BackColor = Color.FromArgb(20, 29, 42), ForeColor = dText
        };
        var lanFrame = new QuavofenInputFrame(lanTextBox, false) { Name = "LanAddressField" };
        // Keep this endpoint direct: do not rewrite it with display digits or an RTL font.
        lanTextBox.Font = new Font("Arial", 13, FontStyle.Regular);
        lanTextBox.RightToLeft = RightToLeft.No;
        lanFrame.SetBounds(12, 91, 265, 42);
        // Digits typed in another script are converted to ASCII. Text is set only when it differs,
        // so the handler does not keep firing on its own change.
        lanTextBox.TextChanged += (_, _) =>
        {
            var ascii = QuavofenDisplay.AsciiDigits(lanTextBox.Text);
            if (ascii != lanTextBox.Text) lanTextBox.Text = ascii;
        };
        lanTextBox.Text = QuavofenDisplay.AsciiDigits(lanTextBox.Text);
        // The trimmed text is passed as is; ConnectLan parses and validates it.
        var connect = CTA("بررسی و اتصال", (_, _) => _ = ConnectLan(lanTextBox.Text.Trim()));
        connect.SetBounds(289, 92, 178, 40);
        panel.Controls.AddRange(new Control[] { heading, note, lanFrame, connect });
        void LayoutQuickConnect()
        {
            panel.Width = canvas.ClientSize.Width - 24;
        }
        canvas.Resize += (_, _) => LayoutQuickConnect();
        LayoutQuickConnect();
    }

    /// <summary>
    /// Builds the LAN settings panel. Applying saves the enabled flag and port, then starts or
    /// stops the listener to match.
    /// </summary>
    private void BuildLanSettingsUi(Panel root)
    {
        var cfg = LanSettings.Load();
        var panel = new QuavofenPanel
        {
            Left = 23, Top = 1112, Height = 233,
            FillColor = dSurface, StrokeColor = dStroke, CornerRadius = 15
        };
        root.Controls.Add(panel);
        var title = new Label
        {
            Text = "دسترسی شبکه داخلی (LAN)", TextAlign = ContentAlignment.MiddleRight,
            Font = new Font(FontBook.Family, 13, FontStyle.Bold), ForeColor = dText,
            Left = 15, Top = 15, Width = 370, Height = 35
        };
        var enable = new CheckBox
        {
            Text = "اجازه دریافت اتصال از رایانه‌های شبکه داخلی", Checked = cfg.Enabled,
            AutoSize = true, ForeColor = dText, Left = 23, Top = 66,
            Font = new Font(FontBook.Family, 11)
        };
        var portLabel = new Label
        {
            Text = "پورت", Left = 263, Top = 111, Width = 80, Height = 33,
            TextAlign = ContentAlignment.MiddleRight, ForeColor = dSub
        };
        var port = new NumericUpDown
        {
            Name = "LanPortNumeric", Minimum = 1024, Maximum = 65535, Value = cfg.Port,
            Left = 23, Top = 110, Width = 215, Height = 37,
            Font = new Font("Arial", 12, FontStyle.Regular)
        };
        port.TextAlign = HorizontalAlignment.Center;
        var note = new Label
        {
            Text = "پورت 39455 • با تأیید میزبان", Left = 264, Top = 110, Width = 310, Height = 33,
            ForeColor = dSub
        };
        var save = CTA("اعمال تنظیمات LAN", async (_, _) =>
        {
            // A listener on the old port is stopped first, so StartLanListener opens the new one.
            if (LanSettings.Load().Port != (int)port.Value) await StopLanListener();
            LanSettings.Save(enable.Checked, (int)port.Value);
            // StartLanListener checks its own conditions, so enabling may not start listening if,
            // for example, ApprovalCache is not fresh.
            if (enable.Checked) StartLanListener(); else await StopLanListener();
            Log("تنظیمات شبکه داخلی به‌روزرسانی شد");
        });
        save.SetBounds(23, 166, 209, 42);
        var fingerprint = CTA("اثر انگشت دستگاه", (_, _) =>
        {
            // Shows this device's certificate fingerprint, which a connecting user can compare
            // with the first-connection prompt in ConnectLan.
            try { using var cert = LanTls.Certificate(); MessageBox.Show(LanTls.Fingerprint(cert), "اثر انگشت گواهی شبکه داخلی", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "گواهی LAN"); }
        }, true);
        fingerprint.SetBounds(253, 166, 210, 42);
        panel.Controls.AddRange(new Control[] { title, enable, portLabel, port, note, save, fingerprint });
        void LayoutLanSettings()
        {
            panel.Width = root.ClientSize.Width - 46;
        }
        root.Resize += (_, _) => LayoutLanSettings();
        LayoutLanSettings();
    }

    /// <summary>
    /// Issues a password challenge with a fresh nonce and the stored salt. It records the channel,
    /// origin and time that ProcessPasswordResponse checks. A new challenge replaces any pending
    /// one.
    /// </summary>
    private async Task OfferPasswordAuthentication(DeskSocket channel, string origin)
    {
        if (!unattended.Enabled || passwordAttempts.IsBlocked) return;
        pendingPasswordChannel = channel;
        pendingOrigin = origin;
        pendingNonce = UnattendedAccess.RandomNonce();
        passwordChallengeIssued = DateTime.UtcNow;
        await channel.SendJson(new { type = "auth-challenge", nonce = pendingNonce, salt = unattended.Salt });
    }

    private void ProcessPasswordResponse(DeskSocket source, string proof)
    {
        // A response is ignored, without counting a failure, unless it comes from the challenged
        // channel within 40 seconds as a 64-character proof.
        if (!unattended.Enabled || passwordAttempts.IsBlocked || !ReferenceEquals(pendingPasswordChannel, source) ||
            pendingNonce is null || DateTime.UtcNow - passwordChallengeIssued > TimeSpan.FromSeconds(40) ||
            proof.Length != 64) return;
        var verified = unattended.VerifyProof(pendingNonce, proof);
        var verifiedOrigin = pendingOrigin ?? "دستگاه تأییدشده";
        // The challenge is cleared before acting on the result, so each nonce is checked only
        // once.
        pendingNonce = null; pendingPasswordChannel = null; pendingOrigin = null;
        if (!verified)
        {
            // Failures are recorded in passwordAttempts, whose blocked state stops both new
            // challenges and responses.
            passwordAttempts.RecordFailure();
            source.SendJson(new { type = "auth-failed" });
            Log("رمز دسترسی از راه دور نامعتبر بود");
            return;
        }
        passwordAttempts.RecordSuccess();
        BeginInvoke(new Action(async () =>
        {
            // Checked again on the UI thread, since another session may have been accepted or the
            // socket closed in the meantime.
            if (hostAccepted || activeChannel?.IsOpen == true || !source.IsOpen || !unattended.Enabled) return;
            await AcceptIncoming(source, verifiedOrigin, true, false, false);
            // The password handshake can overlap with the owner's manual
            // approval prompt. Once the password is verified, supersede a stale
            // duplicate prompt instead of leaving a second awaiting request.
            if (pendingApprovalDialog is { IsDisposed: false })
                pendingApprovalDialog.DialogResult = DialogResult.Cancel;
            Log("ورود بدون تأیید دستی پس از احراز هویت رمز");
        }));
    }
}
