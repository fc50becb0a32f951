/*
 * Turns the director's remote-to-local progress event into a Progress event for one session. The
 * constructor subscribes, matching events are passed on, and Dispose unsubscribes. Cancellation
 * goes straight to the director for the same session.
 */
using System;
using CALVEDEX.Core;

namespace CALVEDEX.ClipboardV2
{
    /// <summary>
    /// Forwards the director's remote-to-local progress events for a single session.
    /// </summary>
    internal sealed class ClipboardV2TransferProgressSource : ITransferProgressSource, IDisposable
    {
        private readonly ClipboardDirector _director;
        private readonly Guid _sessionId;
        private bool _disposed;

        public event Action<TransferProgressInfo> Progress;

        public ClipboardV2TransferProgressSource(ClipboardDirector director, Guid sessionId)
        {
            if (director == null) throw new ArgumentNullException(nameof(director));
            _director = director;
            _sessionId = sessionId;
            _director.RemoteToLocalProgress += OnRemoteToLocalProgress;
        }

        public void CancelActiveTransfer()
        {
            _director.CancelRemoteToLocalTransfer(_sessionId);
        }

        private void OnRemoteToLocalProgress(Guid sessionId, TransferProgressInfo info)
        {
            // Events for other sessions are dropped, so each source only reports its own session.
            if (sessionId != _sessionId) return;
            // Copying the handler to a local means a subscriber that detaches after the null check
            // cannot cause a null call.
            Action<TransferProgressInfo> handler = Progress;
            if (handler != null) handler(info);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                _director.RemoteToLocalProgress -= OnRemoteToLocalProgress;
            }
            catch { }
        }
    }
}
