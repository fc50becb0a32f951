/*
 * HTTP client for a master service that probes health, lists hubs, registers a client with a
 * hello, connects by id and password, checks a license, and fetches update metadata and the update
 * package. Each method sends JSON to a path relative to one base address and parses the reply with
 * Newtonsoft into immutable response objects, using defaults for missing fields. Failures are
 * handled differently per method. HealthAsync and GetUpdateInfoAsync swallow every exception.
 * GetHubsAsync, MasterConnectAsync and VerifyLicenseAsync return empty or null on a non-success
 * status but let transport and parse exceptions through. HelloAsync throws on a non-success
 * status.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CALVEDEX.Net
{
    public sealed class MasterHubApi : IDisposable
    {
        /// <summary>
        /// One hub entry from the hub list. WeightPercent stays 0 when the reply leaves it out.
        /// </summary>
        public sealed class HubDescriptor
        {
            public string Name { get; set; } = "";
            public string Address { get; set; } = "";
            public int WeightPercent { get; set; }
            public HubDescriptor() { }
            public HubDescriptor(string name, string address) { Name = name; Address = address; }
        }

        /// <summary>
        /// One HttpClient serves every request for the lifetime of this instance and is disposed
        /// with it.
        /// </summary>
        private readonly HttpClient _http;

        public MasterHubApi(string baseUrl, TimeSpan? timeout = null)
        {
            _http = new HttpClient
            {
                BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/"),
                Timeout = timeout ?? TimeSpan.FromSeconds(3)
            };
        }

        /// <summary>
        /// Returns true only for a 2xx status. Any exception, including a timeout or cancellation,
        /// gives false.
        /// </summary>
        public async Task<bool> HealthAsync(CancellationToken ct)
        {
            try
            {
                using (var resp = await _http.GetAsync("health", ct))
                    return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns an empty list on a non-success status or when there is no "hubs" array. Entries
        /// with a blank name or address are skipped, and kept values are trimmed.
        /// </summary>
        public async Task<IReadOnlyList<HubDescriptor>> GetHubsAsync(CancellationToken ct)
        {
            using (var resp = await _http.GetAsync("api/v1/hubs", ct))
            {
                if (!resp.IsSuccessStatusCode) return Array.Empty<HubDescriptor>();
                var json = await resp.Content.ReadAsStringAsync();
                var obj = JObject.Parse(json);
                if (!(obj["hubs"] is JArray arr)) return Array.Empty<HubDescriptor>();

                var list = new List<HubDescriptor>(arr.Count);
                foreach (var item in arr)
                {
                    // PascalCase keys are tried first, then camelCase, so either form in the reply
                    // works.
                    var name = (string)item?["Name"] ?? (string)item?["name"] ?? "";
                    var addr = (string)item?["Address"] ?? (string)item?["address"] ?? "";
                    var weight = item?["WeightPercent"]?.Value<int?>() ?? item?["weightPercent"]?.Value<int?>() ?? 0;
                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(addr))
                        list.Add(new HubDescriptor { Name = name.Trim(), Address = addr.Trim(), WeightPercent = weight });
                }
                return list;
            }
        }

        /// <summary>
        /// helloPath is stripped of leading slashes so it stays relative to the base address.
        /// preferredHubName is sent only when it is not blank.
        /// </summary>
        public async Task<ClientHelloResponse> HelloAsync(
            string helloPath,
            string hwInfo,
            string preferredHubName,
            IReadOnlyList<string> p2pLanIps,
            CancellationToken ct)
        {
            var payload = new JObject { ["hwInfo"] = hwInfo };
            if (!string.IsNullOrWhiteSpace(preferredHubName)) payload["preferredHubName"] = preferredHubName;
            // Blank entries are dropped, and the key is left out entirely if none remain. For
            // example, [" ", null] sends no p2pLanIps.
            if (p2pLanIps != null)
            {
                var arr = new JArray();
                foreach (var s in p2pLanIps)
                {
                    var t = (s ?? "").Trim();
                    if (t.Length > 0) arr.Add(t);
                }
                if (arr.Count > 0) payload["p2pLanIps"] = arr;
            }

            var content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");

            using (var resp = await _http.PostAsync(helloPath.TrimStart('/'), content, ct))
            {
                // The body is read before the status check so that it can go into the exception
                // message.
                var body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Hello failed: HTTP {(int)resp.StatusCode} {body}");

                var t = JObject.Parse(body);
                var clientId = (string)t.SelectToken("clientId") ?? "";
                var pass = (string)t.SelectToken("password") ?? "";

                var hubName = (string)t.SelectToken("assignedHub.name") ?? "";
                // hubAddress is preferred, with hubAddressPlain as the fallback, then an empty
                // string.
                var host = (string)t.SelectToken("assignedHub.hubAddress")
                        ?? (string)t.SelectToken("assignedHub.hubAddressPlain") ?? "";

                // When the reply has no ports, control defaults to 1313 and video to 1314.
                var ctrl = (int?)t.SelectToken("assignedHub.controlPort") ?? 1313;
                var vid = (int?)t.SelectToken("assignedHub.videoPort") ?? 1314;
                var tok = (string)t.SelectToken("assignedHub.endpointToken") ?? "";
                var sessionId = (string)t.SelectToken("sessionId") ?? "";

                return new ClientHelloResponse(clientId, pass, sessionId, hubName, host, ctrl, vid, tok);
            }
        }

        /// <summary>
        /// Returns null on a non-success status or a blank body.
        /// </summary>
        public async Task<MasterConnectResponse> MasterConnectAsync(string clientId9, string password4, CancellationToken ct)
        {
            var payload = new JObject { ["clientId"] = clientId9, ["password"] = password4 };
            var content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");

            using (var resp = await _http.PostAsync("api/v1/master/connect", content, ct))
            {
                if (!resp.IsSuccessStatusCode) return null;
                var body = await resp.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(body)) return null;

                var j = JObject.Parse(body);
                var isLocal = j["isLocalHub"];
                // Accepts an integer or a boolean for isLocalHub. For example, 1 gives true, 0
                // gives false, true gives true, and a missing field gives false.
                bool isLocalHub = isLocal != null && isLocal.Type == JTokenType.Integer ? (int)isLocal != 0 : (bool?)isLocal == true;

                var p2p = new List<string>();
                if (j["p2pCandidates"] is JArray carr && carr.Type == JTokenType.Array)
                {
                    foreach (var e in carr)
                    {
                        // Candidates are trimmed and blank ones are dropped. A missing array
                        // leaves the list empty.
                        var s = ((string)e)?.Trim();
                        if (!string.IsNullOrWhiteSpace(s)) p2p.Add(s);
                    }
                }
                var p2pPort = j["p2pPort"]?.Value<int?>() ?? 1315;

                // If the reply has no clientId, the id that was passed in is used.
                return new MasterConnectResponse(
                    (string)j["clientId"] ?? clientId9,
                    (string)j["sessionId"] ?? "",
                    (string)j["hubName"] ?? "",
                    (string)j["hubAddress"] ?? "",
                    j["controlPort"]?.Value<int?>() ?? 1313,
                    j["videoPort"]?.Value<int?>() ?? 1314,
                    isLocalHub,
                    p2p,
                    p2pPort
                );
            }
        }

        /// <summary>
        /// Returns null on a non-success status or a blank body. Active is true only when "active"
        /// is JSON true. userId defaults to 0, and the expiry is kept as the raw string without
        /// parsing.
        /// </summary>
        public async Task<LicenseVerifyResponse> VerifyLicenseAsync(string licenseKey, CancellationToken ct)
        {
            var payload = new JObject { ["licenseKey"] = licenseKey };
            var content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");

            using (var resp = await _http.PostAsync("api/v1/license/verify", content, ct))
            {
                if (!resp.IsSuccessStatusCode) return null;
                var body = await resp.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(body)) return null;
                var j = JObject.Parse(body);
                return new LicenseVerifyResponse(
                    (bool?)j["active"] == true,
                    (string)j["reason"] ?? "",
                    j["userId"]?.Value<int?>() ?? 0,
                    (string)j["expiresAtUtc"] ?? ""
                );
            }
        }

        /// <summary>
        /// Every exception, including a parse error or timeout, becomes null here. sizeBytes
        /// defaults to 0 when it is absent.
        /// </summary>
        public async Task<UpdateInfoResponse> GetUpdateInfoAsync(CancellationToken ct)
        {
            try
            {
                using (var resp = await _http.GetAsync("api/v1/update/info", ct))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    var body = await resp.Content.ReadAsStringAsync();
                    if (string.IsNullOrWhiteSpace(body)) return null;
                    var j = JObject.Parse(body);
                    return new UpdateInfoResponse(
                        (string)j["version"] ?? "",
                        j["sizeBytes"]?.Value<long?>() ?? 0L,
                        (string)j["sha256"] ?? ""
                    );
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Streams the body to outputPath in reads of at most 64 KB without holding the whole
        /// package in memory. File.Create overwrites any existing file, and on a non-success status
        /// it returns false before creating the file.
        /// </summary>
        public async Task<bool> DownloadUpdatePackageAsync(string outputPath, Action<long, long> progress, CancellationToken ct)
        {
            using (var resp = await _http.GetAsync("api/v1/update/client", HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!resp.IsSuccessStatusCode) return false;

                // total is 0 when the server sends no Content-Length, so callers cannot compute a
                // percentage in that case.
                long total = resp.Content.Headers.ContentLength ?? 0L;
                using (var src = await resp.Content.ReadAsStreamAsync())
                using (var dst = File.Create(outputPath))
                {
                    var buf = new byte[64 * 1024];
                    long got = 0;
                    while (true)
                    {
                        int n = await src.ReadAsync(buf, 0, buf.Length, ct);
                        if (n <= 0) break;
                        await dst.WriteAsync(buf, 0, n, ct);
                        got += n;
                        progress?.Invoke(got, total);
                    }
                    // A final progress call always follows the loop, even for an empty body. For
                    // example, a 150 KB body arriving in 64, 64 and 22 KB reads gives four calls:
                    // three during the loop and one after it.
                    progress?.Invoke(got, total);
                }
                return true;
            }
        }

        public void Dispose() => _http.Dispose();
    }

    /// <summary>
    /// Immutable hello result. HelloAsync fills every missing string with "".
    /// </summary>
    public sealed class ClientHelloResponse
    {
        public string ClientId { get; }
        public string Password { get; }
        public string SessionId { get; }
        public string HubName { get; }
        public string HubAddress { get; }
        public int ControlPort { get; }
        public int VideoPort { get; }
        public string HubEndpointToken { get; }

        public ClientHelloResponse(string clientId, string password, string sessionId, string hubName,
            string hubAddress, int controlPort, int videoPort, string hubEndpointToken)
        {
            ClientId = clientId;
            Password = password;
            SessionId = sessionId;
            HubName = hubName;
            HubAddress = hubAddress;
            ControlPort = controlPort;
            VideoPort = videoPort;
            HubEndpointToken = hubEndpointToken;
        }
    }

    /// <summary>
    /// Immutable connect result. P2pCandidates is never null, because a null argument becomes an
    /// empty array.
    /// </summary>
    public sealed class MasterConnectResponse
    {
        public string ClientId { get; }
        public string SessionId { get; }
        public string HubName { get; }
        public string HubAddress { get; }
        public int ControlPort { get; }
        public int VideoPort { get; }
        public bool IsLocalHub { get; }
        public IReadOnlyList<string> P2pCandidates { get; }
        public int P2pPort { get; }

        public MasterConnectResponse(string clientId, string sessionId, string hubName, string hubAddress,
            int controlPort, int videoPort, bool isLocalHub, IReadOnlyList<string> p2pCandidates = null, int p2pPort = 1315)
        {
            ClientId = clientId;
            SessionId = sessionId;
            HubName = hubName;
            HubAddress = hubAddress;
            ControlPort = controlPort;
            VideoPort = videoPort;
            IsLocalHub = isLocalHub;
            P2pCandidates = p2pCandidates ?? Array.Empty<string>();
            P2pPort = p2pPort;
        }
    }

    /// <summary>
    /// Immutable license check result. ExpiresAtUtc is the server's text as received.
    /// </summary>
    public sealed class LicenseVerifyResponse
    {
        public bool Active { get; }
        public string Reason { get; }
        public int UserId { get; }
        public string ExpiresAtUtc { get; }

        public LicenseVerifyResponse(bool active, string reason, int userId, string expiresAtUtc)
        {
            Active = active;
            Reason = reason;
            UserId = userId;
            ExpiresAtUtc = expiresAtUtc;
        }
    }

    /// <summary>
    /// Immutable update metadata. SizeBytes is 0 when the server did not report a size.
    /// </summary>
    public sealed class UpdateInfoResponse
    {
        public string Version { get; }
        public long SizeBytes { get; }
        public string Sha256 { get; }

        public UpdateInfoResponse(string version, long sizeBytes, string sha256)
        {
            Version = version;
            SizeBytes = sizeBytes;
            Sha256 = sha256;
        }
    }
}
