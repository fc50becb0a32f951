/*
 * Moves clipboard contents between two peers as a stream of JSON text messages, all sent through
 * an injected delegate. A send reads the local clipboard on a dedicated STA thread and, under a
 * fresh transfer id, emits clip_begin, then clip_file_begin for each file entry, base64 clip_chunk
 * messages of at most 32 KB of raw data, clip_file_end and clip_end. The receiving engine feeds
 * those messages through TryHandleControlJson into a single RxTransfer, which buffers text in
 * memory and writes files under a temp folder named by side and id, then puts the result on its
 * own clipboard and answers clip_applied. At most one outgoing and one incoming transfer exist at
 * a time, and a clip_cancel from either side stops whichever one has the matching id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALVEDEX.Core
{
    /// <summary>
    /// Передача буфера обмена между клиентом и хостом.
    ///
    /// Поддерживает:
    /// - текст и список файлов/папок;
    /// - встречный "pull" буфера (remote -> локальная машина);
    /// - отмену активной передачи (с обеих сторон);
    /// - подтверждение применения на удалённой стороне (clip_applied);
    /// - передачу списка корней файлов (1‑в‑1).
    /// </summary>
    public sealed class ClipboardTransferEngine : ITransferProgressSource
    {
        // 32KB chunks.
        private const int ChunkBytes = 32 * 1024;

        /// <summary>
        /// Transmits one serialized JSON message to the remote side; every outgoing message of the
        /// protocol goes through this delegate.
        /// </summary>
        private readonly Func<string, CancellationToken, Task> _sendTextAsync;
        /// <summary>
        /// Checked before each send, each clip_request and each incoming receive message; when it
        /// returns false those calls return without acting.
        /// </summary>
        private readonly Func<bool> _isEnabled; // возвращает true, когда синхронизация включена
        /// <summary>
        /// Used only as a path segment of the receive temp folder, so a client and a host on the
        /// same machine write to separate trees.
        /// </summary>
        private readonly string _side; // "client" или "host" (для временных каталогов)

        /// <summary>
        /// Classifies what ReadClipboardSnapshot found; None is the default of a fresh snapshot.
        /// </summary>
        private enum ClipKind
        {
            None = 0,
            Text = 1,
            Files = 2
        }

        /// <summary>
        /// Result of one clipboard read; only the field matching Kind is set.
        /// </summary>
        private sealed class ClipboardSnapshot
        {
            public ClipKind Kind = ClipKind.None;
            public string Text = null;
            public string[] Files = null;
        }

        // --- Cancel/Ack state ---
        private readonly object _txLock = new object();
        /// <summary>
        /// Linked token source of the running send; set by BeginSend and cleared by EndSend, both
        /// under _txLock.
        /// </summary>
        private CancellationTokenSource _activeSendCts = null;
        /// <summary>
        /// Id of the running send; a non-null value makes BeginSend refuse a second send until
        /// EndSend clears it.
        /// </summary>
        private string _activeSendId = null;

        // ожидание применения (clip_applied по id)
        private readonly Dictionary<string, TaskCompletionSource<bool>> _awaitApplied =
            new Dictionary<string, TaskCompletionSource<bool>>(StringComparer.OrdinalIgnoreCase);

        // --- Receive state ---
        private readonly object _rxLock = new object();
        /// <summary>
        /// The single incoming transfer, guarded by _rxLock; a new clip_begin replaces it, and
        /// clip_end or a cancel detaches it.
        /// </summary>
        private RxTransfer _rx = null;

        /// <summary>
        /// Raised from the sending task and, on receive, while _rxLock is held, so handlers run on
        /// whatever thread delivered the message.
        /// </summary>
        public event Action<TransferProgressInfo> Progress;

        /// <summary>
        /// Defaults to the "client" side with synchronization always enabled.
        /// </summary>
        public ClipboardTransferEngine(Func<string, CancellationToken, Task> sendTextAsync)
            : this("client", sendTextAsync, () => true)
        {
        }

        /// <summary>
        /// Keeps synchronization always enabled.
        /// </summary>
        public ClipboardTransferEngine(string side, Func<string, CancellationToken, Task> sendTextAsync)
            : this(side, sendTextAsync, () => true)
        {
        }

        /// <summary>
        /// A blank side falls back to "client", and a null isEnabled means always enabled; only
        /// sendTextAsync is required.
        /// </summary>
        public ClipboardTransferEngine(string side, Func<string, CancellationToken, Task> sendTextAsync, Func<bool> isEnabled)
        {
            _side = string.IsNullOrWhiteSpace(side) ? "client" : side;
            _sendTextAsync = sendTextAsync ?? throw new ArgumentNullException(nameof(sendTextAsync));
            _isEnabled = isEnabled ?? (() => true);
        }

        /// <summary>
        /// Routes every progress report through one place so a throwing subscriber cannot abort a
        /// send or a receive.
        /// </summary>
        private void RaiseProgress(TransferProgressInfo info)
        {
            try
            {
                Progress?.Invoke(info);
            }
            catch
            {
                // UI handlers must never break transfer.
            }
        }

        /// <summary>
        /// Starts a background thread in STA mode, runs func on it and blocks the caller with Join
        /// until it ends. An exception from func is captured on that thread and rethrown here.
        /// Callers wrap this in Task.Run so that async code does not block its own thread while
        /// waiting.
        /// </summary>
        private static T RunSta<T>(Func<T> func)
        {
            // Windows Clipboard API должен работать в STA потоке.
            T result = default(T);
            Exception error = null;

            // The lambda writes into captured locals; Join below guarantees both are final before
            // they are read.
            var t = new Thread(() =>
            {
                try { result = func(); }
                catch (Exception ex) { error = ex; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            t.Join();

            if (error != null) throw error;
            return result;
        }

        /// <summary>
        /// Same pattern as the generic RunSta for actions that return nothing.
        /// </summary>
        private static void RunSta(Action action)
        {
            Exception error = null;

            var t = new Thread(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            t.Join();

            if (error != null) throw error;
        }

        // ------------------- Control / Cancel -------------------

        public void CancelActiveTransfer()
        {
            // Stops both directions at once: it cancels the local send and tells the peer about
            // it, then drops any incoming transfer, deletes its temp files and tells the peer
            // about that too. The send id is not cleared here; EndSend does that when the sending
            // task unwinds.
            string id;
            CancellationTokenSource cts;

            // Copies the state out under the lock so that Cancel and the network send run without
            // holding _txLock.
            lock (_txLock)
            {
                id = _activeSendId;
                cts = _activeSendCts;
            }

            try { cts?.Cancel(); } catch { }

            if (!string.IsNullOrWhiteSpace(id))
            {
                try
                {
                    var msg = new JObject
                    {
                        ["type"] = "clip_cancel",
                        ["id"] = id
                    };
                    // Not awaited and sent with CancellationToken.None, so the notice goes out
                    // even though the send token has just been cancelled.
                    _sendTextAsync(msg.ToString(Formatting.None), CancellationToken.None);
                }
                catch { }
            }
            RxTransfer rxLocal = null;
            // Detaches the receive state under the lock; messages that still arrive for this id
            // then find no matching _rx and are ignored.
            lock (_rxLock)
            {
                if (_rx != null)
                {
                    rxLocal = _rx;
                    _rx = null;
                }
            }
            if (rxLocal != null)
            {
                // Сообщаем отправителю, что мы тоже прервали приём (иначе он может "застрять" ждать обратной связи).
                try
                {
                    var msg = new JObject
                    {
                        ["type"] = "clip_cancel",
                        ["id"] = rxLocal.Id
                    };
                    _sendTextAsync(msg.ToString(Formatting.None), CancellationToken.None);
                }
                catch { }
                // keepFiles false closes open streams and deletes the whole temp folder of this
                // transfer.
                try { rxLocal.Dispose(keepFiles: false); } catch { }
                try { RaiseProgress(TransferProgressInfo.Finish(rxLocal.Id, false, rxLocal.Kind, rxLocal.ItemsTotal, rxLocal.DoneBytes, rxLocal.TotalBytes)); } catch { }
            }
        }

        // ------------------- Send -------------------

        public async Task SendLocalClipboardAsync(CancellationToken ct)
        {
            // A disabled engine sends nothing; text and files go out through the same
            // one-at-a-time send path.
            if (!_isEnabled()) return;
            // Reads files first, then text, on an STA thread; any failure becomes null, which ends
            // the call quietly.
            var clip = await Task.Run(() =>
            {
                try { return RunSta(() => ReadClipboardSnapshot(false)); }
                catch { return null; }
            }, ct);

            if (clip == null) return;

            if (clip.Kind == ClipKind.Text)
            {
                await SendTextAsync(clip.Text ?? string.Empty, ct);
                return;
            }

            if (clip.Kind == ClipKind.Files)
            {
                await SendFilesAsync(clip.Files ?? Array.Empty<string>(), ct);
            }
        }

        /// <summary>
        /// Same as SendLocalClipboardAsync but returns the transfer id, which callers can pass to
        /// WaitAppliedAsync. Null means nothing was sent; an empty string comes from a file list in
        /// which no path still exists.
        /// </summary>
        public async Task<string> SendLocalClipboardWithIdAsync(CancellationToken ct)
        {
            if (!_isEnabled()) return null;

            var clip = await Task.Run(() =>
            {
                try { return RunSta(() => ReadClipboardSnapshot(false)); }
                catch { return null; }
            }, ct);

            if (clip == null) return null;

            if (clip.Kind == ClipKind.Text)
                return await SendTextAsync(clip.Text ?? string.Empty, ct);

            if (clip.Kind == ClipKind.Files)
                return await SendFilesAsync(clip.Files ?? Array.Empty<string>(), ct);

            return null;
        }

        /// <summary>
        /// Waits for the clip_applied acknowledgement of a send started by this engine. It returns
        /// true when the ack arrives first, when no wait entry exists (already acked, already
        /// waited on, or an empty id), and false when the timeout or ct fires first. Example: with
        /// the default 8000 ms and no ack, the delay task ends after 8 s,
        /// ThrowIfCancellationRequested throws and the result is false.
        /// </summary>
        public async Task<bool> WaitAppliedAsync(string id, CancellationToken ct, int timeoutMs = 8000)
        {
            if (string.IsNullOrWhiteSpace(id)) return true;

            Task<bool> waitTask = null;
            lock (_txLock)
            {
                // The entry is created by BeginSend before the first message goes out, so an ack
                // cannot arrive before there is something to complete.
                if (_awaitApplied.TryGetValue(id, out var tcs))
                    waitTask = tcs.Task;
            }
            if (waitTask == null) return true;

            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeoutCts.CancelAfter(timeoutMs);
                try
                {
                    // A delay that only ends through the linked token, so WhenAny finishes on the
                    // ack, the timeout or outer cancellation, whichever comes first.
                    var delay = Task.Delay(Timeout.Infinite, timeoutCts.Token);
                    await Task.WhenAny(waitTask, delay);
                    // Tells the two outcomes apart: if the token has not fired, the ack task is
                    // the one that finished.
                    timeoutCts.Token.ThrowIfCancellationRequested();
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    // Acked or timed out, the waiter is done with.
                    lock (_txLock) _awaitApplied.Remove(id);
                }
            }
        }

        /// <summary>
        /// Просит удалённую сторону отправить текущий буфер обмена на эту машину.
        /// </summary>
        public Task RequestRemoteClipboardAsync(CancellationToken ct, string kind = null)
        {
            // Sends clip_request; the peer answers with an ordinary send, so the data arrives
            // through the receive path of this engine.
            if (!_isEnabled()) return Task.CompletedTask;
            var msg = new JObject { ["type"] = "clip_request" };
            // "text" makes the peer read only text from its clipboard; any other value, or none,
            // lets it send files or text.
            if (!string.IsNullOrWhiteSpace(kind)) msg["kind"] = kind; // "text" | "files" | null
            return _sendTextAsync(msg.ToString(Formatting.None), ct);
        }

        /// <summary>
        /// Backward-compatible overload for callers that only know CancellationToken.
        /// </summary>
        public Task RequestRemoteClipboardAsync(CancellationToken ct)
        {
            // Asks for any kind of clipboard content.
            return RequestRemoteClipboardAsync(ct, null);
        }

        // ------------------- Receive -------------------

        public bool TryHandleControlJson(JObject jo, CancellationToken ct)
        {
            // Returns false only for null or for a type that is not part of the clipboard
            // protocol, and true once the message is recognised, even when it is then ignored.
            // Types are compared trimmed and lower-cased, so "CLIP_END " counts as clip_end.
            if (jo == null) return false;
            string type = ((string)jo["type"] ?? string.Empty).Trim().ToLowerInvariant();

            // remote просит отправить clipboard на эту машину
            if (type == "clip_request")
            {
                string kind = ((string)jo["kind"] ?? "").Trim().ToLowerInvariant();
                // Runs in the background so that reading the clipboard and sending do not hold up
                // the thread that delivers incoming messages; errors are swallowed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (!_isEnabled()) return;

                        if (kind == "text")
                        {
                            var clip = await Task.Run(() =>
                            {
                                // textOnly true skips the file drop list, so a peer that asked for
                                // text never receives files.
                                try { return RunSta(() => ReadClipboardSnapshot(true)); }
                                catch { return null; }
                            }, ct);
                            if (clip == null || clip.Kind != ClipKind.Text) return;
                            await SendTextAsync(clip.Text ?? string.Empty, ct);
                        }
                        else
                        {
                            await SendLocalClipboardAsync(ct);
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }, ct);
                return true;
            }

            // удалённая сторона подтвердила применение буфера
            if (type == "clip_applied")
            {
                // A matching entry is removed and completed, which releases WaitAppliedAsync; an
                // unknown id changes nothing.
                string id = ((string)jo["id"] ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(id))
                {
                    lock (_txLock)
                    {
                        if (_awaitApplied.Remove(id, out var tcs))
                            tcs.TrySetResult(true);
                    }
                }
                return true;
            }

            // отмена
            if (type == "clip_cancel")
            {
                // The same id may name our outgoing send or our incoming receive, so both are
                // checked.
                string id = ((string)jo["id"] ?? "").Trim();
                lock (_txLock)
                {
                    if (!string.IsNullOrWhiteSpace(id) && string.Equals(_activeSendId, id, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Cancelling makes the send loop throw OperationCanceledException at
                            // its next check or awaited call.
                            _activeSendCts?.Cancel();
                            // Не чистим _activeSendId тут: его чистит EndSend() в finally потока отправки.
                        }
                        catch { }
                    }
                }

                // Отмена приёма буфера (если мы сейчас что‑то принимаем)
                lock (_rxLock)
                {
                    if (_rx != null && !string.IsNullOrWhiteSpace(id) && string.Equals(_rx.Id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        var old = _rx;
                        _rx = null;
                        // Deletes the partial files; the peer is not told, because it initiated
                        // the cancel.
                        try { old.Dispose(keepFiles: false); } catch { }
                        try { RaiseProgress(TransferProgressInfo.Finish(id, false, old.Kind, old.ItemsTotal, old.DoneBytes, old.TotalBytes)); } catch { }
                    }
                }
                return true;
            }

            // сообщения приёма
            if (type != "clip_begin" && type != "clip_file_begin" && type != "clip_chunk" && type != "clip_file" && type != "clip_file_end" && type != "clip_end")
                return false;

            // Receive messages are consumed but dropped while disabled, so a transfer that began
            // while enabled simply stops updating.
            if (!_isEnabled()) return true; // принято (проигнорировано)

            lock (_rxLock)
            {
                // All receive state changes run under _rxLock, serialising them against cancels.
                return HandleRxLocked(jo);
            }
        }

        /// <summary>
        /// Claims the single send slot under _txLock. It throws OperationCanceledException while
        /// another send holds it, links the caller's token with a source that cancel can trigger,
        /// and registers the ack wait entry for this id. The entry is removed by a clip_applied
        /// message or by WaitAppliedAsync.
        /// </summary>
        private CancellationTokenSource BeginSend(string id, CancellationToken external)
        {
            lock (_txLock)
            {
                if (_activeSendId != null)
                    throw new OperationCanceledException("Local->Remote transfer already running");

                var linked = CancellationTokenSource.CreateLinkedTokenSource(external);
                _activeSendCts = linked;
                _activeSendId = id;

                if (!_awaitApplied.ContainsKey(id))
                    _awaitApplied[id] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                return linked;
            }
        }

        /// <summary>
        /// Frees the send slot only if it still belongs to this id, so a late call cannot clear a
        /// newer send.
        /// </summary>
        private void EndSend(string id)
        {
            lock (_txLock)
            {
                if (string.Equals(_activeSendId, id, StringComparison.OrdinalIgnoreCase))
                {
                    _activeSendId = null;
                    _activeSendCts = null;
                }
            }
        }

        /// <summary>
        /// Sends text as UTF-8 bytes split into chunks of at most ChunkBytes, each base64 encoded.
        /// Example: 70,000 bytes give chunks of 32,768, 32,768 and 4,464 bytes with idx 0, 1 and 2,
        /// and only the third has last true, because 65,536 + 4,464 reaches the length. A chunk of
        /// 32 KB grows to 43,692 base64 characters in the message.
        /// </summary>
        private async Task<string> SendTextAsync(string text, CancellationToken ct)
        {
            string id = Guid.NewGuid().ToString("N");
            // The using block disposes the linked source after the finally block has run EndSend.
            using (var linked = BeginSend(id, ct))
            {
                var token = linked.Token;

                var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                string begin = null;
                try
                {
                    RaiseProgress(TransferProgressInfo.Start(id, true, "text", 1, bytes.Length));
                    begin = new JObject
                    {
                        ["type"] = "clip_begin",
                        ["id"] = id,
                        ["kind"] = "text",
                        ["items"] = 1,
                        ["totalBytes"] = (long)bytes.Length
                    }.ToString(Formatting.None);
                    await _sendTextAsync(begin, token);

                    int idx = 0;
                    long sent = 0;
                    // For empty text the loop sends no chunk, so the peer receives only clip_begin
                    // and clip_end.
                    for (int off = 0; off < bytes.Length; off += ChunkBytes)
                    {
                        token.ThrowIfCancellationRequested();
                        int len = Math.Min(ChunkBytes, bytes.Length - off);
                        var part = Convert.ToBase64String(bytes, off, len);
                        var chunk = new JObject
                        {
                            ["type"] = "clip_chunk",
                            ["id"] = id,
                            ["part"] = "text",
                            ["idx"] = idx,
                            ["last"] = (off + len) >= bytes.Length,
                            ["data"] = part
                        }.ToString(Formatting.None);
                        await _sendTextAsync(chunk, token);
                        idx++;
                        sent += len;
                        RaiseProgress(TransferProgressInfo.Update(id, true, "text", 0, 1, "text", sent, bytes.Length));
                    }

                    var end = new JObject { ["type"] = "clip_end", ["id"] = id }.ToString(Formatting.None);
                    await _sendTextAsync(end, token);
                    RaiseProgress(TransferProgressInfo.Finish(id, true, "text", 1, bytes.Length, bytes.Length));
                    return id;
                }
                catch (OperationCanceledException)
                {
                    // Reports a failed finish with zero done bytes, then rethrows so the caller
                    // sees the cancel.
                    RaiseProgress(TransferProgressInfo.Finish(id, true, "text", 1, 0L, bytes.Length));
                    throw;
                }
                finally
                {
                    EndSend(id);
                }
            }
        }

        /// <summary>
        /// Expands the copied paths into a flat list of directories and files, each with a path
        /// relative to its copied root, and streams them in order. The roots list lets the receiver
        /// rebuild the same top-level selection. Paths that no longer exist are dropped first; an
        /// empty string is returned, without sending, when nothing remains or no root has a name.
        /// </summary>
        private async Task<string> SendFilesAsync(IReadOnlyList<string> items, CancellationToken ct)
        {
            // Paths that exist as neither file nor directory are removed here, so names and items
            // stay aligned by index below.
            items = (items ?? Array.Empty<string>()).Where(p => File.Exists(p) || Directory.Exists(p)).ToArray();
            if (items.Count == 0) return "";

            // Корни (что пользователь скопировал) — чтобы визуально было "1‑в‑1".
            var names = items
                .Select(p => Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
                .ToArray();
            // Roots are the non-blank names, in the order they were copied.
            var roots = names
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToArray();

            if (roots.Length == 0) return "";

            // Разворачиваем выбранные пути в список файлов/папок (включая вложенные).
            var entries = new List<(string path, string rel, bool isDir)>(); // (fullPath, relPath, isDir)

            // Example: copying folder C:\data\A, which holds B\x.txt, gives entries A (dir), A\B
            // (dir) and A\B\x.txt (file), all relative to C:\data.
            for (int i = 0; i < items.Count; i++)
            {
                string full = items[i];
                // Each item takes its own name; one without a name, such as "C:\", is skipped.
                string root = names[i];
                if (string.IsNullOrWhiteSpace(root)) continue;

                if (Directory.Exists(full))
                {
                    // сама папка
                    entries.Add((full, root, true));

                    // Every subdirectory is listed on its own, so empty folders are recreated on
                    // the receiver too.
                    foreach (var d in Directory.EnumerateDirectories(full, "*", SearchOption.AllDirectories))
                    {
                        string rel = GetRelativePathCompat(full, d);
                        entries.Add((d, Path.Combine(root, rel), true));
                    }

                    foreach (var f in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                    {
                        string rel = GetRelativePathCompat(full, f);
                        entries.Add((f, Path.Combine(root, rel), false));
                    }
                }
                else if (File.Exists(full))
                {
                    entries.Add((full, root, false));
                }
            }

            // Сортируем: сначала каталоги (чтобы на приёмнике корректно создались), затем файлы.
            entries = entries
                .OrderBy(e => e.isDir ? 0 : 1)
                .ThenBy(e => e.rel, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Считаем общий объём данных (только файлы)
            long totalBytes = 0;
            // Sizes are read before sending; a file that cannot be read here adds nothing to the
            // total.
            foreach (var e in entries)
            {
                if (e.isDir) continue;
                try { totalBytes += new FileInfo(e.path).Length; } catch { }
            }

            string id = Guid.NewGuid().ToString("N");
            long sentBytes = 0;
            // From this point the send owns the slot; every exit, including an exception, passes
            // through the finally that calls EndSend.
            using (var linked = BeginSend(id, ct))
            {
                var token = linked.Token;

                try
                {
                    // begin
                    var begin = new JObject
                    {
                        ["type"] = "clip_begin",
                        ["id"] = id,
                        ["kind"] = "files",
                        ["items"] = entries.Count,
                        ["roots"] = new JArray(roots)
                    };
                    // Set apart from the initializer, but it ends up in the same clip_begin
                    // message.
                    begin["totalBytes"] = totalBytes;
                    var beginJson = begin.ToString(Formatting.None);

                    await _sendTextAsync(beginJson, token);
                    RaiseProgress(TransferProgressInfo.Start(id, true, "files", entries.Count, totalBytes));

                    // The index i is the entry's position in the sorted list; the receiver keys
                    // its open file streams by it, so every message about one file carries the
                    // same i.
                    for (int i = 0; i < entries.Count; i++)
                    {
                        token.ThrowIfCancellationRequested();

                        var e = entries[i];

                        // A directory needs only its begin message, and the receiver creates it at
                        // once.
                        if (e.isDir)
                        {
                            var msg = new JObject
                            {
                                ["type"] = "clip_file_begin",
                                ["id"] = id,
                                ["i"] = i,
                                ["name"] = Path.GetFileName(e.rel),
                                ["rel"] = e.rel.Replace('\\', '/'),
                                ["isDir"] = true
                            }.ToString(Formatting.None);

                            await _sendTextAsync(msg, token);
                        }
                        else
                        {
                            var fi = new FileInfo(e.path);
                            var msg = new JObject
                            {
                                ["type"] = "clip_file_begin",
                                ["id"] = id,
                                ["i"] = i,
                                ["name"] = fi.Name,
                                ["rel"] = e.rel.Replace('\\', '/'),
                                ["len"] = fi.Length,
                                ["isDir"] = false
                            }.ToString(Formatting.None);

                            await _sendTextAsync(msg, token);
                            RaiseProgress(TransferProgressInfo.Item(id, true, "files", i, entries.Count, e.rel, sentBytes, totalBytes));

                            int idx = 0;
                            // FileShare.Read lets other readers keep the file open during the
                            // copy.
                            using (var fs = new FileStream(e.path, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                var buf = new byte[ChunkBytes];
                                while (true)
                                {
                                    int read = await fs.ReadAsync(buf, 0, buf.Length, token);
                                    if (read <= 0) break;

                                    var part = Convert.ToBase64String(buf, 0, read);
                                    // Checked after the read, so the chunk that reaches the end of
                                    // the file is flagged last; an empty file sends no chunk at
                                    // all, only its begin and end messages.
                                    bool last = (fs.Position >= fs.Length);

                                    var chunk = new JObject
                                    {
                                        ["type"] = "clip_chunk",
                                        ["id"] = id,
                                        ["part"] = "file",
                                        ["i"] = i,
                                        ["idx"] = idx,
                                        ["last"] = last,
                                        ["data"] = part
                                    }.ToString(Formatting.None);

                                    await _sendTextAsync(chunk, token);
                                    sentBytes += read;
                                    RaiseProgress(TransferProgressInfo.Update(id, true, "files", i, entries.Count, e.rel, sentBytes, totalBytes));
                                    idx++;
                                }

                                // Sent after every file, so the receiver closes its stream even
                                // when no chunk carried a last flag.
                                var end = new JObject { ["type"] = "clip_file_end", ["id"] = id, ["i"] = i }.ToString(Formatting.None);
                                await _sendTextAsync(end, token);
                            }
                        }
                    }

                    var endAll = new JObject { ["type"] = "clip_end", ["id"] = id }.ToString(Formatting.None);
                    await _sendTextAsync(endAll, token);
                    RaiseProgress(TransferProgressInfo.Finish(id, true, "files", entries.Count, sentBytes, totalBytes));
                    return id;
                }
                catch (OperationCanceledException)
                {
                    // The finish event carries the bytes sent so far, which shows how far the copy
                    // got before the cancel.
                    RaiseProgress(TransferProgressInfo.Finish(id, true, "files", entries.Count, sentBytes, totalBytes));
                    throw;
                }
                finally
                {
                    EndSend(id);
                }
            }
        }

        /// <summary>
        /// Prefers a non-empty file drop list unless textOnly is set, then falls back to non-empty
        /// text. Returns null when the clipboard holds neither, or when any clipboard call throws.
        /// It must run on an STA thread, which is why callers go through RunSta.
        /// </summary>
        private static ClipboardSnapshot ReadClipboardSnapshot(bool textOnly)
        {
            try
            {
                if (!textOnly && System.Windows.Clipboard.ContainsFileDropList())
                {
                    var arr = System.Windows.Clipboard.GetFileDropList().Cast<string>().Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                    if (arr.Length > 0) return new ClipboardSnapshot { Kind = ClipKind.Files, Files = arr };
                }
                if (System.Windows.Clipboard.ContainsText())
                {
                    var t = System.Windows.Clipboard.GetText();
                    if (!string.IsNullOrEmpty(t)) return new ClipboardSnapshot { Kind = ClipKind.Text, Text = t };
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Applies one receive message to _rx; the caller holds _rxLock. It always returns true,
        /// because the message was recognised as a receive message even when it is dropped.
        /// Messages with a blank id, or with an id other than that of the current transfer, are
        /// ignored.
        /// </summary>
        private bool HandleRxLocked(JObject jo)
        {
            string type = ((string)jo["type"] ?? string.Empty).Trim().ToLowerInvariant();
            string id = ((string)jo["id"] ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(id)) return true;

            if (type == "clip_begin")
            {
                // The id becomes a directory name under the temp folder, so ids that are not a
                // single valid name are refused.
                if (!IsValidTransferId(id)) return true;

                string kind = ((string)jo["kind"] ?? "").Trim().ToLowerInvariant();
                long totalBytes = (long?)jo["totalBytes"] ?? 0;
                int itemsTotal = (int?)jo["items"] ?? 0;
                // Root names keep the order the sender gave; blank entries are removed.
                var roots = (jo["roots"] as JArray)?.Select(x => (string)x ?? string.Empty).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray() ?? Array.Empty<string>();

                // A new clip_begin replaces any unfinished transfer without telling the peer.
                _rx?.Dispose();
                _rx = new RxTransfer(id, kind, _side, roots, itemsTotal, totalBytes, RaiseProgress);
                RaiseProgress(TransferProgressInfo.Start(id, false, kind, itemsTotal, totalBytes));
                return true;
            }

            // Every later message must carry the id of the current transfer; anything else belongs
            // to a replaced or cancelled one.
            if (_rx == null || _rx.Id != id) return true;

            if (type == "clip_file_begin")
            {
                int idx = (int?)jo["i"] ?? 0;
                string rawName = ((string)jo["name"] ?? "").Trim();
                string rawRel = ((string)jo["rel"] ?? "").Trim();
                bool isDir = (bool?)jo["isDir"] ?? false;
                long len = (long?)jo["len"] ?? 0;
                // The relative path wins over the bare name, so nested files land in their
                // folders.
                string itemName = !string.IsNullOrWhiteSpace(rawRel) ? rawRel : rawName;
                _rx.BeginEntry(idx, itemName, isDir, len);
                return true;
            }

            // Новый формат: единые чанки
            if (type == "clip_chunk")
            {
                string part = ((string)jo["part"] ?? "").Trim().ToLowerInvariant();
                string b64 = (string)jo["data"] ?? "";
                // An empty or invalid base64 payload is dropped silently and the transfer
                // continues.
                if (string.IsNullOrWhiteSpace(b64)) return true;

                byte[] bytes;
                try { bytes = Convert.FromBase64String(b64); } catch { return true; }

                if (part == "text")
                {
                    _rx.AppendText(bytes);
                    return true;
                }
                if (part == "file")
                {
                    int idx = (int?)jo["i"] ?? 0;
                    // Bytes for an index that has no open stream are ignored inside AppendFile.
                    _rx.AppendFile(idx, bytes);
                    return true;
                }
                return true;
            }

            // backward compat (clip_file + last)
            if (type == "clip_file")
            {
                // An older chunk format in which the last flag itself closes the file.
                string b64 = (string)jo["data"] ?? "";
                if (string.IsNullOrWhiteSpace(b64)) return true;
                byte[] bytes;
                try { bytes = Convert.FromBase64String(b64); } catch { return true; }
                int idx = (int?)jo["i"] ?? 0;
                _rx.AppendFile(idx, bytes);
                if ((bool?)jo["last"] ?? false)
                    _rx.EndFile(idx);
                return true;
            }

            if (type == "clip_file_end")
            {
                int idx = (int?)jo["i"] ?? 0;
                _rx.EndFile(idx);
                return true;
            }

            // Detaches the transfer first, so a message that follows with the same id cannot
            // change it again.
            if (type == "clip_end")
            {
                var finished = _rx;
                _rx = null;

                // The clipboard is written on a separate STA thread; clip_applied is sent from
                // that same thread right after the write, whether or not it succeeded.
                _ = Task.Run(() =>
                {
                    try
                    {
                        RunSta(() =>
                        {
                            finished.ApplyToClipboard();
                            // Подтверждаем применение (для pull даёт возможность ждать готовности)
                            try
                            {
                                var ack = new JObject { ["type"] = "clip_applied", ["id"] = finished.Id }.ToString(Formatting.None);
                                _sendTextAsync(ack, CancellationToken.None);
                            }
                            catch { }
                        });
                    }
                    catch { }
                });
                RaiseProgress(TransferProgressInfo.Finish(finished.Id, false, finished.Kind, finished.ItemsTotal, finished.DoneBytes, finished.TotalBytes));
                // keepFiles true leaves the temp folder in place, because the clipboard drop list
                // points at those files.
                finished.Dispose(keepFiles: true);
                return true;
            }

            return true;
        }

        /// <summary>
        /// State of one incoming transfer: a memory buffer for text, open write streams keyed by
        /// entry index, the paths of files written, and the top-level names used to build the drop
        /// list. It is not thread-safe; the engine calls it under _rxLock.
        /// </summary>
        private sealed class RxTransfer : IDisposable
        {
            public string Id { get; }
            public string Kind { get; }
            public int ItemsTotal => _itemsTotal;
            public long DoneBytes => _receivedBytes;
            public long TotalBytes => _totalBytes;

            private readonly string _tempDir;
            private readonly MemoryStream _text = new MemoryStream();
            private readonly Dictionary<int, FileStream> _openFiles = new Dictionary<int, FileStream>();
            private readonly string[] _roots;

            private readonly List<string> _receivedFiles = new List<string>();
            private readonly HashSet<string> _receivedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private readonly Action<TransferProgressInfo> _progress;
            private long _totalBytes;
            private long _receivedBytes;
            private int _itemsTotal;
            private int _currentItemIndex;
            private string _currentItemPath = "";

            public RxTransfer(string id, string kind, string side, string[] roots, int itemsTotal, long totalBytes, Action<TransferProgressInfo> progress)
            {
                Id = id;
                Kind = kind;
                // The folder is unique per side and transfer id, which is why the id is checked to
                // be a single valid directory name.
                _tempDir = Path.Combine(Path.GetTempPath(), "AeroDeskClipboard", side, id);
                Directory.CreateDirectory(_tempDir);
                _roots = roots ?? Array.Empty<string>();
                _progress = progress ?? (_ => { });
                _totalBytes = totalBytes;
                _itemsTotal = itemsTotal;
            }

            /// <summary>
            /// Creates a directory or opens a new file for one entry, below _tempDir only, since
            /// NormalizeRelPath removes "..", "." and leading separators. A blank path becomes
            /// folder_N or file_N.bin, where N is the index. Parent folders are created first, so a
            /// file can arrive before its directory entry.
            /// </summary>
            public void BeginEntry(int index, string relPath, bool isDir, long len)
            {
                relPath = NormalizeRelPath(relPath);
                if (string.IsNullOrWhiteSpace(relPath))
                    relPath = isDir ? ($"folder_{index}") : ($"file_{index}.bin");

                var fullPath = Path.Combine(_tempDir, relPath);
                var dir = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                if (isDir)
                {
                    Directory.CreateDirectory(fullPath);
                    // Root detection: первый сегмент пути относительно корня временной папки
                    TrackRootIfNeeded(_receivedRoots, relPath);
                    return;
                }

                _currentItemIndex = index;
                _currentItemPath = relPath;
                // The announced length is added only while no total is known.
                if (len > 0 && _totalBytes <= 0) _totalBytes += len;
                _progress(TransferProgressInfo.Item(Id, false, "files", index, _itemsTotal, relPath, _receivedBytes, _totalBytes));

                // защита от коллизий имён
                if (File.Exists(fullPath))
                {
                    var baseName = Path.GetFileNameWithoutExtension(fullPath);
                    var ext = Path.GetExtension(fullPath);
                    var parent = Path.GetDirectoryName(fullPath) ?? _tempDir;
                    int n = 1;
                    string candidate = fullPath;
                    while (File.Exists(candidate))
                        candidate = Path.Combine(parent, $"{baseName}_{n++}{ext}");
                    fullPath = candidate;
                }

                // CreateNew fails if the file appeared in the meantime rather than overwriting it.
                var fs = new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                // A repeated index replaces the mapping, so later chunks for that index go to the
                // newest stream.
                _openFiles[index] = fs;

                _receivedFiles.Add(fullPath);
                TrackRootIfNeeded(_receivedRoots, relPath);
            }

            public void AppendFile(int index, byte[] bytes)
            {
                // A chunk for an unknown or already closed index is dropped.
                if (!_openFiles.TryGetValue(index, out var fs)) return;
                fs.Write(bytes, 0, bytes.Length);
                _receivedBytes += bytes?.Length ?? 0;
                _progress(TransferProgressInfo.Update(Id, false, "files", index, _itemsTotal, _currentItemPath, _receivedBytes, _totalBytes));
            }

            /// <summary>
            /// Closing an index that is not open does nothing, so a last-flagged chunk followed by
            /// clip_file_end is harmless.
            /// </summary>
            public void EndFile(int index)
            {
                if (_openFiles.TryGetValue(index, out var fs))
                {
                    fs.Flush();
                    fs.Dispose();
                    _openFiles.Remove(index);
                }
            }

            public void AppendText(byte[] bytes)
            {
                _text.Write(bytes, 0, bytes.Length);
                _receivedBytes += bytes?.Length ?? 0;
                // When clip_begin gave no total, the total follows the received count, so progress
                // reads complete.
                if (_totalBytes <= 0 && _receivedBytes > 0) _totalBytes = _receivedBytes;
                _progress(TransferProgressInfo.Update(Id, false, "text", 0, 1, "text", _receivedBytes, _totalBytes));
            }

            /// <summary>
            /// Puts the received content on the clipboard and must run on an STA thread. Text is
            /// decoded from UTF-8. For files, the top-level paths are resolved under _tempDir: the
            /// sender's roots first, otherwise the first path segments that were received, and as a
            /// last resort every received file. Any failure is swallowed.
            /// </summary>
            public void ApplyToClipboard()
            {
                try
                {
                    if (Kind == "text")
                    {
                        var str = Encoding.UTF8.GetString(_text.ToArray());
                        System.Windows.Clipboard.SetText(str);
                        return;
                    }

                    if (Kind == "files")
                    {
                        var col = new StringCollection();

                        // Корни, которые были помещены в буфер "правильно" (1-в-1).
                        // Это позволяет выделять только верхнеуровневые папки/файлы, без вложенных.

                        foreach (var r in (_roots != null && _roots.Length > 0)
                            ? _roots
                            : _receivedRoots.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray())
                        {
                            // Roots go through the same normalisation as entries, so they resolve
                            // to the same folders the entries were written to.
                            var rel = NormalizeRelPath(r);
                            if (string.IsNullOrWhiteSpace(rel)) continue;
                            var full = Path.Combine(_tempDir, rel);
                            if (Directory.Exists(full) || File.Exists(full))
                                col.Add(full);
                        }

                        // Used when no root resolves to an existing path, for example a file that
                        // was renamed because of a name clash.
                        if (col.Count == 0)
                        {
                            foreach (var f in _receivedFiles.Where(File.Exists))
                                col.Add(f);
                        }

                        if (col.Count > 0)
                            System.Windows.Clipboard.SetFileDropList(col);
                    }
                }
                catch { }
            }

            /// <summary>
            /// Without arguments the files are kept.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
            }

            /// <summary>
            /// Closes every stream still open and the text buffer; only keepFiles false deletes the
            /// temp folder recursively, ignoring errors.
            /// </summary>
            public void Dispose(bool keepFiles)
            {
                foreach (var kv in _openFiles.ToArray())
                {
                    try { kv.Value.Dispose(); } catch { }
                }
                _openFiles.Clear();
                _text.Dispose();
                if (!keepFiles)
                {
                    try
                    {
                        Directory.Delete(_tempDir, true);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Builds a relative path by comparing two absolute URIs. The base gets a trailing
        /// separator so it is treated as a directory; without it, MakeRelativeUri would resolve
        /// against its parent. Example: base C:\data\A and C:\data\A\B\x.txt give B\x.txt.
        /// Unescaping turns %20 and similar back into the original characters.
        /// </summary>
        private static string GetRelativePathCompat(string baseDir, string fullPath)
        {
            // В .NET Framework нет Path.GetRelativePath.
            if (string.IsNullOrWhiteSpace(baseDir)) return fullPath;
            if (string.IsNullOrWhiteSpace(fullPath)) return "";
            var baseDirNorm = baseDir;
            if (!baseDirNorm.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseDirNorm.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                baseDirNorm += Path.DirectorySeparatorChar;

            var baseUri = new Uri(baseDirNorm, UriKind.Absolute);
            var fullUri = new Uri(fullPath, UriKind.Absolute);

            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString())
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Turns a relative path from the peer into a local one that cannot leave its base folder.
        /// Separators are unified, blank, "." and ".." segments are dropped, and invalid filename
        /// characters become '_'. Example: "/../A//./B" becomes "A" and "B" joined by the local
        /// separator.
        /// </summary>
        private static string NormalizeRelPath(string relPath)
        {
            if (string.IsNullOrWhiteSpace(relPath)) return "";

            // Normalize slashes.
            relPath = relPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            while (relPath.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                relPath = relPath.Substring(1);

            var parts = relPath.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            var safeParts = new List<string>(parts.Length);
            foreach (var rawPart in parts)
            {
                // Trimmed first, so " .. " is dropped like "..".
                var p = rawPart.Trim();
                if (p.Length == 0 || p == "." || p == "..") continue;

                // remove invalid filename chars
                foreach (var ch in Path.GetInvalidFileNameChars())
                    p = p.Replace(ch, '_');

                safeParts.Add(p);
            }

            return string.Join(Path.DirectorySeparatorChar.ToString(), safeParts);
        }

        /// <summary>
        /// Accepts only a single path segment other than "." and "..".
        /// </summary>
        private static bool IsValidTransferId(string id)
        {
            // Идентификатор используется как имя одного каталога внутри временной папки.
            if (string.IsNullOrWhiteSpace(id)) return false;
            if (id == "." || id == "..") return false;
            return id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Records the first segment of a normalised path as a top-level name. Example: "A\B\x.txt"
        /// adds "A", and "y.txt" adds "y.txt". The set ignores case, so "a" and "A" count once.
        /// </summary>
        private static void TrackRootIfNeeded(HashSet<string> roots, string relPath)
        {
            if (roots == null) return;
            relPath = NormalizeRelPath(relPath);
            if (string.IsNullOrWhiteSpace(relPath)) return;

            int sep = relPath.IndexOf(Path.DirectorySeparatorChar);
            string rootName = sep >= 0 ? relPath.Substring(0, sep) : relPath;
            if (string.IsNullOrWhiteSpace(rootName)) return;

            roots.Add(rootName);
        }

    }
}
