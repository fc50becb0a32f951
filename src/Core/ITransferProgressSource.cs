using System;

namespace CALVEDEX.Core
{
    /// <summary>
    /// A transfer that reports its progress and can be cancelled from the progress window.
    /// </summary>
    public interface ITransferProgressSource
    {
        event Action<TransferProgressInfo> Progress;

        void CancelActiveTransfer();
    }

    public enum TransferDirection
    {
        Sending,
        Receiving
    }

    public enum TransferKind
    {
        Text,
        Files
    }

    public enum TransferPhase
    {
        Begin,
        Item,
        Progress,
        End
    }
}
