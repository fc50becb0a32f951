/*
 * Watches key presses in every RemoteDesktopWindow and turns them into clipboard actions: F8
 * toggles the view model's stats, and Ctrl+C sends a v2_offer_request after a short delay so the
 * remote side answers with an offer of its clipboard files. ViewerSessionClipboardEndpoint
 * forwards open, read and close calls to whichever V2ClipboardRpc the view model currently holds,
 * and starts a paste by calling the view model.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace CALVEDEX.ClipboardV2
{
    /// <summary>
    /// v2 clipboard (send-on-demand):
    /// - When the user presses Ctrl+C inside the Viewer window, we send a small "offer_request" message after a short delay.
    ///   This avoids waiting for WM_CLIPBOARDUPDATE messages which can be missed depending on focus / message-loop quirks.
    /// - F8 toggles the stats overlay of the viewer.
    /// </summary>
    public static class ViewerHotkeyHook
    {
        /// <summary>
        /// Set on the first Install so later calls return early and the class handler is registered
        /// only once.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// UTC ticks of the last accepted Ctrl+C; presses less than 120 ms after it are ignored.
        /// </summary>
        private static long _lastKickTicks; // debounce

        // Small delay helps WPF finish updating the Windows clipboard after Ctrl+C.
        private const int OfferRequestDelayMs = 250;

        public static void Install()
        {
            if (_installed)
            {
                return;
            }
            _installed = true;

            // In some apps, built-in handlers call e.Handled = true early.
            // Class handler + handledEventsToo ensures we observe keys reliably.
            EventManager.RegisterClassHandler(
                typeof(RemoteDesktopWindow),
                UIElement.PreviewKeyDownEvent,
                new KeyEventHandler(OnPreviewKeyDown),
                true);

            ClipV2Log.Info("ViewerHotkeyHook installed (PreviewKeyDown, handledEventsToo=true)");
        }

        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // F8: toggle stats overlay (viewer only)
                if (e.Key == Key.F8)
                {
                    // The key is marked handled only when the window's data context is a
                    // RemoteDesktopViewModel; F8 returns here either way.
                    Window w0 = sender as Window;
                    RemoteDesktopViewModel vm0 = w0 != null ? w0.DataContext as RemoteDesktopViewModel : null;
                    if (vm0 != null)
                    {
                        try { vm0.ToggleStatsVisible(); } catch { }
                        e.Handled = true;
                    }
                    return;
                }

                // Only handle Ctrl+C
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                {
                    return;
                }
                // Any combination including Ctrl passes, so Ctrl+Shift+C also gets here; e.Handled
                // stays false, so the window's own Ctrl+C handling still runs.
                if (e.Key != Key.C)
                {
                    return;
                }

                long now = DateTime.UtcNow.Ticks;
                // Key repeat or a quick double press sends one request; presses at 0 ms and 80 ms
                // send one, and a third at 200 ms, measured from the accepted 0 ms press, sends
                // another.
                if (now - _lastKickTicks < TimeSpan.FromMilliseconds(120).Ticks)
                {
                    return;
                }
                // The timestamp is taken before the view model check, so a press that finds no
                // view model still counts toward the debounce.
                _lastKickTicks = now;

                Window w = sender as Window;
                RemoteDesktopViewModel vm = w != null ? w.DataContext as RemoteDesktopViewModel : null;
                if (vm == null)
                {
                    return;
                }

                ClipV2Log.Info("Preview Ctrl+C intercepted in viewer (class hook)");

                // The RPC is captured now, so the delayed task uses the instance current at key
                // time even if the view model swaps it during the delay.
                V2ClipboardRpc rpc = vm.V2Rpc;
                if (rpc == null)
                {
                    ClipV2Log.Warn("V2Rpc is NULL in viewer hook (connection not ready?)");
                    return;
                }

                // Send the request without blocking the UI thread.
                Task.Run(async () =>
                {
                    try
                    {
                        ClipV2Log.Info("OfferRequestDelay start " + OfferRequestDelayMs.ToString() + "ms");
                        // The pause runs on a pool thread after the key handler has already
                        // returned.
                        await Task.Delay(OfferRequestDelayMs).ConfigureAwait(false);
                        ClipV2Log.Info("TX v2_offer_request (delayed)");
                        await rpc.RequestOfferFromRemoteAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Nothing awaits this task, so failures are only logged.
                        ClipV2Log.Error("Delayed offer_request failed", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                ClipV2Log.Error("ViewerHotkeyHook failed", ex);
            }
        }

    }

    /// <summary>
    /// Looks up the view model's V2Rpc on every call, so whichever instance it holds at that moment
    /// serves the request.
    /// </summary>
    public sealed class ViewerSessionClipboardEndpoint : ISessionClipboardEndpoint
    {
        private readonly RemoteDesktopViewModel _vm;

        public Guid SessionId { get; private set; }

        public ViewerSessionClipboardEndpoint(Guid sessionId, RemoteDesktopViewModel vm)
        {
            SessionId = sessionId;
            _vm = vm;
        }

        public Task BeginRemotePasteAsync(RemotePastePlan plan, CancellationToken ct)
        {
            // HandlePasteAsync is started and not awaited, so the returned task completes before
            // the paste does.
            _vm.HandlePasteAsync();
            return Task.CompletedTask;
        }

        public Task<Guid> OpenRemoteItemAsync(Guid offerId, int index, CancellationToken ct)
        {
            V2ClipboardRpc rpc = _vm.V2Rpc;
            if (rpc == null)
            {
                // Open and read throw when the view model has no RPC yet, while close below
                // quietly completes instead, so cleanup never fails on a missing connection.
                throw new InvalidOperationException("ClipboardV2 RPC not initialized.");
            }

            return rpc.OpenRemoteItemAsync(offerId, index, ct);
        }

        public Task<int> ReadRemoteAsync(Guid handleId, long offset, byte[] buffer, int bufferOffset, int requested, CancellationToken ct)
        {
            V2ClipboardRpc rpc = _vm.V2Rpc;
            if (rpc == null)
            {
                throw new InvalidOperationException("ClipboardV2 RPC not initialized.");
            }

            return rpc.ReadRemoteAsync(handleId, offset, buffer, bufferOffset, requested, ct);
        }

        public Task CloseRemoteAsync(Guid handleId)
        {
            V2ClipboardRpc rpc = _vm.V2Rpc;
            if (rpc == null)
            {
                return Task.CompletedTask;
            }

            // Close takes no token from its caller, so it is sent with CancellationToken.None and
            // cannot be cancelled.
            return rpc.CloseRemoteAsync(handleId, CancellationToken.None);
        }
    }
}
