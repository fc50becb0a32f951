/*
 * Runs one viewer session: the constructor builds the legacy clipboard engine, the V2 progress
 * source and their combined progress feed, and registers this session's clipboard endpoint with
 * the shared director. ConnectAsync then opens the control socket, sets up the V2 clipboard RPC,
 * creates the decoder, opens the video socket and starts a receive loop on each socket. Control
 * messages go to the V2 RPC first and to the legacy engine only when it declines them; video
 * messages feed the decoder, whose frames update the statistics and are raised to the window.
 * Dispose cancels the shared token, unregisters the endpoint and releases the sockets, the RPC and
 * the decoder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CALVEDEX.ClipboardV2;
using CALVEDEX.Core;
using CALVEDEX.Net;
using CALVEDEX.UI;
using CALVEDEX.Video;
using Newtonsoft.Json.Linq;

namespace CALVEDEX
{
    /// <summary>
    /// One viewer session: the control and video sockets to the hub, the screen decoder and both
    /// clipboard paths. Holds no WPF type; the window draws the frames it raises.
    /// </summary>
    public sealed class RemoteDesktopViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Buffer size passed to both receive loops.
        /// </summary>
        private const int ReceiveBufferBytes = 64 * 1024;

        private readonly MasterConnectResponse _resp;
        /// <summary>
        /// One token for both receive loops and for the clipboard calls they start; Dispose cancels
        /// it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly HubWsClient _control = new HubWsClient();
        private readonly HubWsClient _video = new HubWsClient();
        private readonly ClipboardV2TransferProgressSource _v2Progress;
        /// <summary>
        /// Merges the legacy and V2 transfer progress into the one feed the progress window
        /// applies, and routes its cancel request to both.
        /// </summary>
        private readonly CompositeTransferProgressSource _progress;
        /// <summary>
        /// Guards the decoder between Feed on the video loop and disposal in Dispose.
        /// </summary>
        private readonly object _decoderLock = new object();
        private H264Decoder _decoder;

        private bool _statsVisible;
        private string _statsText = "";
        // The counters below change only on the video receive loop, where frames are decoded too.
        private long _receivedBytes;
        private long _frames;
        private int _fps;
        private int _framesThisSecond;
        private readonly Stopwatch _fpsClock = Stopwatch.StartNew();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Width, height and tightly packed BGRA of each decoded frame, on the video thread.</summary>
        public event Action<int, int, byte[]> FrameReady;

        public RemoteDesktopViewModel(MasterConnectResponse resp)
        {
            _resp = resp ?? throw new ArgumentNullException(nameof(resp));
            // Derived from the session id string, so the same id always gives the same Guid for
            // the director and the progress source.
            SessionGuid = SessionIdUtil.ToDeterministicGuid(resp.SessionId);

            Clipboard = new ClipboardTransferEngine("client", _control.SendTextAsync);
            _v2Progress = new ClipboardV2TransferProgressSource(ClipboardDirector.Instance, SessionGuid);
            _progress = new CompositeTransferProgressSource(Clipboard, _v2Progress);

            TransferProgress = new TransferProgressViewModel();
            _progress.Progress += TransferProgress.Apply;
            TransferProgress.CancelRequested += _progress.CancelActiveTransfer;

            // The endpoint is registered before any socket is open and holds this view model.
            ClipboardDirector.Instance.RegisterEndpoint(SessionGuid, new ViewerSessionClipboardEndpoint(SessionGuid, this));
        }

        public Guid SessionGuid { get; }

        /// <summary>Null until the control socket is connected.</summary>
        public V2ClipboardRpc V2Rpc { get; private set; }

        public ClipboardTransferEngine Clipboard { get; }

        public TransferProgressViewModel TransferProgress { get; }

        public bool StatsVisible
        {
            get => _statsVisible;
            private set { _statsVisible = value; OnPropertyChanged(); }
        }

        public string StatsText
        {
            get => _statsText;
            private set { _statsText = value; OnPropertyChanged(); }
        }

        public void ToggleStatsVisible()
        {
            StatsVisible = !StatsVisible;
        }

        public async Task ConnectAsync(CancellationToken ct)
        {
            // A null session id becomes empty, and the value is escaped, so "a b" is sent as
            // "a%20b".
            string session = Uri.EscapeDataString(_resp.SessionId ?? "");
            await _control.ConnectAsync(new Uri($"ws://{_resp.HubAddress}:{_resp.ControlPort}/?session={session}"), ct).ConfigureAwait(false);

            var rpc = new V2ClipboardRpc(SessionGuid, _control.SendTextAsync);
            rpc.RemoteOfferReceived += OnRemoteOfferReceived;
            // Set before either receive loop starts, so OnControlMessage never finds V2Rpc null.
            V2Rpc = rpc;

            // Created before the video socket connects, so the first binary message already has a
            // decoder.
            _decoder = new H264Decoder();
            _decoder.FrameBgraReady += OnFrame;
            await _video.ConnectAsync(new Uri($"ws://{_resp.HubAddress}:{_resp.VideoPort}/?session={session}"), ct).ConfigureAwait(false);

            var token = _cts.Token;
            // Both loops run without being awaited; RunLoopAsync logs how each one ends.
            _ = RunLoopAsync("control", () => _control.ReceiveLoopAsync(OnControlMessage, ReceiveBufferBytes, token));
            _ = RunLoopAsync("video", () => _video.ReceiveLoopAsync(OnVideoMessage, ReceiveBufferBytes, token));
        }

        /// <summary>
        /// Every exception, including the one raised when Dispose cancels the token, ends as a
        /// warning with the loop's name.
        /// </summary>
        private static async Task RunLoopAsync(string name, Func<Task> loop)
        {
            try { await loop().ConfigureAwait(false); }
            catch (Exception ex) { VideoLog.Warn(name + " loop ended: " + ex.Message); }
        }

        private Task OnControlMessage(WebSocketMessageType type, byte[] data)
        {
            // Only text frames carry JSON; binary frames on the control socket are ignored.
            if (type != WebSocketMessageType.Text) return Task.CompletedTask;
            JObject jo;
            try { jo = JObject.Parse(Encoding.UTF8.GetString(data)); }
            catch (Exception ex) { ClipV2Log.Warn("control message is not JSON: " + ex.Message); return Task.CompletedTask; }

            // The V2 RPC sees each message first; the legacy engine gets only what it does not
            // claim.
            if (!V2Rpc.TryHandleJson(jo, _cts.Token))
                Clipboard.TryHandleControlJson(jo, _cts.Token);
            return Task.CompletedTask;
        }

        private Task OnVideoMessage(WebSocketMessageType type, byte[] data)
        {
            if (type != WebSocketMessageType.Binary) return Task.CompletedTask;
            // Counted before decoding, for the statistics line.
            _receivedBytes += data.Length;
            // Null after Dispose, so frames that arrive late are dropped.
            lock (_decoderLock) _decoder?.Feed(data);
            return Task.CompletedTask;
        }

        private void OnRemoteOfferReceived(RemoteFileOfferMeta offer)
        {
            // An offer without items means the remote clipboard held no files: take its text.
            if (offer.Items.Count == 0)
            {
                _ = Clipboard.RequestRemoteClipboardAsync(_cts.Token, "text");
                return;
            }
            // The error is logged here so it stays inside this handler on the control loop.
            try { ClipboardDirector.Instance.PublishRemoteOffer(offer); }
            catch (Exception ex) { ClipV2Log.Error("PublishRemoteOffer failed", ex); }
        }

        private void OnFrame(int w, int h, byte[] bgra)
        {
            _frames++;
            _framesThisSecond++;
            if (_fpsClock.ElapsedMilliseconds >= 1000)
            {
                // The rate covers the real elapsed window: 31 frames in 1033 ms gives round(30.01)
                // = 30.
                _fps = (int)Math.Round(_framesThisSecond * 1000.0 / _fpsClock.ElapsedMilliseconds);
                _framesThisSecond = 0;
                _fpsClock.Restart();
            }
            // Rebuilt on every frame, so PropertyChanged fires on the video thread.
            StatsText = $"{w}x{h} | {_fps} fps | кадров: {_frames} | принято: {_receivedBytes / 1024} КБ";
            FrameReady?.Invoke(w, h, bgra);
        }

        /// <summary>Sends the local clipboard to the remote side and waits until it is applied there.</summary>
        public async Task HandlePasteAsync()
        {
            // A failure to send or to wait is logged and not rethrown to the caller.
            try
            {
                // The id returned here names the same transfer that WaitAppliedAsync waits on.
                string id = await Clipboard.SendLocalClipboardWithIdAsync(_cts.Token).ConfigureAwait(false);
                await Clipboard.WaitAppliedAsync(id, _cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ClipV2Log.Error("Paste to remote failed", ex);
            }
        }

        public void Dispose()
        {
            // Cancelling first lets the receive loops and pending clipboard calls stop before
            // their sockets are disposed.
            try { _cts.Cancel(); } catch { }
            ClipboardDirector.Instance.UnregisterEndpoint(SessionGuid);
            _control.Dispose();
            _video.Dispose();
            _v2Progress.Dispose();
            V2Rpc?.Dispose();
            lock (_decoderLock)
            {
                // Cleared under the lock, so a Feed racing with disposal finds either the live
                // decoder or null.
                _decoder?.Dispose();
                _decoder = null;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the name of the property whose setter calls this.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
