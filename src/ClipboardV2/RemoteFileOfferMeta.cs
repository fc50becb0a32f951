/*
 * Read-only descriptions of a remote file offer: session and offer ids plus items, each with
 * relative path, size, UTC modification time and raw attribute bits.
 */
using System;
using System.Collections.Generic;

namespace CALVEDEX.ClipboardV2
{
    public sealed class RemoteFileOfferMeta
    {
        public Guid SessionId { get; }
        public Guid OfferId { get; }
        public IReadOnlyList<RemoteFileItem> Items { get; }

        public RemoteFileOfferMeta(Guid sessionId, Guid offerId, IReadOnlyList<RemoteFileItem> items)
        {
            this.SessionId = sessionId;
            this.OfferId = offerId;
            // A null item list throws; an empty list is accepted.
            this.Items = items ?? throw new ArgumentNullException(nameof(items));
        }
    }

    public sealed class RemoteFileItem
    {
        public string RelativePath { get; }
        public long Size { get; }
        public DateTime MTimeUtc { get; }
        public uint Attributes { get; }

        public RemoteFileItem(string relativePath, long size, DateTime mtimeUtc, uint attributes)
        {
            // Only the path is null-checked; other values are stored as given.
            this.RelativePath = relativePath ?? throw new ArgumentNullException(nameof(relativePath));
            this.Size = size;
            this.MTimeUtc = mtimeUtc;
            this.Attributes = attributes;
        }
    }
}
