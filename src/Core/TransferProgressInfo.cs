/*
 * Holds one progress snapshot of a transfer: its id, direction, kind, phase, overall and per-file
 * byte counts, and its place in the item list. Four static factories build a snapshot for each
 * phase. Each maps isSending to Direction, and maps kind "text" to Text and any other string, null
 * included, to Files. Percent and FilePercent are not stored but worked out from the byte counts
 * on each read. Every factory sets the per-file counts to zero, so FilePercent stays 0 unless a
 * caller sets those properties afterwards.
 */
using System;

namespace CALVEDEX.Core
{
    public sealed class TransferProgressInfo
    {
        // Уникальный идентификатор передачи.
        // Нужен, чтобы два параллельных окна HostWindow (Включение/Принятие) не
        // перетирали прогресс друг друга и могли отменить ТОЛЬКО свою передачу.
        public string Id { get; set; } = "";

        public TransferDirection Direction { get; set; }
        public TransferKind Kind { get; set; }
        public TransferPhase Phase { get; set; }

        /// <summary>
        /// Whole-transfer byte counts that Percent is built from; the per-file pair below feeds
        /// FilePercent instead.
        /// </summary>
        public long TotalBytes { get; set; }
        public long DoneBytes { get; set; }

        /// <summary>
        /// Текущий отдаваемый/получаемый файл внутри пачки.
        /// Нужен для плавного прогресса по FilePercent, не дожидаясь загрузки всего архива.
        /// </summary>
        public long FileTotalBytes { get; set; }
        public long FileDoneBytes { get; set; }

        public double FilePercent
        {
            get
            {
                // A zero or negative total returns 0 instead of dividing by zero, as for an empty
                // file.
                if (FileTotalBytes <= 0) return 0;
                // Multiplying by 100.0 first makes the division floating-point: 512 of 2048 bytes
                // gives 25, not 0.
                return FileDoneBytes * 100.0 / FileTotalBytes;
            }
        }
        /// <summary>
        /// Zero-based position: Start sets 0 and Finish sets itemsTotal - 1.
        /// </summary>
        public int ItemIndex { get; set; }
        public int ItemCount { get; set; }

        public string CurrentItem { get; set; } = "";

        public double Percent
        {
            get
            {
                // Same guard as FilePercent: a transfer with TotalBytes 0 reports 0 percent rather
                // than NaN or an exception.
                if (TotalBytes <= 0) return 0;
                return DoneBytes * 100.0 / TotalBytes;
            }
        }

        // ===== фабрики =====
        public static TransferProgressInfo Item(string id, bool isSending, string kind, int itemIndex, int itemsTotal, string itemPath, long bytesDone, long bytesTotal)
        {
            // Marks the move to a new item; it differs from Update only in setting Phase to Item
            // instead of Progress.
            return new TransferProgressInfo
            {
                Id = id,
                Direction = isSending ? TransferDirection.Sending : TransferDirection.Receiving,
                Kind = (kind == "text") ? TransferKind.Text : TransferKind.Files,

                Phase = TransferPhase.Item,

                TotalBytes = bytesTotal,
                DoneBytes = bytesDone,
                FileTotalBytes = 0,
                FileDoneBytes = 0,

                ItemIndex = itemIndex,
                ItemCount = itemsTotal,
                CurrentItem = itemPath
            };
        }

        public static TransferProgressInfo Update(string id, bool isSending, string kind, int itemIndex, int itemsTotal, string itemPath, long bytesDone, long bytesTotal)
        {
            return new TransferProgressInfo
            {
                Id = id,
                Direction = isSending ? TransferDirection.Sending : TransferDirection.Receiving,
                Kind = (kind == "text") ? TransferKind.Text : TransferKind.Files,
                Phase = TransferPhase.Progress,

                TotalBytes = bytesTotal,
                DoneBytes = bytesDone,
                FileTotalBytes = 0,
                FileDoneBytes = 0,

                ItemIndex = itemIndex,
                ItemCount = itemsTotal,

                CurrentItem = itemPath
            };
        }

        /// <summary>
        /// Points ItemIndex at the last item: itemsTotal 5 gives 4, and 0 gives 0 rather than -1.
        /// CurrentItem holds the kind string here, not a path.
        /// </summary>
        public static TransferProgressInfo Finish(string id, bool isSending, string kind, int itemsTotal, long bytesDone, long bytesTotal)
        {
            return new TransferProgressInfo
            {
                Id = id,
                Direction = isSending ? TransferDirection.Sending : TransferDirection.Receiving,
                Kind = (kind == "text") ? TransferKind.Text : TransferKind.Files,

                Phase = TransferPhase.End,

                TotalBytes = bytesTotal,
                DoneBytes = bytesDone,
                FileTotalBytes = 0,
                FileDoneBytes = 0,

                ItemIndex = itemsTotal > 0 ? itemsTotal - 1 : 0,
                ItemCount = itemsTotal,

                // В CurrentItem передаём kind ("text"/"files")
                CurrentItem = kind
            };
        }

        /// <summary>
        /// Begins with DoneBytes at 0 and, like Finish, stores the kind string in CurrentItem.
        /// </summary>
        public static TransferProgressInfo Start(string id, bool isSending, string kind, int itemsTotal, long bytesTotal)
        {
            return new TransferProgressInfo
            {
                Id = id,
                Direction = isSending ? TransferDirection.Sending : TransferDirection.Receiving,
                Kind = (kind == "text") ? TransferKind.Text : TransferKind.Files,

                Phase = TransferPhase.Begin,

                TotalBytes = bytesTotal,
                DoneBytes = 0,
                FileTotalBytes = 0,
                FileDoneBytes = 0,

                ItemIndex = 0,
                ItemCount = itemsTotal,

                CurrentItem = kind
            };
        }
    }
}
