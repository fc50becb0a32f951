using System;

namespace CALVEDEX.Core
{
    /// <summary>
    /// Объединяет события прогресса от нескольких источников (например, Outgoing + Incoming)
    /// в одно общее.
    /// Метод CancelActiveTransfer() отменяет передачи во ВСЕХ источниках.
    /// </summary>
    public sealed class CompositeTransferProgressSource : ITransferProgressSource
    {
        private readonly ITransferProgressSource[] _sources;

        public event Action<TransferProgressInfo> Progress;

        public CompositeTransferProgressSource(params ITransferProgressSource[] sources)
        {
            // A null array becomes empty, so CancelActiveTransfer can always iterate without a
            // null check.
            _sources = sources ?? Array.Empty<ITransferProgressSource>();

            foreach (var s in _sources)
            {
                // Null entries are skipped here and in CancelActiveTransfer, so one missing source
                // never stops the rest.
                if (s == null) continue;
                s.Progress += OnProgress;
            }
        }

        private void OnProgress(TransferProgressInfo p)
        {
            try
            {
                // A throwing subscriber is swallowed so the source raising Progress keeps running
                // its transfer.
                Progress?.Invoke(p);
            }
            catch
            {
                // не ломаем цепочку
            }
        }

        /// <summary>
        /// Запросить отмену текущей передачи во всех источниках.
        /// </summary>
        public void CancelActiveTransfer()
        {
            foreach (var s in _sources)
            {
                // Each source is cancelled separately; an exception in one does not stop
                // cancellation of the others.
                try { s?.CancelActiveTransfer(); }
                catch { /* best-effort */ }
            }
        }
    }
}
