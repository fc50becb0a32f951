/*
 * Checks how MasterHubApi builds requests and reads replies against a fresh Responder per test,
 * whose Answer each test swaps to script status and body. LastPath and LastBody show the endpoint
 * each call hits and what it sends; the returned values show lenient parsing of key casing,
 * whitespace, blank entries and missing ports, and what each call gives on an error status: false,
 * an empty list, null or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CALVEDEX.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CALVEDEX.Tests
{
    public class MasterHubApiTests : IAsyncLifetime
    {
        private Responder _server;
        private MasterHubApi _api;

        public async Task InitializeAsync()
        {
            _server = await Responder.StartAsync();
            _api = new MasterHubApi(_server.Url);
        }

        public async Task DisposeAsync()
        {
            _api.Dispose();
            await _server.DisposeAsync();
        }

        [Fact]
        public async Task Health_IsTrueOnlyForASuccessStatus()
        {
            _server.Answer = p => (200, "ok");
            // A 2xx reply gives true, 503 gives false, and an unreachable address also gives false
            // rather than an exception.
            Assert.True(await _api.HealthAsync(CancellationToken.None));
            _server.Answer = p => (503, "");
            Assert.False(await _api.HealthAsync(CancellationToken.None));
            using (var nobody = new MasterHubApi("http://127.0.0.1:" + Responder.FreePort()))
                Assert.False(await nobody.HealthAsync(CancellationToken.None));
        }

        [Fact]
        public async Task Hubs_ReadsBothKeyCasings_AndIsEmptyOnAnErrorStatus()
        {
            // The first hub uses capitalised keys and a padded name, the second lower-case keys
            // with no weight, and the third has no address, so only two hubs come back.
            _server.Answer = p => (200, "{\"hubs\":[{\"Name\":\" eu \",\"Address\":\"10.0.0.1\",\"WeightPercent\":70}," +
                                        "{\"name\":\"us\",\"address\":\"hub.example\"},{\"name\":\"no-address\"}]}");
            var hubs = await _api.GetHubsAsync(CancellationToken.None);
            Assert.Equal("api/v1/hubs", _server.LastPath);
            Assert.Equal(2, hubs.Count);
            Assert.Equal(("eu", "10.0.0.1", 70), (hubs[0].Name, hubs[0].Address, hubs[0].WeightPercent));
            // A missing WeightPercent reads as 0.
            Assert.Equal(("us", "hub.example", 0), (hubs[1].Name, hubs[1].Address, hubs[1].WeightPercent));

            _server.Answer = p => (500, "{\"hubs\":[{\"name\":\"x\",\"address\":\"y\"}]}");
            // A 500 gives an empty list even though its body would parse.
            Assert.Empty(await _api.GetHubsAsync(CancellationToken.None));
        }

        [Fact]
        public async Task Hello_SendsTheMachine_DefaultsThePorts_AndThrowsWithTheStatusOnFailure()
        {
            _server.Answer = p => (200, "{\"clientId\":\"123456789\",\"password\":\"0042\",\"sessionId\":\"s1\"," +
                                        "\"assignedHub\":{\"name\":\"eu\",\"hubAddressPlain\":\"hub.local\"}}");
            // The leading slash in the path is dropped, and the LAN IP list is trimmed with blank
            // entries removed, leaving only 192.0.2.7.
            var hello = await _api.HelloAsync("/api/v1/client/hello", "pc / os", "eu", new List<string> { " 192.0.2.7 ", " " }, CancellationToken.None);
            Assert.Equal("api/v1/client/hello", _server.LastPath);
            var sent = JObject.Parse(_server.LastBody);
            Assert.Equal("pc / os", (string)sent["hwInfo"]);
            Assert.Equal("eu", (string)sent["preferredHubName"]);
            Assert.Equal(new[] { "192.0.2.7" }, sent["p2pLanIps"].ToObject<string[]>());
            Assert.Equal(("123456789", "0042", "s1"), (hello.ClientId, hello.Password, hello.SessionId));
            // The reply names no ports, so the defaults 1313 for control and 1314 for video are
            // used.
            Assert.Equal(("eu", "hub.local", 1313, 1314), (hello.HubName, hello.HubAddress, hello.ControlPort, hello.VideoPort));

            _server.Answer = p => (500, "down for maintenance");
            // A failed hello throws with both the status and the body in the message; a null hub
            // name and a null IP list are accepted.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.HelloAsync("api/v1/client/hello", "pc", null, null, CancellationToken.None));
            Assert.Contains("HTTP 500", ex.Message);
            Assert.Contains("down for maintenance", ex.Message);
        }

        [Fact]
        public async Task Connect_IsNullOnAnErrorStatus_AndReadsIsLocalHubAsNumberOrBoolean()
        {
            _server.Answer = p => (403, "");
            // An error status gives null rather than an exception.
            Assert.Null(await _api.MasterConnectAsync("123456789", "0000", CancellationToken.None));
            Assert.Equal("api/v1/master/connect", _server.LastPath);

            // isLocalHub as 1 means true, the client id comes from the request because the reply
            // has none, ports default to 1313, 1314 and 1315, and candidates are trimmed with
            // empty ones dropped.
            _server.Answer = p => (200, "{\"sessionId\":\"s9\",\"hubAddress\":\"h\",\"isLocalHub\":1,\"p2pCandidates\":[\" a \",\"\"]}");
            var resp = await _api.MasterConnectAsync("123456789", "0000", CancellationToken.None);
            Assert.True(resp.IsLocalHub);
            Assert.Equal(("123456789", "s9", 1313, 1314, 1315), (resp.ClientId, resp.SessionId, resp.ControlPort, resp.VideoPort, resp.P2pPort));
            Assert.Equal(new[] { "a" }, resp.P2pCandidates);

            _server.Answer = p => (200, "{\"sessionId\":\"s9\",\"isLocalHub\":0}");
            Assert.False((await _api.MasterConnectAsync("1", "2", CancellationToken.None)).IsLocalHub);
            // A boolean isLocalHub is read as well, and a port present in the reply replaces its
            // default.
            _server.Answer = p => (200, "{\"sessionId\":\"s9\",\"isLocalHub\":true,\"controlPort\":7000}");
            resp = await _api.MasterConnectAsync("1", "2", CancellationToken.None);
            Assert.True(resp.IsLocalHub);
            Assert.Equal(7000, resp.ControlPort);
        }

        [Fact]
        public async Task UpdateInfo_IsNullOnBadJsonOrErrorStatus()
        {
            _server.Answer = p => (200, "{\"version\":\"1.2.3\",\"sha256\":\"ab\"}");
            var info = await _api.GetUpdateInfoAsync(CancellationToken.None);
            Assert.Equal("api/v1/update/info", _server.LastPath);
            // A missing size reads as 0.
            Assert.Equal(("1.2.3", 0L, "ab"), (info.Version, info.SizeBytes, info.Sha256));

            _server.Answer = p => (200, "{not json");
            // Malformed JSON and an error status both give null.
            Assert.Null(await _api.GetUpdateInfoAsync(CancellationToken.None));
            _server.Answer = p => (404, "");
            Assert.Null(await _api.GetUpdateInfoAsync(CancellationToken.None));
        }

        [Fact]
        public async Task Download_StreamsTheBodyToTheFile_AndReportsProgress()
        {
            // 200 KiB of body, for which the test expects at least two progress reports.
            string body = new string('x', 200 * 1024);
            string file = Path.GetTempFileName();
            try
            {
                _server.Answer = p => (200, body);
                var progress = new List<(long Got, long Total)>();
                Assert.True(await _api.DownloadUpdatePackageAsync(file, (got, total) => progress.Add((got, total)), CancellationToken.None));
                Assert.Equal("api/v1/update/client", _server.LastPath);
                Assert.Equal(body, File.ReadAllText(file));
                Assert.True(progress.Count >= 2);
                // The last report equals the full length, and every report carries the total taken
                // from the Content-Length the responder sets.
                Assert.Equal((body.Length, body.Length), progress[progress.Count - 1]);
                Assert.All(progress, p => Assert.Equal(body.Length, p.Total));

                _server.Answer = p => (404, "");
                // A 404 returns false, and a null progress callback is accepted.
                Assert.False(await _api.DownloadUpdatePackageAsync(file, null, CancellationToken.None));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
