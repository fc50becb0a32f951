/*
 * Runs a JSON request/response protocol over a text channel so one side can offer files from its
 * local clipboard and the other can read them in pieces on demand. TryHandleJson dispatches
 * incoming messages by type: v2_resp completes a waiter in _pending by request id,
 * v2_offer_request builds an offer and answers with v2_offer_meta, v2_offer_meta raises
 * RemoteOfferReceived, and v2_open, v2_read and v2_close serve files. The requesting methods go
 * through RoundTripAsync, which pairs each request with its reply via the rid field. Offers map an
 * id to absolute paths by item index, and open handles map an id to a FileStream until closed or
 * disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALVEDEX.ClipboardV2
{
    public sealed class V2ClipboardRpc : IDisposable
    {
        /// <summary>
        /// Maps each offer id sent in v2_offer_meta to absolute paths in the same order as its
        /// items, so a v2_open index picks the matching file.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, List<string>> _offers = new ConcurrentDictionary<Guid, List<string>>();
        /// <summary>
        /// Waiters keyed by rid, compared ignoring case; RoundTripAsync adds and removes them and
        /// an incoming v2_resp completes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> _pending = new ConcurrentDictionary<string, TaskCompletionSource<JObject>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds streams opened by v2_open until a v2_close for the same handle id, or Dispose at
        /// the end of the session, removes and disposes them.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, FileStream> _handles = new ConcurrentDictionary<Guid, FileStream>();

        /// <summary>
        /// Every outgoing message, request or reply, goes through this one sender as serialized
        /// JSON text.
        /// </summary>
        private readonly Func<string, CancellationToken, Task> _sendTextAsync;
        private readonly Guid _sessionGuid;

        public event Action<RemoteFileOfferMeta> RemoteOfferReceived;

        public V2ClipboardRpc(Guid sessionGuid, Func<string, CancellationToken, Task> sendTextAsync)
        {
            ClipV2Log.Info("V2ClipboardRpc created session=" + sessionGuid.ToString("D"));
            _sessionGuid = sessionGuid;
            _sendTextAsync = sendTextAsync ?? throw new ArgumentNullException(nameof(sendTextAsync));
        }

        public Task RequestOfferFromRemoteAsync(CancellationToken ct)
        {
            ClipV2Log.Info("TX v2_offer_request");
            JObject req = new JObject
            {
                ["type"] = "v2_offer_request"
            };

            string payload = req.ToString(Formatting.None);
            Task t;
            try
            {
                // A synchronous throw from the sender is logged and rethrown to the caller, while
                // a returned task is only observed for logging.
                t = _sendTextAsync(payload, ct);
            }
            catch (Exception ex)
            {
                ClipV2Log.Error("SEND v2_offer_request threw", ex);
                throw;
            }

            // A null task is treated as an already finished send so callers can still await the
            // result.
            if (t == null)
            {
                ClipV2Log.Warn("SEND v2_offer_request returned NULL task");
                return Task.CompletedTask;
            }

            // The continuation only logs; the caller gets the original task t, so any fault still
            // reaches whoever awaits it.
            t.ContinueWith(delegate (Task tt)
            {
                if (tt.IsFaulted)
                {
                    ClipV2Log.Error("SEND v2_offer_request faulted", tt.Exception);
                }
                else if (tt.IsCanceled)
                {
                    ClipV2Log.Warn("SEND v2_offer_request canceled");
                }
                else
                {
                    ClipV2Log.Info("SEND v2_offer_request completed");
                }
            }, TaskScheduler.Default);

            return t;
        }

        // Call this from your API's ReceiveLoop when you get a known text/json message.
        public bool TryHandleJson(JObject jo, CancellationToken ct)
        {
            // Matching ignores case and surrounding whitespace, so " V2_Resp " is handled as
            // v2_resp; a missing type gives an empty string and false.
            string type = ((string)jo["type"] ?? string.Empty).Trim().ToLowerInvariant();
            if (type.Length == 0)
            {
                return false;
            }

            if (type.StartsWith("v2_"))
            {
                ClipV2Log.Info("RX " + type);
            }

            if (type == "v2_resp")
            {
                // A reply without a rid, or whose rid no longer has a waiter, is consumed silently
                // and still reported as handled.
                string rid = (string)jo["rid"];
                if (string.IsNullOrWhiteSpace(rid))
                {
                    return true;
                }

                TaskCompletionSource<JObject> tcs;
                if (_pending.TryRemove(rid, out tcs))
                {
                    // Removing before completing means a duplicate reply for the same rid finds no
                    // waiter and is dropped.
                    tcs.TrySetResult(jo);
                }

                return true;
            }

            if (type == "v2_offer_request")
            {
                ClipV2Log.Info("RX v2_offer_request");
                // Remote wants to paste from us (viewer asked) -> we respond with our offer
                try
                {
                    LocalOffer offer = null;
                    // Up to ten attempts with a 50 ms pause after each failure, about half a
                    // second in all, blocking the calling thread while the clipboard settles.
                    for (int attempt = 1; attempt <= 10; attempt++)
                    {
                        try { offer = BuildOfferFromLocalClipboard(); } catch (Exception ex) { ClipV2Log.Warn("BuildOfferFromLocalClipboard failed attempt=" + attempt.ToString() + " :: " + ex.Message); }
                        if (offer != null) break;
                        Thread.Sleep(50);
                    }
                    if (offer == null)
                    {
                        ClipV2Log.Warn("offer_request: no file-drop data in clipboard after retries");
                        // The error reply still carries a fresh offerId and an empty items array,
                        // so the v2_offer_meta handler on the other side reads it as an offer with
                        // no items.
                        JObject err = new JObject { ["type"] = "v2_offer_meta", ["offerId"] = Guid.NewGuid().ToString("D"), ["err"] = "no_filedrop", ["items"] = new JArray() };
                        _sendTextAsync(err.ToString(Formatting.None), ct);
                        return true;
                    }

                    // Paths are stored before the meta is sent, since the peer may send v2_open as
                    // soon as it sees the offer.
                    _offers[offer.OfferId] = offer.AbsolutePaths;

                    JObject meta = new JObject
                    {
                        ["type"] = "v2_offer_meta",
                        ["offerId"] = offer.OfferId.ToString("D")
                    };

                    JArray arr = new JArray();
                    foreach (RemoteFileItem it in offer.Items)
                    {
                        // Each entry's position in this array is the index that v2_open later
                        // sends; the write time uses the round-trip "o" format.
                        arr.Add(new JObject
                        {
                            ["path"] = it.RelativePath,
                            ["size"] = it.Size,
                            ["mtimeUtc"] = it.MTimeUtc.ToUniversalTime().ToString("o"),
                            ["attr"] = (long)it.Attributes
                        });
                    }
                    meta["items"] = arr;

                    _sendTextAsync(meta.ToString(Formatting.None), ct);
                    ClipV2Log.Info("TX v2_offer_meta items=" + offer.Items.Count.ToString() + " offerId=" + offer.OfferId.ToString("D"));
                }
                catch
                {
                    // if we cannot build, ignore (viewer will just not see v2 meta)
                }

                return true;
            }

            if (type == "v2_offer_meta")
            {
                try
                {
                    string offerIdStr = (string)jo["offerId"];
                    Guid offerId;
                    if (!Guid.TryParse(offerIdStr, out offerId))
                    {
                        return true;
                    }

                    // A missing or non-array items field yields an empty list instead of failing.
                    JArray arr = jo["items"] as JArray ?? new JArray();
                    List<RemoteFileItem> items = new List<RemoteFileItem>(arr.Count);

                    foreach (JToken t in arr)
                    {
                        JObject itemObj = t as JObject;
                        if (itemObj == null)
                        {
                            continue;
                        }

                        // Peer paths are normalized before use and a missing path becomes
                        // file.bin; a missing size becomes 0.
                        string path = NormalizeRelativePath((string)itemObj["path"] ?? "file.bin");
                        long size = (long?)itemObj["size"] ?? 0L;

                        DateTime mtimeUtc;
                        // A missing or unparsable write time falls back to the current time.
                        if (!DateTime.TryParse((string)itemObj["mtimeUtc"], out mtimeUtc))
                        {
                            mtimeUtc = DateTime.UtcNow;
                        }

                        // The attribute number is read as a long and cast down to uint.
                        uint attr = (uint)((long?)itemObj["attr"] ?? 0L);

                        items.Add(new RemoteFileItem(path, size, mtimeUtc, attr));
                    }

                    ClipV2Log.Info("RX v2_offer_meta items=" + items.Count.ToString() + " offerId=" + offerId.ToString("D"));

                    RemoteFileOfferMeta meta = new RemoteFileOfferMeta(_sessionGuid, offerId, items);
                    // Copying the event to a local keeps a handler that unsubscribes between the
                    // check and the call from causing a null call; any exception, including one
                    // from a handler, is swallowed by the empty catch below.
                    Action<RemoteFileOfferMeta> h = RemoteOfferReceived;
                    if (h != null)
                    {
                        h(meta);
                    }
                }
                catch
                {
                }

                return true;
            }

            if (type == "v2_open")
            {
                ClipV2Log.Info("RX v2_open");
                // The returned task is not awaited; the file work runs synchronously inside the
                // handler and only the reply send may finish later.
                HandleOpenAsync(jo, ct);
                return true;
            }

            if (type == "v2_read")
            {
                ClipV2Log.Info("RX v2_read");
                HandleReadAsync(jo, ct);
                return true;
            }

            if (type == "v2_close")
            {
                ClipV2Log.Info("RX v2_close");
                HandleCloseAsync(jo, ct);
                return true;
            }

            return false;
        }

        // --- Client requests ---

        public async Task<Guid> OpenRemoteItemAsync(Guid offerId, int index, CancellationToken ct)
        {
            ClipV2Log.Info("TX v2_open offerId=" + offerId.ToString("D") + " index=" + index.ToString());
            JObject req = new JObject
            {
                ["type"] = "v2_open",
                ["rid"] = NewRid(),
                ["offerId"] = offerId.ToString("D"),
                ["index"] = index
            };

            JObject resp = await RoundTripAsync(req, ct).ConfigureAwait(false);
            // The peer reports success as the string "1"; anything else throws with the peer's err
            // text or a default message.
            if ((string)resp["ok"] != "1")
            {
                throw new IOException((string)resp["err"] ?? "open failed");
            }

            return Guid.Parse((string)resp["handleId"]);
        }

        public async Task<int> ReadRemoteAsync(Guid handleId, long offset, byte[] buffer, int bufferOffset, int requested, CancellationToken ct)
        {
            ClipV2Log.Info("TX v2_read handleId=" + handleId.ToString("D") + " off=" + offset.ToString() + " size=" + requested.ToString());
            JObject req = new JObject
            {
                ["type"] = "v2_read",
                ["rid"] = NewRid(),
                ["handleId"] = handleId.ToString("D"),
                ["offset"] = offset,
                ["size"] = requested
            };

            JObject resp = await RoundTripAsync(req, ct).ConfigureAwait(false);
            if ((string)resp["ok"] != "1")
            {
                throw new IOException((string)resp["err"] ?? "read failed");
            }

            string b64 = (string)resp["b64"] ?? "";
            byte[] chunk = Convert.FromBase64String(b64);
            // At most requested bytes are copied even if the peer sent more; the server side caps
            // a read at 64 KiB, so a 100000-byte request returns at most 65536, and 0 means end of
            // file.
            int n = Math.Min(requested, chunk.Length);
            Buffer.BlockCopy(chunk, 0, buffer, bufferOffset, n);
            return n;
        }

        public Task CloseRemoteAsync(Guid handleId, CancellationToken ct)
        {
            ClipV2Log.Info("TX v2_close handleId=" + handleId.ToString("D"));
            JObject req = new JObject
            {
                ["type"] = "v2_close",
                ["rid"] = NewRid(),
                ["handleId"] = handleId.ToString("D")
            };
            // The reply carries nothing the caller needs, so the RoundTripAsync task is returned
            // as a plain Task.
            return RoundTripAsync(req, ct);
        }

        private async Task<JObject> RoundTripAsync(JObject req, CancellationToken ct)
        {
            string rid = (string)req["rid"];
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that calls TrySetResult, which is the receive path in TryHandleJson.
            TaskCompletionSource<JObject> tcs = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is registered before sending so a fast reply cannot arrive with nobody to
            // take it.
            _pending[rid] = tcs;

            try
            {
                await _sendTextAsync(req.ToString(Formatting.None), ct).ConfigureAwait(false);

                // Cancellation is hooked only for the wait; a token cancelled then ends the await
                // with a TaskCanceledException.
                using (ct.Register(delegate { tcs.TrySetCanceled(); }))
                {
                    return await tcs.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                // A canceled or failed request leaves no waiter behind.
                _pending.TryRemove(rid, out _);
            }
        }

        /// <summary>
        /// Closes the files still open for the remote side when the session ends.
        /// </summary>
        public void Dispose()
        {
            // TryRemove lets only one of Dispose and a concurrent v2_close dispose a given stream.
            foreach (Guid handleId in _handles.Keys)
            {
                FileStream fs;
                if (_handles.TryRemove(handleId, out fs))
                {
                    try { fs.Dispose(); } catch { }
                }
            }
        }

        private static string NewRid()
        {
            // Format N gives 32 hex digits with no hyphens; the value only needs to be unique
            // among pending requests.
            return Guid.NewGuid().ToString("N");
        }

        // --- Server handlers (client side holds the local files) ---

        private Task HandleOpenAsync(JObject jo, CancellationToken ct)
        {
            // A missing rid becomes an empty string so a reply can still be sent, though no waiter
            // on the other side will match it.
            string rid = (string)jo["rid"] ?? "";
            try
            {
                Guid offerId;
                if (!Guid.TryParse((string)jo["offerId"], out offerId))
                {
                    return SendRespAsync(rid, false, "bad offerId", null, ct);
                }

                // A missing index becomes -1 and is rejected; an index at or past the offer's path
                // count is reported as offer not found.
                int index = (int?)jo["index"] ?? -1;
                if (index < 0)
                {
                    return SendRespAsync(rid, false, "bad index", null, ct);
                }

                List<string> paths;
                if (!_offers.TryGetValue(offerId, out paths) || index >= paths.Count)
                {
                    return SendRespAsync(rid, false, "offer not found", null, ct);
                }

                string abs = paths[index];
                // FileShare.ReadWrite lets other programs keep reading and writing the file while
                // it is open here; an open failure is returned to the peer as the exception
                // message.
                FileStream fs = new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                Guid handleId = Guid.NewGuid();
                _handles[handleId] = fs;

                JObject extra = new JObject
                {
                    ["handleId"] = handleId.ToString("D")
                };

                return SendRespAsync(rid, true, null, extra, ct);
            }
            catch (Exception ex)
            {
                return SendRespAsync(rid, false, ex.Message, null, ct);
            }
        }

        private Task HandleReadAsync(JObject jo, CancellationToken ct)
        {
            string rid = (string)jo["rid"] ?? "";
            try
            {
                Guid handleId;
                if (!Guid.TryParse((string)jo["handleId"], out handleId))
                {
                    return SendRespAsync(rid, false, "bad handleId", null, ct);
                }

                // A missing or non-positive size succeeds with empty data before the handle is
                // even looked up.
                long offset = (long?)jo["offset"] ?? 0L;
                int size = (int?)jo["size"] ?? 0;
                if (size <= 0)
                {
                    return SendRespAsync(rid, true, null, new JObject { ["b64"] = "" }, ct);
                }

                FileStream fs;
                if (!_handles.TryGetValue(handleId, out fs))
                {
                    return SendRespAsync(rid, false, "handle not found", null, ct);
                }

                // Cap read to reasonable size to avoid huge messages
                int cap = Math.Min(size, 64 * 1024);
                byte[] buf = new byte[cap];
                int n;
                // Seek and Read share the stream's single position, so the lock keeps two reads on
                // one handle from interleaving and reading the wrong offset.
                lock (fs)
                {
                    fs.Seek(offset, SeekOrigin.Begin);
                    // One Read may return fewer bytes than asked, and returns 0 at or past end of
                    // file, which sends an empty b64.
                    n = fs.Read(buf, 0, buf.Length);
                }

                string b64 = Convert.ToBase64String(buf, 0, n);
                return SendRespAsync(rid, true, null, new JObject { ["b64"] = b64 }, ct);
            }
            catch (Exception ex)
            {
                return SendRespAsync(rid, false, ex.Message, null, ct);
            }
        }

        private Task HandleCloseAsync(JObject jo, CancellationToken ct)
        {
            string rid = (string)jo["rid"] ?? "";
            try
            {
                Guid handleId;
                if (!Guid.TryParse((string)jo["handleId"], out handleId))
                {
                    return SendRespAsync(rid, false, "bad handleId", null, ct);
                }

                FileStream fs;
                // Closing an unknown or already closed handle still reports success.
                if (_handles.TryRemove(handleId, out fs))
                {
                    try { fs.Dispose(); } catch { }
                }

                return SendRespAsync(rid, true, null, null, ct);
            }
            catch (Exception ex)
            {
                return SendRespAsync(rid, false, ex.Message, null, ct);
            }
        }

        private Task SendRespAsync(string rid, bool ok, string err, JObject extra, CancellationToken ct)
        {
            JObject resp = new JObject
            {
                ["type"] = "v2_resp",
                ["rid"] = rid,
                ["ok"] = ok ? "1" : "0"
            };

            // err is added only on failure and only when non-blank; extra properties are copied
            // afterwards and would overwrite a base field of the same name.
            if (!ok && !string.IsNullOrWhiteSpace(err))
            {
                resp["err"] = err;
            }

            if (extra != null)
            {
                foreach (JProperty p in extra.Properties())
                {
                    resp[p.Name] = p.Value;
                }
            }

            return _sendTextAsync(resp.ToString(Formatting.None), ct);
        }

        // --- Clipboard IO helpers ---

        private sealed class LocalOffer
        {
            /// <summary>
            /// AddFile fills Items and AbsolutePaths together, so one index addresses the same file
            /// in both.
            /// </summary>
            public Guid OfferId = Guid.NewGuid();
            public List<RemoteFileItem> Items = new List<RemoteFileItem>();
            public List<string> AbsolutePaths = new List<string>();
        }
        /// <summary>
        /// Returns null when the clipboard has no file drop list, the list is empty, or none of its
        /// entries exists as a file or directory.
        /// </summary>
        private LocalOffer BuildOfferFromLocalClipboard()
        {
            // WPF Clipboard must be accessed from STA thread.
            // Keep it isolated here: this RPC layer can run on background threads.
            return RunSta(delegate
            {
                bool has = System.Windows.Clipboard.ContainsFileDropList();
                ClipV2Log.Info("Clipboard probe: ContainsFileDropList=" + (has ? "true" : "false"));
                if (!has)
                {
                    return null;
                }

                List<string> paths = System.Windows.Clipboard.GetFileDropList().Cast<string>().ToList();
                ClipV2Log.Info("Clipboard probe: FileDropList count=" + paths.Count.ToString());
                if (paths.Count == 0)
                {
                    return null;
                }

                LocalOffer offer = new LocalOffer();

                foreach (string p in paths)
                {
                    if (Directory.Exists(p))
                    {
                        // Trailing separators are stripped first so that C:\Docs\ yields Docs
                        // rather than an empty name; each file inside is then offered as
                        // Docs\sub\file.txt.
                        string baseName = Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        // Directories are walked recursively, and an empty directory contributes
                        // no items.
                        IEnumerable<string> files = Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories);
                        foreach (string f in files)
                        {
                            string rel = Path.Combine(baseName, MakeRelativePath(p, f));
                            AddFile(offer, f, rel);
                        }
                    }
                    else if (File.Exists(p))
                    {
                        AddFile(offer, p, Path.GetFileName(p));
                    }
                }

                if (offer.Items.Count == 0)
                {
                    return null;
                }

                return offer;
            });
        }

        private static void AddFile(LocalOffer offer, string absPath, string relPath)
        {
            FileInfo fi = new FileInfo(absPath);
            offer.AbsolutePaths.Add(absPath);
            // Relative paths use backslashes; a file gone before FileInfo reads it is sent with
            // size 0 and the current time, and every item is marked Normal whatever its real
            // attributes.
            offer.Items.Add(new RemoteFileItem(
                relPath.Replace('/', '\\'),
                fi.Exists ? fi.Length : 0L,
                fi.Exists ? fi.LastWriteTimeUtc : DateTime.UtcNow,
                (uint)FileAttributes.Normal));
        }



        private static string MakeRelativePath(string rootDir, string fullPath)
        {
            try
            {
                // The trailing separator makes the root a directory URI; without it
                // MakeRelativeUri treats the last folder as a file and puts its name into the
                // result.
                rootDir = EnsureDirEndsWithSep(rootDir);
                Uri rootUri = new Uri(rootDir, UriKind.Absolute);
                Uri fullUri = new Uri(fullPath, UriKind.Absolute);
                string rel = rootUri.MakeRelativeUri(fullUri).ToString();
                // URI escaping is undone, so a space sent back as %20 becomes a space again; on
                // any failure only the file name is kept.
                return Uri.UnescapeDataString(rel).Replace('/', Path.DirectorySeparatorChar);
            }
            catch
            {
                return Path.GetFileName(fullPath);
            }
        }

        private static string NormalizeRelativePath(string path)
        {
            // Splits on both separator kinds and drops blank or dot-only segments and any segment
            // with a colon; for example ..\C:\a/./b becomes a\b, and a path with nothing left
            // becomes file.bin.
            string[] parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> kept = new List<string>(parts.Length);
            foreach (string part in parts)
            {
                if (part.Trim().TrimEnd('.', ' ').Length == 0 || part.IndexOf(':') >= 0)
                {
                    continue;
                }

                kept.Add(part);
            }

            return kept.Count == 0 ? "file.bin" : string.Join("\\", kept);
        }

        private static string EnsureDirEndsWithSep(string dir)
        {
            if (dir.EndsWith(Path.DirectorySeparatorChar.ToString()) || dir.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                return dir;
            }

            return dir + Path.DirectorySeparatorChar;
        }


        // WPF Clipboard APIs require a STA thread. RPC/API callbacks can run on background threads (e.g. ConfigureAwait(false)).
        // This helper runs a function on a dedicated STA thread and marshals the result back.
        private static T RunSta<T>(Func<T> func) where T : class
        {
            // Runs func on a new background STA thread, blocks until it finishes and rethrows any
            // exception it raised on the calling thread.
            T result = null;
            Exception error = null;
            Thread t = new Thread(delegate ()
            {
                try { result = func(); }
                catch (Exception ex) { error = ex; }
            });
            // The apartment state has to be set before Start; afterwards it can no longer be
            // changed.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            t.Join();
            if (error != null) throw error;
            return result;
        }
    }
}
