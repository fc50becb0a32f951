using System;
using System.Threading;
using System.Threading.Tasks;

namespace CALVEDEX.ClipboardV2
{
    /// <summary>
    /// One connected session as ClipboardDirector sees it: the remote files of its offers and the
    /// paste of the local clipboard to the remote side.
    /// </summary>
    public interface ISessionClipboardEndpoint
    {
        Task BeginRemotePasteAsync(RemotePastePlan plan, CancellationToken ct);

        Task<Guid> OpenRemoteItemAsync(Guid offerId, int index, CancellationToken ct);

        Task<int> ReadRemoteAsync(Guid handleId, long offset, byte[] buffer, int bufferOffset, int requested, CancellationToken ct);

        Task CloseRemoteAsync(Guid handleId);
    }
}
