using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace CALVEDEX.Core
{
    /// <summary>
    /// Применение автообновления.
    /// 1) ждём завершения oldPid (но не дольше 20с);
    /// 2) ждём, пока целевой EXE освободится для эксклюзивного доступа (до 20 с);
    /// 3) переименовываем старый EXE в .old, копируем текущий EXE на его место,
    ///    запускаем новую версию, удаляем временный EXE (или помечаем его
    ///    на удаление при следующей перезагрузке).
    /// </summary>
    public static class UpdateApplier
    {
        // Окно, показанное во время применения обновления (прогресс + закрытие старой версии).
        public static async Task<int> RunApplyModeAsync(string targetExePath, int oldPid)
        {
            // If the window cannot be created, the update still runs without it.
            UpdateProgressWindow pw = null;
            try
            {
                pw = new UpdateProgressWindow();
                pw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                pw.SetText("Идёт обновление AeroDesk…", "Применение обновления…");
                pw.SetIndeterminate(true);
                pw.Topmost = true;
                pw.Show();
            }
            catch
            {
                // окно не критично для обновления
            }

            try
            {
                try
                {
                    // GetProcessById throws once the process is gone; the catch treats that as
                    // already exited. After 20 s the code moves on even if the process is still
                    // running.
                    var old = Process.GetProcessById(oldPid);
                    if (!old.HasExited)
                        old.WaitForExit(20000);
                }
                catch { }

                // Файл может оставаться занятым некоторое время после завершения
                // процесса. Ждём освобождения до 20 с вместо жёсткой задержки.
                var sw = Stopwatch.StartNew();
                // The loop also ends after 20 s without the lock; the Move below may then throw,
                // and the method returns 1.
                while (sw.ElapsedMilliseconds < 20000)
                {
                    if (TryOpenExclusive(targetExePath)) break;
                    await Task.Delay(200);
                }

                var targetDir = Path.GetDirectoryName(targetExePath) ?? Environment.CurrentDirectory;
                var backup = targetExePath + ".old";

                // убираем старый бэкап (иначе Move может упасть)
                TryDelete(backup);

                // переименовываем текущий EXE, чтобы Copy не упёрся в "файл используется"
                if (File.Exists(targetExePath))
                    File.Move(targetExePath, backup);

                // This process runs from the new executable, so its own file is what gets copied
                // over the target.
                var currentExe = Process.GetCurrentProcess().MainModule.FileName;
                try
                {
                    File.Copy(currentExe, targetExePath, overwrite: true);
                }
                catch
                {
                    // Puts the old EXE back, so a failed copy never leaves the application
                    // without one.
                    if (File.Exists(backup))
                    {
                        TryDelete(targetExePath);
                        File.Move(backup, targetExePath);
                    }
                    throw;
                }

                // удаляем бэкап
                TryDelete(backup);

                try
                {
                    // A start failure is ignored and the method still returns 0, because the file
                    // was already replaced.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = targetExePath,
                        WorkingDirectory = targetDir,
                        UseShellExecute = false
                    });
                }
                catch { }

                // чистим временный EXE
                TryDelete(currentExe);
                // Deleting the running executable fails while this process lives; the reboot mark
                // removes it later.
                ScheduleDeleteOnReboot(currentExe);

                // 0 means the file was replaced; 1 means any step up to and including the copy
                // threw.
                return 0;
            }
            catch
            {
                return 1;
            }
            finally
            {
                // в applier окно не нужно — закрываем его и приложение
                try { pw?.Close(); } catch { }
                // Runs on both outcomes, so the applier process always ends after one attempt.
                try { Application.Current?.Shutdown(); } catch { }
            }
        }

        private static bool TryOpenExclusive(string path)
        {
            try
            {
                // FileShare.None fails while any other handle is open, such as one held by the old
                // process still running.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// MoveFileEx с MOVEFILE_DELAY_UNTIL_REBOOT (0x4): помечает файл на удаление
        /// при следующей перезагрузке. Так файл, который сейчас нельзя удалить
        /// (занят системой), будет удалён при следующем рестарте.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        private static void ScheduleDeleteOnReboot(string path)
        {
            try { MoveFileEx(path, null, 0x00000004 /* MOVEFILE_DELAY_UNTIL_REBOOT */); }
            catch { }
        }
    }
}
