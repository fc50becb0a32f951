/*
 * Runs the MasterHub server in-process on free local ports and drives a RemoteDesktopViewModel
 * against it. InitializeAsync creates a temp folder with a shared file, clipboard text and an
 * H.264 sample, starts the server with options pointing at them, and creates the API client. The
 * first test registers, connects and then checks video frames, a file offer read through the
 * clipboard endpoint, and a text fallback. It then changes the shared options object while the
 * server runs. The second test checks that a wrong password or an unknown id is refused.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALVEDEX.ClipboardV2;
using CALVEDEX.Net;
using MasterHubStandIn;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace CALVEDEX.Tests
{
    /// <summary>
    /// The viewer as the main window joins it, against the MasterHub stand-in run in-process.
    /// </summary>
    public class ViewerTests : IAsyncLifetime
    {
        /// <summary>
        /// Upper bound that Within applies to every awaited event, so a hung session fails the test
        /// instead of blocking it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own folder and
        /// its own server.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "calvedex-viewer-" + Guid.NewGuid().ToString("N"));
        private StandInOptions _options;
        private WebApplication _standIn;
        private MasterHubApi _api;

        public async Task InitializeAsync()
        {
            FfmpegLibs.Link();
            Directory.CreateDirectory(Path.Combine(_dir, "share", "sub"));
            // Byte i is (i * 7) truncated to 8 bits, so i = 40 gives 280 - 256 = 24. The file is
            // 150,000 bytes, which is larger than the 100,000-byte read buffer below.
            File.WriteAllBytes(Path.Combine(_dir, "share", "sub", "data.bin"), Enumerable.Range(0, 150_000).Select(i => (byte)(i * 7)).ToArray());
            File.WriteAllText(Path.Combine(_dir, "clip.txt"), "Привет с удалённой машины");
            File.WriteAllBytes(Path.Combine(_dir, "screen.h264"), FfmpegLibs.Sample());
            // Each server port is taken from Responder.FreePort, so parallel test classes do not
            // collide.
            _options = new StandInOptions
            {
                Url = "http://127.0.0.1:" + Responder.FreePort(),
                ControlPort = Responder.FreePort(),
                VideoPort = Responder.FreePort(),
                Share = Path.Combine(_dir, "share"),
                Inbox = Path.Combine(_dir, "inbox"),
                Text = Path.Combine(_dir, "clip.txt"),
                Video = Path.Combine(_dir, "screen.h264")
            };
            _standIn = await StandIn.StartAsync(_options);
            _api = new MasterHubApi(_options.Url);
        }

        public async Task DisposeAsync()
        {
            // The client is disposed before the server stops. The folder is deleted last and
            // recursively, because the server's files live inside it.
            _api.Dispose();
            await _standIn.StopAsync();
            await _standIn.DisposeAsync();
            Directory.Delete(_dir, true);
        }

        private static async Task<T> Within<T>(Task<T> task)
        {
            // WhenAny returns whichever task finished first. If the delay wins, Assert.Same fails.
            // The original task is left running and is not cancelled.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(Wait)));
            return await task;
        }

        [Fact]
        public async Task Viewer_ShowsTheScreen_BringsRemoteFilesAndText()
        {
            var hello = await _api.HelloAsync("api/v1/client/hello", "test / linux", null, null, CancellationToken.None);
            // Registration returns a nine-digit client id and a four-digit password, which are
            // then used to connect as master.
            Assert.Matches("^[0-9]{9}$", hello.ClientId);
            Assert.Matches("^[0-9]{4}$", hello.Password);
            var resp = await _api.MasterConnectAsync(hello.ClientId, hello.Password, CancellationToken.None);
            Assert.NotNull(resp);

            using (var vm = new RemoteDesktopViewModel(resp))
            {
                // With asynchronous continuations, TrySetResult does not run the rest of the test
                // on the thread that raises FrameReady.
                var frames = new TaskCompletionSource<(int, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
                int frameCount = 0;
                // Interlocked keeps the count exact if frames arrive on several threads. The
                // source completes on the third frame only, with that frame's size.
                vm.FrameReady += (w, h, bgra) => { if (Interlocked.Increment(ref frameCount) == 3) frames.TrySetResult((w, h)); };
                // V2Rpc is only set by ConnectAsync, so the offer steps below must come after it.
                Assert.Null(vm.V2Rpc);
                await vm.ConnectAsync(CancellationToken.None);

                // The screen.
                Assert.Equal((64, 48), await Within(frames.Task));
                Assert.StartsWith("64x48 | ", vm.StatsText);
                Assert.Contains("кадров: ", vm.StatsText);
                Assert.False(vm.StatsVisible);
                vm.ToggleStatsVisible();
                Assert.True(vm.StatsVisible);

                // Files copied on the remote machine come as an offer, read through the endpoint.
                var offered = new TaskCompletionSource<RemoteFileOfferMeta>(TaskCreationOptions.RunContinuationsAsynchronously);
                vm.V2Rpc.RemoteOfferReceived += o => offered.TrySetResult(o);
                await vm.V2Rpc.RequestOfferFromRemoteAsync(CancellationToken.None);
                var offer = await Within(offered.Task);
                var item = Assert.Single(offer.Items);
                // The relative path keeps the shared root folder's name and uses backslash
                // separators.
                Assert.Equal(("share\\sub\\data.bin", 150_000L), (item.RelativePath, item.Size));
                Assert.Equal(vm.SessionGuid, offer.SessionId);

                var endpoint = new ViewerSessionClipboardEndpoint(vm.SessionGuid, vm);
                Guid handle = await endpoint.OpenRemoteItemAsync(offer.OfferId, 0, CancellationToken.None);
                var got = new MemoryStream();
                var buf = new byte[100_000];
                int n;
                // The offset is the number of bytes gathered so far, so each read continues where
                // the last ended. A zero return ends the loop, and the 150,000 bytes need at least
                // two reads.
                while ((n = await endpoint.ReadRemoteAsync(handle, got.Length, buf, 0, buf.Length, CancellationToken.None)) > 0)
                    got.Write(buf, 0, n);
                await endpoint.CloseRemoteAsync(handle);
                Assert.Equal(File.ReadAllBytes(Path.Combine(_options.Share, "sub", "data.bin")), got.ToArray());

                // With no files on the remote clipboard, the viewer pulls its text instead.
                var visibility = new List<bool>();
                var hidden = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                vm.TransferProgress.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName != "IsVisible") return;
                    // The lock guards the list, because the handler may run on a thread other than
                    // the test's.
                    lock (visibility) visibility.Add(vm.TransferProgress.IsVisible);
                    if (!vm.TransferProgress.IsVisible) hidden.TrySetResult(true);
                };
                // This is the same options instance given to StartAsync. With Share cleared, the
                // next offer request finds no files, and the viewer pulls the text file instead.
                _options.Share = null;
                await vm.V2Rpc.RequestOfferFromRemoteAsync(CancellationToken.None);
                await Within(hidden.Task);
                // The progress panel must be shown once and then hidden once.
                Assert.Equal(new[] { true, false }, visibility);
                Assert.Equal("Получение текста", vm.TransferProgress.Title);
                // The expected size is counted in UTF-8 bytes, not characters. Each Cyrillic
                // letter takes two bytes, so the two counts differ.
                int textBytes = System.Text.Encoding.UTF8.GetByteCount(File.ReadAllText(_options.Text));
                Assert.Equal(100, vm.TransferProgress.Percent);
                Assert.Contains(textBytes + " B", vm.TransferProgress.Details);
            }
        }

        [Fact]
        public async Task Connect_WithAWrongPassword_IsRefused()
        {
            var hello = await _api.HelloAsync("api/v1/client/hello", "test / linux", "local", null, CancellationToken.None);
            // Picks a four-digit value that is sure to differ from the real password.
            string wrong = hello.Password == "0000" ? "0001" : "0000";
            Assert.Null(await _api.MasterConnectAsync(hello.ClientId, wrong, CancellationToken.None));
            // An id in the valid nine-digit format but never registered is also refused, even with
            // a real password.
            Assert.Null(await _api.MasterConnectAsync("000000000", hello.Password, CancellationToken.None));
        }
    }
}
