/*
 * Coordinates file transfers from a remote session to the local machine through the OLE clipboard,
 * and passes paste requests on to a remote session. A single shared instance keeps one endpoint
 * per session and, when an offer is published, places a virtual file data object on the clipboard
 * whose open, read and close callbacks call that session's endpoint. The first open creates the
 * one shared transfer record under a lock. Each read raises that file's high-water mark and
 * recomputes overall progress, and closes and end-of-file reads try to finish the record. Progress
 * is reported through an event, and while a record exists new offers are ignored.
 */
using CALVEDEX.ClipboardV2.Ole;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CALVEDEX.Core;   // TransferProgressInfo / TransferKind / TransferPhase / TransferDirection
namespace CALVEDEX.ClipboardV2
{
    public sealed class ClipboardDirector
    {
        /// <summary>
        /// Lazy creates the single instance on the first access to Instance, and its default mode
        /// makes that creation thread-safe; the private constructor prevents any other instance.
        /// </summary>
        private static readonly Lazy<ClipboardDirector> _instance =
            new Lazy<ClipboardDirector>(() => new ClipboardDirector());

        public static ClipboardDirector Instance => _instance.Value;

        /// <summary>
        /// Guards only the _rtl reference, which holds a record from EnsureRtlTransfer until
        /// CancelRemoteToLocalTransfer or TryFinishRtlTransferIfDone clears it; a null value means
        /// no transfer is running.
        /// </summary>
        private readonly object _rtlLock = new object();
        private RemoteToLocalTransfer _rtl;  // Remote->Local 전체(파일들) 1개만 유지

        // (선택) 이벤트를 구독해서 Toast(또는 UI)에 붙일 수 있도록
        public event Action<Guid, TransferProgressInfo> RemoteToLocalProgress;

        /// <summary>
        /// Holds the state of one remote-to-local transfer: its ids, its totals, a cancellation
        /// source, the open remote handles mapped to item indexes, and each file's furthest read
        /// offset.
        /// </summary>
        private sealed class RemoteToLocalTransfer
        {
            public int CurrentIndex = 0;
            public Guid SessionId { get; }
            public Guid OfferId { get; }
            public string TransferId { get; }

            public int ItemCount { get; }
            public long TotalBytes { get; }
            public long DoneBytes { get; set; }

            /// <summary>
            /// Cancelled by CancelRemoteToLocalTransfer; the open and read paths check it, and
            /// reads link it with the caller's token.
            /// </summary>
            public readonly CancellationTokenSource Cts = new CancellationTokenSource();

            // 핸들->index, 파일별 진행치 관리
            public readonly ConcurrentDictionary<Guid, int> Handles = new ConcurrentDictionary<Guid, int>();
            private readonly ConcurrentDictionary<int, long> _fileDoneMax = new ConcurrentDictionary<int, long>();

            public RemoteToLocalTransfer(Guid sessionId, Guid offerId, int itemCount, long totalBytes)
            {
                SessionId = sessionId;
                OfferId = offerId;
                // The "N" format gives 32 hex digits without hyphens, so the id becomes "v2_"
                // followed by those digits.
                TransferId = "v2_" + offerId.ToString("N"); // 토스트 id로 충분
                ItemCount = itemCount;
                TotalBytes = totalBytes;
            }

            /// <summary>
            /// Keeps the largest end offset seen for each file, so a later read at a lower offset
            /// never lowers progress. For example, reads ending at 4096 and then at 1024 leave
            /// 4096. A negative index is ignored.
            /// </summary>
            public void UpdateFileDone(int index, long newEnd)
            {
                if (index < 0) return;
                _fileDoneMax.AddOrUpdate(index, newEnd, (k, old) => (newEnd > old) ? newEnd : old);
            }

            /// <summary>
            /// Returns 0 for a file that has not been read yet.
            /// </summary>
            public long GetFileDone(int index)
            {
                return _fileDoneMax.TryGetValue(index, out var v) ? v : 0;
            }

            /// <summary>
            /// Adds up the per-file marks, skipping indexes outside items and capping each mark at
            /// its file size when that size is positive. For example, sizes 100 and 50 with marks
            /// 120 and 30 give 100 + 30 = 130.
            /// </summary>
            public long SumDoneBytes(IReadOnlyList<RemoteFileItem> items)
            {
                long sum = 0;
                foreach (var kv in _fileDoneMax)
                {
                    int idx = kv.Key;
                    if (idx < 0 || idx >= items.Count) continue;

                    long size = items[idx].Size;
                    long done = kv.Value;
                    if (size > 0 && done > size) done = size;
                    if (done > 0) sum += done;
                }
                return sum;
            }
        }

