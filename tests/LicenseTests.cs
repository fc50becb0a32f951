/*
 * Checks LicenseManager's key format, saving, background verification and clearing against a local
 * Responder that answers the verify endpoint with an inactive verdict whose reason is _reason. The
 * static constructor points XDG_DATA_HOME at a fresh temporary folder before any test runs, and
 * KeyFile is looked for there. Before each test, appconfig.json beside the binaries is rewritten
 * to list only the responder, and any stored key is cleared. SaveKeyCapturingStates listens to
 * StateChanged for a single SaveKey call to collect the states it reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CALVEDEX.Core;
using Xunit;

namespace CALVEDEX.Tests
{
    public class LicenseTests : IAsyncLifetime
    {
        /// <summary>
        /// Passes the format check, but the responder never accepts it, because every verify answer
        /// says active is false.
        /// </summary>
        private const string WellFormedKey = "ABCD-EFGH-JKLM-NPQR-S2";
        /// <summary>
        /// The GUID keeps each run's folder apart from other runs.
        /// </summary>
        private static readonly string DataHome = Path.Combine(Path.GetTempPath(), "calvedex-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string KeyFile = Path.Combine(DataHome, "CALVEDEX", "license.key");

        private Responder _server;
        /// <summary>
        /// Read each time a verify request is answered, so a test can change the reason between
        /// calls.
        /// </summary>
        private string _reason = "";

        static LicenseTests()
        {
            // LicenseManager keeps its key under the local application data folder, which on Linux
            // follows XDG_DATA_HOME; set before the class is first touched, it keeps the tests
            // away from the user's own key.
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        public async Task InitializeAsync()
        {
            _server = await Responder.StartAsync();
            _server.Answer = path => path == "health" ? (200, "ok")
                : path == "api/v1/license/verify" ? (200, "{\"active\":false,\"reason\":\"" + _reason + "\"}")
                : (404, "");
            PointConfigAt(_server.Url);
            // Removes any key a previous test left in the shared data folder, so every test starts
            // without one.
            LicenseManager.Clear();
        }

        public async Task DisposeAsync()
        {
            await _server.DisposeAsync();
        }

        private static void PointConfigAt(string url)
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appconfig.json"), "{ \"MasterHubUrls\": [ \"" + url + "\" ] }");
        }

        private static List<LicenseManager.StateInfo> SaveKeyCapturingStates(string key, out bool saved)
        {
            var states = new List<LicenseManager.StateInfo>();
            Action<LicenseManager.StateInfo> h = st => { lock (states) states.Add(st); };
            LicenseManager.StateChanged += h;
            // Unsubscribing in finally keeps the handler from collecting states raised during
            // later tests, even if SaveKey throws.
            try { saved = LicenseManager.SaveKey(key); }
            finally { LicenseManager.StateChanged -= h; }
            return states;
        }

        [Fact]
        public void KeyFormat_NormalisesThenChecksLengthAndAlphabet()
        {
            // Spaces, tabs, line breaks and hyphens are dropped and letters upper-cased, leaving
            // 18 characters.
            Assert.Equal("ABCDEFGHJKLMNPQRS2", LicenseKeyV1.Normalize(" abcd-efgh\tjklm\r\nnpqr-s2 "));
            Assert.True(LicenseKeyV1.TryDecode("abcd-efgh-jklm-npqr-s2", out _, out _));
            // 17 and 19 characters both fail; so do an underscore separator, a non-ASCII letter
            // and a key that is only whitespace.
            Assert.False(LicenseKeyV1.TryDecode("ABCD-EFGH-JKLM-NPQR-S", out _, out _));
            Assert.False(LicenseKeyV1.TryDecode("ABCD-EFGH-JKLM-NPQR-S23", out _, out _));
            Assert.False(LicenseKeyV1.TryDecode("ABCD_EFGH-JKLM-NPQR-S2", out _, out _));
            Assert.False(LicenseKeyV1.TryDecode("ÄBCD-EFGH-JKLM-NPQR-S2", out _, out _));
            Assert.False(LicenseKeyV1.TryDecode("   ", out _, out _));
        }

        [Fact]
        public void SaveKey_BadFormat_IsRefusedWithoutAskingTheServer()
        {
            Assert.False(LicenseManager.SaveKey("not-a-key"));
            Assert.False(LicenseManager.SaveKey(null));
            // LastPath still being null shows that no request reached the responder.
            Assert.Null(_server.LastPath);
            Assert.False(File.Exists(KeyFile));
        }

        [Fact]
        public void SaveKey_KeyTheServerRefuses_IsNotSavedAndShowsWhy()
        {
            var states = SaveKeyCapturingStates(WellFormedKey, out bool saved);
            Assert.False(saved);
            Assert.False(File.Exists(KeyFile));
            Assert.Equal("api/v1/license/verify", _server.LastPath);
            Assert.Contains(WellFormedKey, _server.LastBody);
            // Single also proves exactly one state is raised for the SaveKey call.
            Assert.Equal("Не активна", Assert.Single(states).StatusText);

            _reason = "expired";
            states = SaveKeyCapturingStates(WellFormedKey, out saved);
            Assert.False(saved);
            Assert.False(Assert.Single(states).IsValid);
            Assert.Equal("Не активна (истекла)", states[0].StatusText);
            Assert.False(File.Exists(KeyFile));
        }

        [Fact]
        public void SaveKey_NoServerReachable_ReportsNoConnection()
        {
            // A port nothing listens on makes the verify request fail to connect, which is
            // reported as no connection rather than as a refusal.
            PointConfigAt("http://127.0.0.1:" + Responder.FreePort());
            var states = SaveKeyCapturingStates(WellFormedKey, out bool saved);
            Assert.False(saved);
            Assert.Equal("Не активна (нет связи с MasterHub)", Assert.Single(states).StatusText);
            Assert.False(File.Exists(KeyFile));
        }

        [Fact]
        public void GetState_VerifiesAStoredKeyInTheBackground_AndClearRemovesIt()
        {
            Assert.Equal("Не активна", LicenseManager.GetState().StatusText);
            Assert.Null(LicenseManager.GetState().LicenseKey);

            // A key file left from elsewhere is checked with the server, never trusted as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFile));
            File.WriteAllText(KeyFile, WellFormedKey + "\n");
            // Verification of a stored key runs in the background, so this polls every 200 ms for
            // up to 15 seconds until the key is read, the verify request is seen and the inactive
            // status is set.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            LicenseManager.StateInfo st;
            do
            {
                Thread.Sleep(200);
                st = LicenseManager.GetState();
            } while (!(st.LicenseKey == WellFormedKey && st.StatusText == "Не активна" && _server.LastPath == "api/v1/license/verify") && DateTime.UtcNow < deadline);
            Assert.Equal("Не активна", st.StatusText);
            Assert.Equal(WellFormedKey, st.LicenseKey);
            Assert.False(st.IsValid);

            // Clear reports success, deletes the file and drops the key from the state.
            Assert.True(LicenseManager.Clear());
            Assert.False(File.Exists(KeyFile));
            Assert.Null(LicenseManager.GetState().LicenseKey);
        }
    }
}
