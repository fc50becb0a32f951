// Part of the MasterHub stand-in: the remote machine behind every session (see Program.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace MasterHubStandIn
{
    internal sealed class RemoteMachine
    {
        private const int MaxReadBytes = 64 * 1024;
        private const int TextChunkBytes = 32 * 1024;
        private const int VideoChunkBytes = 4096;
        private const int VideoPaceMs = 10;

        private readonly StandInOptions _o;
        private readonly WebSocket _ws;
        private readonly Dictionary<Guid, List<string>> _offers = new Dictionary<Guid, List<string>>();
        private readonly Dictionary<Guid, FileStream> _handles = new Dictionary<Guid, FileStream>();

        // The clipboard transfer being received: its id, kind and what has arrived so far.
        private string _rxId;
        private string _rxKind;
        private string _rxDir;
        private MemoryStream _rxText;
        private readonly Dictionary<int, FileStream> _rxFiles = new Dictionary<int, FileStream>();

        public RemoteMachine(StandInOptions o, WebSocket ws)
        {
            _o = o;
            _ws = ws;
        }

        public async Task RunControlAsync(CancellationToken ct)
        {
            try
            {
                string text;
                while ((text = await ReceiveTextAsync(ct)) != null)
                {
                    if (JsonNode.Parse(text) is JsonObject jo)
                        await HandleAsync(jo, ct);
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
            {
            }
            finally
            {
                foreach (var fs in _handles.Values) fs.Dispose();
                DropReceive();
            }
        }

        private async Task<string> ReceiveTextAsync(CancellationToken ct)
        {
            var buf = new byte[16 * 1024];
            using (var ms = new MemoryStream())
            {
                WebSocketReceiveResult r;
                do
                {
                    r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
                        return null;
                    }
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private Task SendAsync(JsonObject jo, CancellationToken ct)
        {
            return _ws.SendAsync(Encoding.UTF8.GetBytes(jo.ToJsonString()), WebSocketMessageType.Text, true, ct);
        }

        private async Task HandleAsync(JsonObject jo, CancellationToken ct)
        {
            string type = (string)jo["type"] ?? "";
            string id = SafeName((string)jo["id"]);
            bool current = id != null && id == _rxId;
            switch (type)
            {
                case "v2_offer_request": await SendOfferAsync(ct); break;
                case "v2_open": await SendAsync(Open(jo), ct); break;
                case "v2_read": await SendAsync(Read(jo), ct); break;
                case "v2_close": await SendAsync(Close(jo), ct); break;
                case "clip_request": await SendTextTransferAsync(ct); break;
                case "clip_begin": BeginReceive(id, (string)jo["kind"]); break;
                case "clip_file_begin": if (current) BeginFile(jo); break;
                case "clip_chunk": if (current) AppendChunk(jo); break;
                case "clip_file_end": if (current) EndFile((int?)jo["i"] ?? 0); break;
                case "clip_cancel": if (current) DropReceive(); break;
                case "clip_end":
                    if (current)
                    {
                        EndReceive();
                        await SendAsync(new JsonObject { ["type"] = "clip_applied", ["id"] = id }, ct);
                    }
                    break;
            }
        }

        // ----- files offered from --share -----

        private async Task SendOfferAsync(CancellationToken ct)
        {
            var offerId = Guid.NewGuid();
            var meta = new JsonObject { ["type"] = "v2_offer_meta", ["offerId"] = offerId.ToString("D") };
            var items = new JsonArray();
            var paths = _o.Share != null && Directory.Exists(_o.Share)
                ? Directory.GetFiles(_o.Share, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal).ToList()
                : new List<string>();
            if (paths.Count == 0)
            {
                meta["err"] = "no_filedrop";
            }
            else
            {
                _offers[offerId] = paths;
                string root = Path.GetFileName(Path.GetFullPath(_o.Share).TrimEnd(Path.DirectorySeparatorChar));
                foreach (var p in paths)
                {
                    var fi = new FileInfo(p);
                    items.Add(new JsonObject
                    {
                        ["path"] = Path.Combine(root, Path.GetRelativePath(_o.Share, p)).Replace('/', '\\'),
                        ["size"] = fi.Length,
                        ["mtimeUtc"] = fi.LastWriteTimeUtc.ToString("o"),
                        ["attr"] = (long)FileAttributes.Normal
                    });
                }
            }
            meta["items"] = items;
            await SendAsync(meta, ct);
        }

        private static JsonObject Resp(JsonObject req, string err)
        {
            var resp = new JsonObject { ["type"] = "v2_resp", ["rid"] = (string)req["rid"] ?? "", ["ok"] = err == null ? "1" : "0" };
            if (err != null) resp["err"] = err;
            return resp;
        }

        private JsonObject Open(JsonObject req)
        {
            int index = (int?)req["index"] ?? -1;
            if (!Guid.TryParse((string)req["offerId"], out var offerId) || !_offers.TryGetValue(offerId, out var paths))
                return Resp(req, "offer not found");
            if (index < 0 || index >= paths.Count)
                return Resp(req, "bad index");
            var handle = Guid.NewGuid();
            _handles[handle] = new FileStream(paths[index], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var resp = Resp(req, null);
            resp["handleId"] = handle.ToString("D");
            return resp;
        }

        private JsonObject Read(JsonObject req)
        {
            if (!Guid.TryParse((string)req["handleId"], out var handle) || !_handles.TryGetValue(handle, out var fs))
                return Resp(req, "handle not found");
            var buf = new byte[Math.Clamp((int?)req["size"] ?? 0, 0, MaxReadBytes)];
            fs.Seek((long?)req["offset"] ?? 0, SeekOrigin.Begin);
            int n = fs.Read(buf, 0, buf.Length);
            var resp = Resp(req, null);
            resp["b64"] = Convert.ToBase64String(buf, 0, n);
            return resp;
        }

        private JsonObject Close(JsonObject req)
        {
            if (Guid.TryParse((string)req["handleId"], out var handle) && _handles.Remove(handle, out var fs))
                fs.Dispose();
            return Resp(req, null);
        }

        // ----- the remote clipboard's text, from --text -----

        private async Task SendTextTransferAsync(CancellationToken ct)
        {
            if (_o.Text == null || !File.Exists(_o.Text)) return;
            byte[] bytes = Encoding.UTF8.GetBytes(File.ReadAllText(_o.Text));
            string id = Guid.NewGuid().ToString("N");
            await SendAsync(new JsonObject { ["type"] = "clip_begin", ["id"] = id, ["kind"] = "text", ["items"] = 1, ["totalBytes"] = bytes.Length }, ct);
            for (int off = 0, idx = 0; off < bytes.Length; off += TextChunkBytes, idx++)
            {
                int len = Math.Min(TextChunkBytes, bytes.Length - off);
                await SendAsync(new JsonObject
                {
                    ["type"] = "clip_chunk",
                    ["id"] = id,
                    ["part"] = "text",
                    ["idx"] = idx,
                    ["last"] = off + len >= bytes.Length,
                    ["data"] = Convert.ToBase64String(bytes, off, len)
                }, ct);
            }
            await SendAsync(new JsonObject { ["type"] = "clip_end", ["id"] = id }, ct);
        }

        // ----- what the viewer pastes, kept under --inbox -----

        private void BeginReceive(string id, string kind)
        {
            DropReceive();
            if (id == null) return;
            _rxId = id;
            _rxKind = kind == "text" ? "text" : "files";
            _rxDir = Path.Combine(_o.Inbox, id);
            _rxText = new MemoryStream();
            Directory.CreateDirectory(_o.Inbox);
            if (_rxKind == "files") Directory.CreateDirectory(_rxDir);
        }

        private void BeginFile(JsonObject jo)
        {
            string rel = SafeRelativePath((string)jo["rel"] ?? (string)jo["name"]);
            if (rel == null) return;
            string full = Path.Combine(_rxDir, rel);
            if ((bool?)jo["isDir"] ?? false)
            {
                Directory.CreateDirectory(full);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            _rxFiles[(int?)jo["i"] ?? 0] = new FileStream(full, FileMode.Create, FileAccess.Write);
        }

        private void AppendChunk(JsonObject jo)
        {
            byte[] data = Convert.FromBase64String((string)jo["data"] ?? "");
            if ((string)jo["part"] == "text")
                _rxText.Write(data, 0, data.Length);
            else if (_rxFiles.TryGetValue((int?)jo["i"] ?? 0, out var fs))
                fs.Write(data, 0, data.Length);
        }

        private void EndFile(int i)
        {
            if (_rxFiles.Remove(i, out var fs)) fs.Dispose();
        }

        private void EndReceive()
        {
            foreach (var fs in _rxFiles.Values) fs.Dispose();
            _rxFiles.Clear();
            if (_rxKind == "text") File.WriteAllBytes(_rxDir + ".txt", _rxText.ToArray());
            _rxId = null;
        }

        private void DropReceive()
        {
            if (_rxId == null) return;
            foreach (var fs in _rxFiles.Values) fs.Dispose();
            _rxFiles.Clear();
            if (Directory.Exists(_rxDir)) Directory.Delete(_rxDir, true);
            _rxId = null;
        }

        private static string SafeName(string s)
        {
            s = (s ?? "").Trim();
            return s.Length == 0 || s == "." || s == ".." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || s.Contains('\\') ? null : s;
        }

        private static string SafeRelativePath(string rel)
        {
            var parts = (rel ?? "").Split('/', '\\').Select(SafeName).Where(p => p != null).ToArray();
            return parts.Length == 0 ? null : Path.Combine(parts);
        }

        // ----- the screen, from --video -----

        public static async Task RunVideoAsync(WebSocket ws, string videoFile, CancellationToken ct)
        {
            // Receiving is what notices the viewer's close frame.
            var closed = Task.Run(async () =>
            {
                var buf = new byte[1024];
                while (ws.State == WebSocketState.Open)
                {
                    if ((await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct)).MessageType == WebSocketMessageType.Close)
                        return;
                }
            });
            try
            {
                byte[] data = videoFile != null && File.Exists(videoFile) ? File.ReadAllBytes(videoFile) : null;
                while (data != null && data.Length > 0 && !closed.IsCompleted)
                {
                    for (int off = 0; off < data.Length && !closed.IsCompleted; off += VideoChunkBytes)
                    {
                        int len = Math.Min(VideoChunkBytes, data.Length - off);
                        await ws.SendAsync(new ArraySegment<byte>(data, off, len), WebSocketMessageType.Binary, true, ct);
                        await Task.Delay(VideoPaceMs, ct);
                    }
                }
                await closed;
                if (ws.State == WebSocketState.CloseReceived)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
            {
            }
        }
    }
}
