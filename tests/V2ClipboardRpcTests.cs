/*
 * Drives V2ClipboardRpc from both sides without a network. The send delegate given to its
 * constructor parses each outgoing message into _sent and, when _remote returns a reply, stamps it
 * as v2_resp with the request's rid and feeds it back through TryHandleJson. Requesting-side tests
 * script _remote with success or failure replies; serving-side tests push requests in through
 * ServeAsync and read the reply the rpc sends. xUnit builds a new instance per test, so _sent and
 * _remote start fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALVEDEX.ClipboardV2;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CALVEDEX.Tests
{
    public class V2ClipboardRpcTests
    {
        private readonly Guid _session = Guid.NewGuid();
        private readonly List<JObject> _sent = new List<JObject>();
        private readonly V2ClipboardRpc _rpc;
        // Answers each request the way the remote side would; null sends no answer.
        private Func<JObject, JObject> _remote = req => null;

        public V2ClipboardRpcTests()
        {
            _rpc = new V2ClipboardRpc(_session, (text, ct) =>
            {
                var req = JObject.Parse(text);
                lock (_sent) _sent.Add(req);
                var resp = _remote(req);
                if (resp != null)
                {
                    resp["type"] = "v2_resp";
                    // The rid is upper-cased, so a round trip succeeds only if the rpc matches
                    // reply ids without regard to case.
                    resp["rid"] = ((string)req["rid"]).ToUpperInvariant();
                    // The reply is fed back on another task, after the send delegate has returned,
                    // the way a peer's answer would arrive.
                    Task.Run(() => _rpc.TryHandleJson(resp, CancellationToken.None));
                }
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void OfferMeta_RaisesTheOfferWithSafeRelativePaths()
        {
            var offers = new List<RemoteFileOfferMeta>();
            _rpc.RemoteOfferReceived += offers.Add;
            var offerId = Guid.NewGuid();

            // The type is matched after trimming and ignoring case. The first path loses .., the
            // drive and . to leave x\y.txt; a path with nothing left and an item with no path both
            // become file.bin; the bare 7 is skipped.
            Assert.True(_rpc.TryHandleJson(JObject.Parse("{\"type\":\" V2_OFFER_META \",\"offerId\":\"" + offerId + "\",\"items\":[" +
                "{\"path\":\"..\\\\C:\\\\x\\\\.\\\\y.txt\",\"size\":5,\"mtimeUtc\":\"2026-01-02T03:04:05Z\",\"attr\":128}," +
                "{\"path\":\"/../..\"},{\"size\":1},7]}"), CancellationToken.None));
            // A bad offerId is still consumed, returning true, but raises no offer.
            Assert.True(_rpc.TryHandleJson(JObject.Parse("{\"type\":\"v2_offer_meta\",\"offerId\":\"not-a-guid\",\"items\":[]}"), CancellationToken.None));

            var offer = Assert.Single(offers);
            Assert.Equal((_session, offerId), (offer.SessionId, offer.OfferId));
            Assert.Equal(new[] { "x\\y.txt", "file.bin", "file.bin" }, offer.Items.Select(i => i.RelativePath));
            Assert.Equal((5L, 128u), (offer.Items[0].Size, offer.Items[0].Attributes));
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), offer.Items[0].MTimeUtc.ToUniversalTime());
            // A type the rpc does not handle returns false.
            Assert.False(_rpc.TryHandleJson(JObject.Parse("{\"type\":\"clip_begin\"}"), CancellationToken.None));
        }

        [Fact]
        public async Task OpenReadClose_RoundTripThroughTheRepliesFedBack()
        {
            var handle = Guid.NewGuid();
            var offerId = Guid.NewGuid();
            _remote = req => (string)req["type"] switch
            {
                "v2_open" => new JObject { ["ok"] = "1", ["handleId"] = handle.ToString("D") },
                "v2_read" => new JObject { ["ok"] = "1", ["b64"] = Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5 }) },
                _ => new JObject { ["ok"] = "1" }
            };

            Assert.Equal(handle, await _rpc.OpenRemoteItemAsync(offerId, 2, CancellationToken.None));
            // The read asks for 3 bytes at offset 4096 into buffer index 1; the reply carries 5
            // bytes and only 3 are copied, so the buffer begins 0, 1, 2, 3, 0.
            var buffer = new byte[8];
            // A reply longer than asked for is cut to the request.
            Assert.Equal(3, await _rpc.ReadRemoteAsync(handle, 4096, buffer, 1, 3, CancellationToken.None));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 0 }, buffer.Take(5));
            await _rpc.CloseRemoteAsync(handle, CancellationToken.None);

            Assert.Equal(new[] { "v2_open", "v2_read", "v2_close" }, _sent.Select(s => (string)s["type"]));
            Assert.Equal((offerId.ToString("D"), 2), ((string)_sent[0]["offerId"], (int)_sent[0]["index"]));
            Assert.Equal((handle.ToString("D"), 4096L, 3), ((string)_sent[1]["handleId"], (long)_sent[1]["offset"], (int)_sent[1]["size"]));
        }

        [Fact]
        public async Task FailedReplies_Throw_AndCancelEndsAWaitWithNoReply()
        {
            _remote = req => new JObject { ["ok"] = "0", ["err"] = "offer not found" };
            // An ok of 0 throws IOException carrying err; when err is absent the read's message is
            // read failed.
            var ex = await Assert.ThrowsAsync<IOException>(() => _rpc.OpenRemoteItemAsync(Guid.NewGuid(), 0, CancellationToken.None));
            Assert.Equal("offer not found", ex.Message);
            _remote = req => new JObject { ["ok"] = "0" };
            ex = await Assert.ThrowsAsync<IOException>(() => _rpc.ReadRemoteAsync(Guid.NewGuid(), 0, new byte[1], 0, 1, CancellationToken.None));
            Assert.Equal("read failed", ex.Message);

            _remote = req => null;
            // With no reply, the token firing after 200 ms ends the wait; ThrowsAnyAsync also
            // accepts TaskCanceledException.
            using (var cts = new CancellationTokenSource(200))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _rpc.OpenRemoteItemAsync(Guid.NewGuid(), 0, cts.Token));
        }

        /// <summary>
        /// Feeds one request in and waits up to about a second, in 10 ms steps, for the first
        /// message sent after it, which is the rpc's reply.
        /// </summary>
        private async Task<JObject> ServeAsync(string json)
        {
            int before;
            lock (_sent) before = _sent.Count;
            Assert.True(_rpc.TryHandleJson(JObject.Parse(json), CancellationToken.None));
            for (int i = 0; i < 100; i++)
            {
                lock (_sent) if (_sent.Count > before) return _sent[before];
                await Task.Delay(10);
            }
            throw new TimeoutException("no reply to " + json);
        }

        [Fact]
        public async Task ServingSide_AnswersBadRequestsWithTheirErrors()
        {
            // The reply echoes rid r1 with ok 0; each later case trips a different check: missing
            // index, unknown offer, unknown handle.
            var r = await ServeAsync("{\"type\":\"v2_open\",\"rid\":\"r1\",\"offerId\":\"nope\",\"index\":0}");
            Assert.Equal(("v2_resp", "r1", "0", "bad offerId"), ((string)r["type"], (string)r["rid"], (string)r["ok"], (string)r["err"]));

            r = await ServeAsync("{\"type\":\"v2_open\",\"rid\":\"r2\",\"offerId\":\"" + Guid.NewGuid() + "\"}");
            Assert.Equal("bad index", (string)r["err"]);

            r = await ServeAsync("{\"type\":\"v2_open\",\"rid\":\"r3\",\"offerId\":\"" + Guid.NewGuid() + "\",\"index\":0}");
            Assert.Equal("offer not found", (string)r["err"]);

            r = await ServeAsync("{\"type\":\"v2_read\",\"rid\":\"r4\",\"handleId\":\"" + Guid.NewGuid() + "\",\"size\":10}");
            Assert.Equal(("0", "handle not found"), ((string)r["ok"], (string)r["err"]));

            // A zero-size read succeeds with empty data even for an unknown handle, and closing an
            // unknown handle succeeds with no err.
            r = await ServeAsync("{\"type\":\"v2_read\",\"rid\":\"r5\",\"handleId\":\"" + Guid.NewGuid() + "\",\"size\":0}");
            Assert.Equal(("1", ""), ((string)r["ok"], (string)r["b64"]));

            r = await ServeAsync("{\"type\":\"v2_close\",\"rid\":\"r6\",\"handleId\":\"" + Guid.NewGuid() + "\"}");
            Assert.Equal("1", (string)r["ok"]);
            Assert.Null(r["err"]);
        }
    }
}
