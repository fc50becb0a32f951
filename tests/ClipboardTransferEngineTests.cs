/*
 * Drives ClipboardTransferEngine with hand-written control JSON. Each test then checks the files
 * the engine writes, the Progress events it raises and the messages it sends back. xUnit builds a
 * new instance for every test, so each test gets its own engine and a unique side name. Received
 * files therefore land in a folder under the temp path that belongs to that test alone, and
 * Dispose deletes it. The send callback parses and records every outgoing message. The tests cover
 * a files transfer with nested and hostile relative paths, a cancel from each side, ids that
 * cannot serve as one folder name, and clip_request messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALVEDEX.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CALVEDEX.Tests
{
    public class ClipboardTransferEngineTests : IDisposable
    {
        // A side of its own keeps each run's temp folders apart.
        private readonly string _side = "tests-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Every message the engine sends, parsed back into JSON, in sending order.
        /// </summary>
        private readonly List<JObject> _sent = new List<JObject>();
        private readonly List<TransferProgressInfo> _progress = new List<TransferProgressInfo>();
        private readonly ClipboardTransferEngine _engine;

        public ClipboardTransferEngineTests()
        {
            _engine = new ClipboardTransferEngine(_side, (text, ct) =>
            {
                lock (_sent) _sent.Add(JObject.Parse(text));
                return Task.CompletedTask;
            });
            // Progress events in the order they were raised. The first test compares the whole
            // phase sequence.
            _engine.Progress += p => _progress.Add(p);
        }

        /// <summary>
        /// Must match the folder where the engine stores a side's transfers, because the assertions
        /// read files from here.
        /// </summary>
        private string SideDir => Path.Combine(Path.GetTempPath(), "AeroDeskClipboard", _side);

        public void Dispose()
        {
            // Runs after each test and removes whatever that test's transfers left behind.
            if (Directory.Exists(SideDir)) Directory.Delete(SideDir, true);
        }

        /// <summary>
        /// Returns whether the engine claimed the message, not whether it accepted it: a refused
        /// clip_begin still returns true.
        /// </summary>
        private bool Feed(string json) => _engine.TryHandleControlJson(JObject.Parse(json), CancellationToken.None);

        private static string B64(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));

        [Fact]
        public void FilesTransfer_LandsInItsTempFolderUnderItsRelativePaths()
        {
            // Four items: a directory, one 11-byte file, and two empty files with hostile paths.
            // totalBytes is 11 because "hello world" is 6 + 5 bytes.
            Assert.True(Feed("{\"type\":\"clip_begin\",\"id\":\"t1\",\"kind\":\"files\",\"items\":4,\"totalBytes\":11,\"roots\":[\"docs\"]}"));
            Feed("{\"type\":\"clip_file_begin\",\"id\":\"t1\",\"i\":0,\"rel\":\"docs\",\"isDir\":true}");
            Feed("{\"type\":\"clip_file_begin\",\"id\":\"t1\",\"i\":1,\"rel\":\"docs/sub/a.txt\",\"len\":11,\"isDir\":false}");
            Feed("{\"type\":\"clip_chunk\",\"id\":\"t1\",\"part\":\"file\",\"i\":1,\"idx\":0,\"data\":\"" + B64("hello ") + "\"}");
            // A chunk with another id must be ignored. If it were written, the file would read
            // "hello XXXworld" and the assertion below would fail.
            Feed("{\"type\":\"clip_chunk\",\"id\":\"other\",\"part\":\"file\",\"i\":1,\"idx\":1,\"data\":\"" + B64("XXX") + "\"}");
            Feed("{\"type\":\"clip_chunk\",\"id\":\"t1\",\"part\":\"file\",\"i\":1,\"idx\":1,\"data\":\"" + B64("world") + "\"}");
            Feed("{\"type\":\"clip_file_end\",\"id\":\"t1\",\"i\":1}");
            // A name that climbs out of the transfer folder stays inside it.
            Feed("{\"type\":\"clip_file_begin\",\"id\":\"t1\",\"i\":2,\"rel\":\"../../escape.txt\",\"len\":0}");
            Feed("{\"type\":\"clip_file_end\",\"id\":\"t1\",\"i\":2}");
            // The assertion below expects the " .. " parts to be dropped like "..", leaving
            // a/spaced.txt.
            Feed("{\"type\":\"clip_file_begin\",\"id\":\"t1\",\"i\":3,\"rel\":\"a/ .. / .. /spaced.txt\",\"len\":0}");
            Feed("{\"type\":\"clip_file_end\",\"id\":\"t1\",\"i\":3}");
            Assert.True(Feed("{\"type\":\"clip_end\",\"id\":\"t1\"}"));

            string dir = Path.Combine(SideDir, "t1");
            Assert.Equal("hello world", File.ReadAllText(Path.Combine(dir, "docs", "sub", "a.txt")));
            // Only the safe last part of "../../escape.txt" remains, so the file lands directly in
            // the transfer folder.
            Assert.True(File.Exists(Path.Combine(dir, "escape.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "a", "spaced.txt")));
            // The directory entry raises no event. The expected order is Begin, Item for a.txt,
            // one Progress for each t1 chunk (the other id's chunk adds none), Item for each empty
            // file, then End.
            Assert.Equal(new[] { TransferPhase.Begin, TransferPhase.Item, TransferPhase.Progress, TransferPhase.Progress, TransferPhase.Item, TransferPhase.Item, TransferPhase.End },
                _progress.Select(p => p.Phase));
            Assert.All(_progress, p => Assert.Equal(TransferDirection.Receiving, p.Direction));
            Assert.Equal((11L, 11L), (_progress.Last().DoneBytes, _progress.Last().TotalBytes));
            // Index 2 is the first Progress, and its current item is the relative path written
            // with the platform's separator.
            Assert.Equal("docs/sub/a.txt".Replace('/', Path.DirectorySeparatorChar), _progress[2].CurrentItem);
        }

        [Fact]
        public void RemoteCancel_DropsTheReceiveAndItsFolder()
        {
            Feed("{\"type\":\"clip_begin\",\"id\":\"t2\",\"kind\":\"files\",\"items\":1}");
            Feed("{\"type\":\"clip_file_begin\",\"id\":\"t2\",\"i\":0,\"rel\":\"a.bin\",\"len\":4}");
            Feed("{\"type\":\"clip_chunk\",\"id\":\"t2\",\"part\":\"file\",\"i\":0,\"data\":\"" + B64("ab") + "\"}");
            // The transfer's folder already exists while the file is still incomplete.
            Assert.True(Directory.Exists(Path.Combine(SideDir, "t2")));

            // The cancel is claimed, deletes the partial folder, and closes the progress with End.
            Assert.True(Feed("{\"type\":\"clip_cancel\",\"id\":\"t2\"}"));
            Assert.False(Directory.Exists(Path.Combine(SideDir, "t2")));
            Assert.Equal(TransferPhase.End, _progress.Last().Phase);

            int before = _progress.Count;
            // A chunk that arrives for the cancelled id afterwards raises no event.
            Feed("{\"type\":\"clip_chunk\",\"id\":\"t2\",\"part\":\"file\",\"i\":0,\"data\":\"" + B64("cd") + "\"}");
            Assert.Equal(before, _progress.Count);
            // A cancel from the remote side is not sent back to it.
            Assert.Empty(_sent);
        }

        [Fact]
        public void LocalCancel_DropsTheReceiveAndTellsTheSender()
        {
            Feed("{\"type\":\"clip_begin\",\"id\":\"t3\",\"kind\":\"text\",\"items\":1}");
            Feed("{\"type\":\"clip_chunk\",\"id\":\"t3\",\"part\":\"text\",\"data\":\"" + B64("partial") + "\"}");

            _engine.CancelActiveTransfer();

            // Cancelling on this side sends exactly one message, a clip_cancel carrying the active
            // transfer's id.
            var cancel = Assert.Single(_sent);
            Assert.Equal(("clip_cancel", "t3"), ((string)cancel["type"], (string)cancel["id"]));
            Assert.False(Directory.Exists(Path.Combine(SideDir, "t3")));
            Assert.Equal(TransferPhase.End, _progress.Last().Phase);
        }

        [Fact]
        public void Begin_WithAnIdThatIsNotOneFolderName_IsRefused()
        {
            // Each id is refused, yet every message is still claimed: ".." climbs out, "a/b" holds
            // a separator, and "   " is blank.
            foreach (var id in new[] { "..", "a/b", "   " })
                Assert.True(Feed(new JObject { ["type"] = "clip_begin", ["id"] = id, ["kind"] = "text" }.ToString()));

            // A refused id raises no Begin and does not even create the side's folder.
            Assert.Empty(_progress);
            Assert.False(Directory.Exists(SideDir));
            // An unknown type is not claimed, so the call returns false.
            Assert.False(Feed("{\"type\":\"something_else\",\"id\":\"x\"}"));
        }

        [Fact]
        public async Task RequestRemoteClipboard_SendsClipRequestWithItsKind()
        {
            await _engine.RequestRemoteClipboardAsync(CancellationToken.None, "text");
            // The kind argument is optional. Without it the message has no kind property, so the
            // JObject indexer below yields C# null rather than a JSON null value.
            await _engine.RequestRemoteClipboardAsync(CancellationToken.None);

            Assert.Equal(2, _sent.Count);
            Assert.Equal(("clip_request", "text"), ((string)_sent[0]["type"], (string)_sent[0]["kind"]));
            Assert.Equal("clip_request", (string)_sent[1]["type"]);
            Assert.Null(_sent[1]["kind"]);
        }
    }
}
