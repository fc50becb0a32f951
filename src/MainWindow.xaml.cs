/*
 * Drives the start window: once loaded it shows the license state, finds a reachable hub server
 * from the configured list, fills the hub list, registers this machine to get its ID and password,
 * and then offers an update. The first server that answers its health check becomes the client
 * that every later call uses; when none answers it stays null and the handlers that need it stop
 * early. The connect button asks that server for a session with a partner and opens a separate
 * remote window for it. An update is downloaded to a temporary file, checked against its SHA-256
 * when one is given, started with the running executable's path and process id, and the
 * application then shuts down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CALVEDEX.Core;
using CALVEDEX.Net;
using CALVEDEX.UI;

namespace CALVEDEX
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Relative path handed to the client's HelloAsync for the registration call.
        /// </summary>
        private const string HelloPath = "api/v1/client/hello";

        /// <summary>
        /// Ticks on the UI thread, so RefreshLicense can set the text runs directly.
        /// </summary>
        private readonly DispatcherTimer _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Set together with _api from the first healthy URL, and reused to make the long-timeout
        /// client for the update download.
        /// </summary>
        private string _masterUrl;
        private MasterHubApi _api;
        // Set while the hub list is filled, so that filling it does not send a hello of its own.
        private bool _fillingHubs;

        public MainWindow()
        {
            InitializeComponent();
            // Re-reads the license state every 2 seconds, so a change shows without user action.
            _licenseTimer.Tick += (s, e) => RefreshLicense();
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The license is shown first so it appears even when no hub server is reachable.
            RefreshLicense();
            _licenseTimer.Start();

            try
            {
                // URLs are tried in file order and the first healthy one wins; an exception from
                // the config or a health check stops the search and shows the message in the
                // status line.
                foreach (var url in AppConfig.Load().MasterHubUrls)
                {
                    var api = new MasterHubApi(url);
                    if (await api.HealthAsync(CancellationToken.None))
                    {
                        _masterUrl = url;
                        _api = api;
                        break;
                    }
                    // A client that failed its health check is disposed before the next URL is
                    // tried.
                    api.Dispose();
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Ошибка настроек: " + ex.Message;
            }

            // Also reached when the config is missing or lists no URLs.
            if (_api == null)
            {
                TxtStatus.Text = "MasterHub недоступен.";
                MessageBox.Show(this, "Не удалось связаться с MasterHub. Проверьте подключение к сети.", "CALVEDEX", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                IReadOnlyList<MasterHubApi.HubDescriptor> hubs = await _api.GetHubsAsync(CancellationToken.None);
                // Set after the await and before ItemsSource changes, because changing ItemsSource
                // and SelectedIndex raises SelectionChanged; with 3 hubs, index 0 is selected and
                // the single HelloAsync below registers with it.
                _fillingHubs = true;
                CmbHub.ItemsSource = hubs;
                // An empty list leaves nothing selected, and the hello then goes out with a null
                // hub name.
                CmbHub.SelectedIndex = hubs.Count > 0 ? 0 : -1;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Не удалось получить список хабов: " + ex.Message;
            }
            finally
            {
                _fillingHubs = false;
            }

            await HelloAsync();
            await CheckUpdateAsync();
        }

        /// <summary>
        /// A user's choice of hub registers again, and the new ID and password replace the shown
        /// ones.
        /// </summary>
        private async void CmbHub_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_fillingHubs || _api == null) return;
            await HelloAsync();
        }

        /// <summary>
        /// On failure the previous ID and password stay on screen, and the status line and a
        /// message box tell the user.
        /// </summary>
        private async Task HelloAsync()
        {
            try
            {
                var hub = (CmbHub.SelectedItem as MasterHubApi.HubDescriptor)?.Name;
                string hwInfo = Environment.MachineName + " / " + RuntimeInformation.OSDescription;
                var hello = await _api.HelloAsync(HelloPath, hwInfo, hub, LocalIPv4Addresses(), CancellationToken.None);
                TxtMyId.Text = hello.ClientId;
                TxtMyPassword.Text = hello.Password;
                TxtStatus.Text = "Готов к подключению. Хаб: " + hello.HubName;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Регистрация на MasterHub не удалась.";
                MessageBox.Show(this, "Регистрация на MasterHub не удалась:\n\n" + ex.Message, "CALVEDEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Unique non-loopback IPv4 addresses of this host as strings; any resolution error gives
        /// an empty list, so the hello is still sent.
        /// </summary>
        private static List<string> LocalIPv4Addresses()
        {
            try
            {
                return Dns.GetHostAddresses(Dns.GetHostName())
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                    .Select(a => a.ToString())
                    .Distinct()
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // All spaces are stripped, so "123 456 789" becomes "123456789".
            string partnerId = (TxtPartnerId.Text ?? "").Replace(" ", "").Trim();
            string password = (TxtPartnerPassword.Password ?? "").Trim();
            if (partnerId.Length == 0 || password.Length == 0)
            {
                MessageBox.Show(this, "Введите ID и пароль партнёра.", "CALVEDEX", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_api == null)
            {
                MessageBox.Show(this, "Нет связи с MasterHub.", "CALVEDEX", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabled for the whole request, so a second click cannot start a second connect;
            // finally enables it again on every path.
            BtnConnect.IsEnabled = false;
            try
            {
                var resp = await _api.MasterConnectAsync(partnerId, password, CancellationToken.None);
                // A null response means the server refused the partner ID and password.
                if (resp == null)
                {
                    MessageBox.Show(this, "Подключение отклонено: неверный ID или пароль, либо партнёр не в сети.", "CALVEDEX", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Each successful connect gets its own window and view model, so several sessions
                // can be open at once.
                new RemoteDesktopWindow(new RemoteDesktopViewModel(resp)).Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Ошибка подключения:\n\n" + ex.Message, "CALVEDEX", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnConnect.IsEnabled = true;
            }
        }

        private void RefreshLicense()
        {
            var st = LicenseManager.GetState();
            RunLicenseStatus.Text = st.StatusText;
            // The expiry is shown in local time as day.month.year, or "-" when there is none.
            RunLicenseExpiry.Text = st.ExpiryUtc.HasValue ? st.ExpiryUtc.Value.ToLocalTime().ToString("dd.MM.yyyy") : "-";
        }

        private void BtnLicense_Click(object sender, RoutedEventArgs e)
        {
            new LicenseWindow { Owner = this }.ShowDialog();
            // ShowDialog returns only when the license window closes, so the refresh sees whatever
            // it changed.
            RefreshLicense();
        }

        private async Task CheckUpdateAsync()
        {
            var info = await _api.GetUpdateInfoAsync(CancellationToken.None);
            Version local = Assembly.GetExecutingAssembly().GetName().Version;
            if (info == null || !Version.TryParse(info.Version, out var remote) || remote <= local) return;

            if (MessageBox.Show(this, $"Доступна новая версия {remote} (установлена {local}). Обновить сейчас?",
                    "Обновление", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // A new GUID in the name keeps each download in its own temporary file.
            string tmp = Path.Combine(Path.GetTempPath(), "CALVEDEX_update_" + Guid.NewGuid().ToString("N") + ".exe");
            var pw = new UpdateProgressWindow { Owner = this };
            pw.SetText("Загрузка обновления " + remote, "");
            pw.SetIndeterminate(true);
            pw.Show();

            bool ok;
            try
            {
                // The package can take far longer than the API's short default timeout.
                using (var api = new MasterHubApi(_masterUrl, TimeSpan.FromMinutes(30)))
                {
                    // The callback is marshalled to the UI thread; with 524288 of 1048576 bytes
                    // the bar shows 50 and the text "512 КБ из 1024 КБ".
                    ok = await api.DownloadUpdatePackageAsync(tmp, (got, total) => Dispatcher.Invoke(() =>
                    {
                        if (total > 0) pw.SetProgress(got * 100.0 / total);
                        pw.SetText("Загрузка обновления " + remote, total > 0 ? $"{got / 1024} КБ из {total / 1024} КБ" : $"{got / 1024} КБ");
                    }), CancellationToken.None);
                }

                // The hash is checked only when the server gave one; the uppercase hex digest is
                // compared without case against the trimmed value, and a mismatch deletes the
                // file.
                if (ok && !string.IsNullOrWhiteSpace(info.Sha256))
                {
                    using (var fs = File.OpenRead(tmp))
                        ok = string.Equals(Convert.ToHexString(SHA256.HashData(fs)), info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
                    if (!ok) File.Delete(tmp);
                }
            }
            catch (Exception ex)
            {
                // Any download or hashing exception is traced and handled like a failed check.
                Trace.WriteLine("Update download failed: " + ex);
                ok = false;
            }
            finally
            {
                // The progress window closes on every path, before the result is shown.
                pw.Close();
            }

            if (!ok)
            {
                MessageBox.Show(this, "Не удалось загрузить обновление или контрольная сумма не совпала.", "Обновление", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The downloaded file starts directly, not through the shell, with --apply-update,
                // the quoted path of the running executable and its process id.
                Process.Start(new ProcessStartInfo
                {
                    FileName = tmp,
                    Arguments = $"--apply-update \"{Environment.ProcessPath}\" {Environment.ProcessId}",
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось запустить обновление:\n\n" + ex.Message, "Обновление", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Reached only once the update process has started; a start failure returns above and
            // the application stays open.
            Application.Current.Shutdown();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            _licenseTimer.Stop();
            // Null when no hub server answered during loading.
            _api?.Dispose();
            // App runs with OnExplicitShutdown, so the main window ends the process itself.
            Application.Current.Shutdown();
        }
    }
}