        // 세션별 엔드포인트(서버 연결 시점에 등록)
        private readonly Dictionary<Guid, ISessionClipboardEndpoint> _endpoints = new Dictionary<Guid, ISessionClipboardEndpoint>();

        // 현재 Ctrl+V를 받을 창(RemoteDesktopWindow)이 이 세션인지
        private Guid _activeSessionId;

        // 마지막으로 클립보드에 올린 Remote->로컬 오퍼
        private RemoteFileOfferMeta _activeOffer;

        private ClipboardDirector() { }

        /// <summary>
        /// Registering the same session again replaces the earlier endpoint.
        /// </summary>
        public void RegisterEndpoint(Guid sessionId, ISessionClipboardEndpoint endpoint)
        {
            lock (_endpoints) _endpoints[sessionId] = endpoint;
        }

        /// <summary>
        /// Clears the active offer only if it belongs to this session; a running transfer record is
        /// left untouched.
        /// </summary>
        public void UnregisterEndpoint(Guid sessionId)
        {
            lock (_endpoints) _endpoints.Remove(sessionId);

            if (_activeOffer != null && _activeOffer.SessionId == sessionId)
                _activeOffer = null;
        }

        // RemoteDesktopWindow Activate/Deactivate 로 호출해서 우선 세션을 바꿔둠
        public void SetActiveSession(Guid sessionId)
        {
            _activeSessionId = sessionId;
        }

        /// <summary>
        /// Remote->로컬: 원격에서 "실제 파일 복사"가 요청(COPYING)될 때 세션 서버가 호출해야 하는 함수.
        /// 여기서는 "파일 데이터 다운로드"를 즉시 하지 않고, Virtual Downloadable File(FileGroupDescriptorW + IStream)만 구성해서
        /// OLE 클립보드에 올린다. 실제 다운로드는 Ctrl+V(대상 앱이 OLE drop/paste)에서 발생한다.
        /// </summary>
        public void PublishRemoteOffer(RemoteFileOfferMeta offer)
        {
            ClipV2Log.Info("PublishRemoteOffer session=" + offer.SessionId.ToString("D") +
                           " items=" + offer.Items.Count +
                           " offerId=" + offer.OfferId.ToString("D"));

            // Remote->Local 전송 중에는 새로 배치하지 않음
            lock (_rtlLock)
            {
                // The check happens under the lock, but the lock is released before the clipboard
                // is set, so the rest of this method runs unlocked.
                if (_rtl != null)
                {
                    ClipV2Log.Warn("PublishRemoteOffer ignored: Remote->Local transfer already active (no queues)");
                    return;
                }
            }

            _activeOffer = offer;

            // Each callback captures this offer. Reads pass -1 as the index hint, so a handle
            // missing from the map still reads its data but raises no progress.
            var dobj = new VirtualFileDataObject(offer,
                (idx, ct) =>
                {
                    return OpenWithProgressAsync(offer, idx, ct);
                },
                (handle, offset, buf, off, req, ct) =>
                {
                    return ReadWithProgressAsync(offer, handle, -1, offset, buf, off, req, ct);
                },
                (handle) =>
                {
                    return CloseWithProgressAsync(offer, handle);
                });

            OleClipboardSta.Instance.SetClipboard(dobj);
        }

        /// <summary>
        /// Takes the record out under the lock only if it belongs to this session, then cancels it,
        /// closes its handles and reports Finish outside the lock.
        /// </summary>
        public void CancelRemoteToLocalTransfer(Guid sessionId)
        {
            RemoteToLocalTransfer t = null;
            lock (_rtlLock)
            {
                if (_rtl != null && _rtl.SessionId == sessionId)
                {
                    t = _rtl;
                    _rtl = null;
                }
            }

            if (t == null) return;

            // 전송 취소(새 Ctrl+V로 대체된 경우 등)
            try { t.Cts.Cancel(); } catch { }

            // 원격 파일 핸들은 best-effort로 닫기(주로 다른 Ctrl+V가 들어와 대체된 경우)
            try
            {
                // ToArray takes a snapshot of the handle map. The close tasks are started but
                // never awaited, and a missing endpoint makes each close a no-op.
                foreach (var kv in t.Handles.ToArray())
                {
                    try { GetEndpointOrNull(sessionId)?.CloseRemoteAsync(kv.Key); } catch { }
                }
            }
            catch { }

            try
            {
                RaiseRtlProgress(
                    sessionId,
                    TransferProgressInfo.Finish(
                        t.TransferId,
                        false,
                        "files",
                        t.ItemCount,
                        t.DoneBytes,
                        t.TotalBytes));
            }
            catch { }
        }

