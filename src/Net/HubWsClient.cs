/*
 * Wraps one client WebSocket so that callers can send binary or text messages and receive whole
 * messages through a callback. Sends from any thread are serialized through a shared one-slot
 * semaphore. The receive loop joins fragments into one buffer, hands each complete message to the
 * callback and stops on a Close frame, on cancellation or when the socket leaves the Open state.
 * ConnectAsync must finish before sending or receiving. Dispose tries a short, bounded close
 * handshake and then releases the socket and the lock.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CALVEDEX.Net
{
    public sealed class HubWsClient : IDisposable
    {
        /// <summary>
        /// ClientWebSocket allows only one pending send and one pending receive at a time, so sends
        /// go through the lock and only one receive loop should run per instance.
        /// </summary>
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        /// <summary>
        /// Binary and text sends share this lock, so the frames of two messages never interleave.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public WebSocketState State => _ws.State;

        public Task ConnectAsync(Uri wsUri, CancellationToken ct)
        {
            return _ws.ConnectAsync(wsUri, ct);
        }

        /// <summary>
        /// Sends the first len bytes of payload as one complete binary message, so payload can be a
        /// larger reused buffer. If the wait is cancelled, it throws before the try, so the lock is
        /// not released without having been taken.
        /// </summary>
        public async Task SendBinaryAsync(byte[] payload, int len, CancellationToken ct)
        {
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try { await _ws.SendAsync(new ArraySegment<byte>(payload, 0, len), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
            finally { _sendLock.Release(); }
        }

        public async Task SendTextAsync(string text, CancellationToken ct)
        {
            // A null string is sent as an empty text message.
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
            finally { _sendLock.Release(); }
        }

        public async Task ReceiveLoopAsync(Func<WebSocketMessageType, byte[], Task> onMessage, int bufferSize, CancellationToken ct)
        {
            // bufferSize limits each read, not the message size. For example, a 100 KB message
            // read with a 16 KB buffer takes 7 reads, all appended to the stream.
            var buffer = new byte[bufferSize];
            while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
            {
                using (var ms = new MemoryStream())
                {
                    WebSocketReceiveResult rr;
                    do
                    {
                        rr = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        // A Close frame ends the loop without calling onMessage, and any partial
                        // data is dropped.
                        if (rr.MessageType == WebSocketMessageType.Close) return;
                        if (rr.Count > 0) ms.Write(buffer, 0, rr.Count);
                    } while (!rr.EndOfMessage);

                    // The message type comes from the last fragment. The handler is awaited, so
                    // the next message is not read until it finishes.
                    await onMessage(rr.MessageType, ms.ToArray());
                }
            }
        }

        /// <summary>
        /// CloseAsync is tried only in Open or CloseReceived and is capped at 1200 ms. Every
        /// exception is swallowed, so the socket and the lock are always disposed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseReceived)
                {
                    using (var cts = new CancellationTokenSource(1200))
                    {
                        try
                        {
                            _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", cts.Token).GetAwaiter().GetResult();
                        }
                        catch { }
                    }
                }
            }
            catch { }

            try { _ws.Dispose(); } catch { }
            try { _sendLock.Dispose(); } catch { }
        }
    }
}
