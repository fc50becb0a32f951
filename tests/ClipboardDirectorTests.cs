/*
 * Checks that ClipboardDirector reports a paste of several remote files as one transfer when the
 * files are opened, read to the end and closed one after another. An in-memory endpoint plays the
 * session's remote side, handing out a new handle for each open and serving bytes from the chosen
 * array. The director's non-public open, read and close methods are reached by reflection on the
 * shared ClipboardDirector.Instance. For that reason the test registers its endpoint and progress
 * handler under a fresh session id and removes both in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CALVEDEX.ClipboardV2;
using CALVEDEX.Core;
using Xunit;

namespace CALVEDEX.Tests
{
    /// <summary>
    /// The director's paste of remote files, through the open, read and close that
    /// PublishRemoteOffer hands to the OLE data object (which cannot run on Linux).
    /// </summary>
    public class ClipboardDirectorTests
    {
        private sealed class MemoryEndpoint : ISessionClipboardEndpoint
        {
            private readonly byte[][] _files;
            private readonly ConcurrentDictionary<Guid, byte[]> _open = new ConcurrentDictionary<Guid, byte[]>();

            public MemoryEndpoint(byte[][] files) { _files = files; }

            /// <summary>
            /// Completes at once; the test goes through open, read and close only.
            /// </summary>
            public Task BeginRemotePasteAsync(RemotePastePlan plan, CancellationToken ct) => Task.CompletedTask;

            /// <summary>
            /// offerId is ignored. The index picks the file, and an index outside _files throws
            /// IndexOutOfRangeException.
            /// </summary>
            public Task<Guid> OpenRemoteItemAsync(Guid offerId, int index, CancellationToken ct)
            {
                var handle = Guid.NewGuid();
                _open[handle] = _files[index];
                return Task.FromResult(handle);
            }

            public Task<int> ReadRemoteAsync(Guid handleId, long offset, byte[] buffer, int bufferOffset, int requested, CancellationToken ct)
            {
                var file = _open[handleId];
                // Clamps the count to what is left after offset, and to zero past the end. For a
                // 100-byte file with 64 requested, offset 64 gives 36 and offset 100 gives 0. That
                // zero ends the test's read loop.
                int n = (int)Math.Max(0, Math.Min(requested, file.Length - offset));
                Array.Copy(file, offset, buffer, bufferOffset, n);
                return Task.FromResult(n);
            }

            public Task CloseRemoteAsync(Guid handleId)
            {
                _open.TryRemove(handleId, out _);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Invokes a non-public instance method by name on the singleton. GetMethod throws
        /// AmbiguousMatchException if the name is overloaded, and Invoke wraps anything the method
        /// throws in TargetInvocationException.
        /// </summary>
        private static Task Call(string method, params object[] args) =>
            (Task)typeof(ClipboardDirector).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ClipboardDirector.Instance, args);

        [Fact]
        public async Task FilesPastedOneAfterAnother_AreOneTransfer()
        {
            var session = Guid.NewGuid();
            var files = new[] { new byte[100], new byte[50] };
            var offer = new RemoteFileOfferMeta(session, Guid.NewGuid(), new[]
            {
                new RemoteFileItem("a.bin", 100, DateTime.UtcNow, 0),
                new RemoteFileItem("b.bin", 50, DateTime.UtcNow, 0)
            });
            var progress = new List<TransferProgressInfo>();
            // Filters by session because the director is a process-wide singleton. The lock guards
            // the list in case progress is raised on another thread.
            Action<Guid, TransferProgressInfo> onProgress = (s, p) => { if (s == session) lock (progress) progress.Add(p); };
            ClipboardDirector.Instance.RegisterEndpoint(session, new MemoryEndpoint(files));
            ClipboardDirector.Instance.RemoteToLocalProgress += onProgress;
            try
            {
                // With a 64-byte buffer, the 100-byte file takes reads of 64, 36 and 0 bytes, and
                // the 50-byte file takes reads of 50 and 0 bytes.
                var buf = new byte[64];
                for (int i = 0; i < files.Length; i++)
                {
                    var open = (Task<Guid>)Call("OpenWithProgressAsync", offer, i, CancellationToken.None);
                    Guid handle = await open;
                    long position = 0;
                    int n;
                    while ((n = await (Task<int>)Call("ReadWithProgressAsync", offer, handle, -1, position, buf, 0, buf.Length, CancellationToken.None)) > 0)
                        position += n;
                    await Call("CloseWithProgressAsync", offer, handle);
                }
            }
            finally
            {
                ClipboardDirector.Instance.RemoteToLocalProgress -= onProgress;
                ClipboardDirector.Instance.UnregisterEndpoint(session);
            }

            // Exactly one Begin and one End across both files is what the test is about: opening
            // the second file must not start a transfer of its own.
            Assert.Single(progress, p => p.Phase == TransferPhase.Begin);
            Assert.Single(progress, p => p.Phase == TransferPhase.End);
            var end = progress.Last();
            // Done and total bytes both cover both files: 100 + 50 = 150.
            Assert.Equal((TransferPhase.End, 150L, 150L), (end.Phase, end.DoneBytes, end.TotalBytes));
        }
    }
}