        /// <summary>
        /// Subscriber exceptions are swallowed, so a failing progress handler never breaks a
        /// transfer.
        /// </summary>
        private void RaiseRtlProgress(Guid sessionId, TransferProgressInfo info)
        {
            try { RemoteToLocalProgress?.Invoke(sessionId, info); } catch { }
        }

        /// <summary>
        /// Returns any existing record as it is, even one created for a different offer. Otherwise
        /// it creates one, counting only positive sizes: sizes 10, -1 and 5 give a total of 15. The
        /// Start event is raised while the lock is held.
        /// </summary>
        private RemoteToLocalTransfer EnsureRtlTransfer(RemoteFileOfferMeta offer)
        {
            lock (_rtlLock)
            {
                if (_rtl != null) return _rtl;

                // 총 바이트: 전체 파일 합(Size가 있는 항목만)
                long total = 0;
                for (int i = 0; i < offer.Items.Count; i++)
                {
                    long sz = offer.Items[i].Size;
                    if (sz > 0) total += sz;
                }

                var t = new RemoteToLocalTransfer(offer.SessionId, offer.OfferId, offer.Items.Count, total);
                _rtl = t;

                RaiseRtlProgress(
                    offer.SessionId,
                    TransferProgressInfo.Start(
                        t.TransferId,
                        false,
                        "files",
                        t.ItemCount,
                        t.TotalBytes));

                return t;
            }
        }

        /// <summary>
        /// Opens one item through the session endpoint, which throws if the session has no
        /// endpoint. It records the handle's index and reports an Item phase with the current
        /// overall and per-file progress. Only the caller's token is passed to the endpoint.
        /// </summary>
        private async Task<Guid> OpenWithProgressAsync(RemoteFileOfferMeta offer, int index, CancellationToken ct)
        {
            var t = EnsureRtlTransfer(offer);
            if (t.Cts.IsCancellationRequested) throw new OperationCanceledException();

            var handle = await GetEndpointOrThrow(offer.SessionId)
                .OpenRemoteItemAsync(offer.OfferId, index, ct)
                .ConfigureAwait(false);

            // handle -> index 매핑(원격 세션 id는 세션당 1개라 충분히 가정)
            t.Handles[handle] = index;
            t.CurrentIndex = index;

            // An index outside the item list gives an empty name and a file size of 0 in the
            // report.
            string name = (index >= 0 && index < offer.Items.Count) ? offer.Items[index].RelativePath : "";
            long fileTotal = (index >= 0 && index < offer.Items.Count) ? offer.Items[index].Size : 0;

            long fileDone0 = t.GetFileDone(index);

            RaiseRtlProgress(
                offer.SessionId,
                new TransferProgressInfo
                {
                    Id = t.TransferId,
                    Direction = TransferDirection.Receiving, // 여기서는 명시적으로 Receiving으로 고정
                    Kind = TransferKind.Files,
                    Phase = TransferPhase.Item,

                    ItemIndex = index,
                    ItemCount = t.ItemCount,
                    CurrentItem = name,

                    TotalBytes = t.TotalBytes,
                    DoneBytes = t.DoneBytes,

                    FileTotalBytes = fileTotal,
                    FileDoneBytes = fileDone0
                });

            return handle;
        }

        private async Task<int> ReadWithProgressAsync(RemoteFileOfferMeta offer, Guid handle, int idxHint, long offset, byte[] buf, int off, int req, CancellationToken ct)
        {
            RemoteToLocalTransfer t;
            lock (_rtlLock) t = _rtl;

            // If the record was finished or cancelled before this read, a late read creates a new
            // record and raises a new Start event.
            if (t == null)
            {
                // 진행률만 참조하는 용도이므로, 혹시 없으면 생성
                t = EnsureRtlTransfer(offer);
            }

            if (t.Cts.IsCancellationRequested) throw new OperationCanceledException();

            int index;
            // Handles opened through OpenWithProgressAsync map to their item index; any other
            // handle falls back to the hint.
            if (!t.Handles.TryGetValue(handle, out index))
                index = idxHint;

            var ep = GetEndpointOrThrow(offer.SessionId);
            int n;

            // The linked token lets either the caller's token or the transfer's cancellation abort
            // the remote read.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, t.Cts.Token))
                n = await ep.ReadRemoteAsync(handle, offset, buf, off, req, linked.Token).ConfigureAwait(false);

            if (n > 0 && index >= 0)
            {
                // The read covers the range from offset to offset + n, so with offset 8192 and n
                // 4096 the file's mark moves to 12288.
                long newEnd = offset + n;
                t.UpdateFileDone(index, newEnd);

                // 전체 진행(완료된 파일 합 + 현재 파일 진행분) 재계산
                t.DoneBytes = t.SumDoneBytes(offer.Items);

                // The index is already known to be non-negative here, so only the upper bound is
                // checked.
                string name = (index < offer.Items.Count) ? offer.Items[index].RelativePath : "";
                long fileTotal = (index < offer.Items.Count) ? offer.Items[index].Size : 0;
                long fileDone = t.GetFileDone(index);

                RaiseRtlProgress(
                    offer.SessionId,
                    new TransferProgressInfo
                    {
                        Id = t.TransferId,
                        Direction = TransferDirection.Receiving,
                        Kind = TransferKind.Files,
                        Phase = TransferPhase.Progress,

                        ItemIndex = Math.Max(0, index),
                        ItemCount = t.ItemCount,
                        CurrentItem = name,

                        TotalBytes = t.TotalBytes,
                        DoneBytes = t.DoneBytes,

                        FileTotalBytes = fileTotal,
                        FileDoneBytes = fileDone
                    });
            }

            // 파일 끝(n==0) 들어왔는데, 이미 모든 핸들이 Close되어 제거된 상황이면 세션 종료
            if (n == 0)
            {
                // End of file alone does not finish the transfer. TryFinishRtlTransferIfDone ends
                // it only when no handles remain open and every byte has been read.
                TryFinishRtlTransferIfDone(offer);
            }

            return n;
        }

