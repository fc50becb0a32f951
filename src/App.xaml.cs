/*
 * Starts the WPF application and runs one of two paths chosen from the command line. The
 * "--apply-update" path hands off to the update applier and skips every other startup step. The
 * normal path claims a machine-wide single-instance mutex, refuses terminal sessions, initializes
 * FFmpeg and installs the clipboard viewer hotkey hook, then continues base startup. Each failure
 * on that path shows a message box and shuts down. OnExit releases the mutex taken at startup.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;



namespace CALVEDEX
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays null in apply-update mode, which is why OnExit uses null-conditional calls.
        /// </summary>
        private Mutex? _mutex;

        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiAwarenessContext);

        protected override void OnStartup(StartupEventArgs e)
        {
            // Closing windows won't end the app, so each early exit below calls Shutdown itself.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            TryEnablePerMonitorV2Dpi();

            // Example: "--apply-update app.exe 1234" gives exe "app.exe" and pid 1234; a missing
            // or unparsable third argument leaves pid 0.
            if (e.Args is { Length: >= 2 } && string.Equals(e.Args[0], "--apply-update", StringComparison.OrdinalIgnoreCase))
            {
                var exe = e.Args[1];
                var pid = 0;
                if (e.Args.Length >= 3)
                    int.TryParse(e.Args[2], out pid);

                // The call is not awaited, and returning here never takes the mutex, so this mode
                // can run beside an open instance.
                Core.UpdateApplier.RunApplyModeAsync(exe, pid);
                return;
            }

            // The Global\ prefix makes the name visible across sessions; isNew is false when
            // another process already created it.
            _mutex = new Mutex(true, @"Global\DalraVio_ARDSC_SingleInstance", out bool isNew);
            if (!isNew)
            {
                MessageBox.Show(
                    "CALVEDEX уже запущен.",
                    "DalraVio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // Под RDP/терминальной сессией не запускаемся и явно говорим об этом.
            try
            {
                if (System.Windows.Forms.SystemInformation.TerminalServerSession)
                {
                    MessageBox.Show(
                        "Запустите на компьютере (RDP/терминальная сессия не поддерживается).",
                        "DalraVio",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    Shutdown();
                    return;
                }
            }
            catch { /* терпимо, если SystemInformation недоступен */ }

            // FFmpeg инициализируется один раз при старте.
            try
            {
                Video.FfmpegBootstrap.Init();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ошибка инициализации FFmpeg:\n\n" + ex,
                    "DalraVio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
                return;
            }

            ClipboardV2.ClipV2Log.Enabled = false;
            ClipboardV2.ClipV2Log.Info("=== CLIPV2 LOG ENABLED ===");

            ClipboardV2.ViewerHotkeyHook.Install();

            base.OnStartup(e);
        }

        private static void TryEnablePerMonitorV2Dpi()
        {
            try
            {
                // -4 is the Windows per-monitor-aware-v2 context handle; the catch also covers
                // systems lacking this entry point.
                if (SetProcessDpiAwarenessContext(new IntPtr(-4)))
                    Video.VideoLog.Info("dpi=permonitorv2 enabled");
                else
                    Video.VideoLog.Warn("dpi=permonitorv2 enable failed");
            }
            catch (Exception ex)
            {
                try { Video.VideoLog.Warn("dpi=permonitorv2 enable failed: " + ex.Message); } catch { }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // ReleaseMutex throws when this thread doesn't own the mutex, so the error is
            // swallowed before Dispose.
            try { _mutex?.ReleaseMutex(); } catch { }
            try { _mutex?.Dispose(); } catch { }
            base.OnExit(e);
        }
    }
}