        /// <summary>
        /// Takes a snapshot of the record before closing. Endpoint errors are swallowed, so the
        /// handle is removed from the map even when the remote close fails.
        /// </summary>
        private async Task CloseWithProgressAsync(RemoteFileOfferMeta offer, Guid handle)
        {
            RemoteToLocalTransfer t;
            lock (_rtlLock) t = _rtl;

            try
            {
                var ep = GetEndpointOrNull(offer.SessionId);
                if (ep != null)
                    await ep.CloseRemoteAsync(handle).ConfigureAwait(false);
            }
            catch { }

            if (t != null)
            {
                int idx;
                t.Handles.TryRemove(handle, out idx);
                TryFinishRtlTransferIfDone(offer);
            }
        }

        /// <summary>
        /// Finishes only when no handle is open and the byte count is reached. A total of 0 or less
        /// means no sizes were known, and the check then depends only on the handles. For example,
        /// with a total of 150 and 150 bytes done, the record is finished once its last handle
        /// closes.
        /// </summary>
        private void TryFinishRtlTransferIfDone(RemoteFileOfferMeta offer)
        {
            RemoteToLocalTransfer t;
            lock (_rtlLock) t = _rtl;

            if (t == null) return;

            // A target that opens, reads and closes each file in turn leaves no handle open between
            // files, so the transfer also waits until every byte has been read.
            bool noOpenHandles = t.Handles.IsEmpty;
            bool doneOk = (t.TotalBytes <= 0) || (t.DoneBytes >= t.TotalBytes);

            // 모든 핸들이 정리되면(다운로드 종료) 전체 세션 종료
            if (noOpenHandles && doneOk)
            {
                lock (_rtlLock)
                {
                    // The record is cleared only if it is still the current one, so a record
                    // created after the snapshot is not dropped.
                    if (ReferenceEquals(_rtl, t)) _rtl = null;
                }
                try
                {
                    RaiseRtlProgress(
                        offer.SessionId,
                        TransferProgressInfo.Finish(
                            t.TransferId,
                            false,
                            "files",
                            t.ItemCount,
                            t.DoneBytes,
                            t.TotalBytes));
                }
                catch { }
            }
        }

        /// <summary>
        /// Does nothing when the session has no endpoint; otherwise it starts a remote paste with
        /// an empty plan.
        /// </summary>
        public async Task RequestPasteToRemoteAsync(Guid sessionId, CancellationToken ct)
        {
            var ep = GetEndpointOrNull(sessionId);
            if (ep == null) return;

            await ep.BeginRemotePasteAsync(RemotePastePlan.Empty, ct);
        }

        private ISessionClipboardEndpoint GetEndpointOrNull(Guid sessionId)
        {
            lock (_endpoints)
            {
                ISessionClipboardEndpoint ep;
                return _endpoints.TryGetValue(sessionId, out ep) ? ep : null;
            }
        }

        /// <summary>
        /// Used by the open and read paths so that an unregistered session fails the clipboard
        /// operation with an exception instead of returning null.
        /// </summary>
        private ISessionClipboardEndpoint GetEndpointOrThrow(Guid sessionId)
        {
            var ep = GetEndpointOrNull(sessionId);
            if (ep == null)
                throw new InvalidOperationException("Clipboard endpoint not found for session " + sessionId);
            return ep;
        }
    }

}
