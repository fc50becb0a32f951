using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Globalization;

namespace CALVEDEX.Core
{
    /// <summary>
    /// Управляет локальным состоянием лицензии CALVEDEX.
    ///
    /// ВАЖНО: источник правды (сервер) — MasterHub.
    /// Клиент НИКОГДА не принимает решение "активна/неактивна" сам,
    /// он спрашивает сервер и подтягивает expires_at (если есть).
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Sync guards _lastState, _lastCheckUtc and _verifyInProgress, which are always read and
        /// written together.
        /// </summary>
        private static readonly object Sync = new object();

        // Локальная ТОЛЬКО сырая строка ключа:
        // никаких дат/флагов/подписей НЕ храним — всё решает сервер.
        private static readonly string LicensePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALVEDEX", "license.key");

        /// <summary>
        /// MinValue lets the first GetState with a key skip the 2-second debounce.
        /// </summary>
        private static DateTime _lastCheckUtc = DateTime.MinValue;

        /// <summary>
        /// Keeps at most one BackgroundVerify queued; it is cleared only in that method's finally
        /// block.
        /// </summary>
        private static bool _verifyInProgress;

        // Кэш последнего известного состояния (чтобы UI не "моргал" серым)
        private static StateInfo _lastState = new StateInfo
        {
            StatusText = "Не активна",
            ExpiryUtc = null,
            LicenseKey = null,
            IsValid = false
        };

        /// <summary>
        /// Событие: состояние лицензии изменилось (проверка завершена / ключ обновлён).
        /// Подписчики получают КОПИЮ StateInfo — мутировать её безопасно.
        /// ⚠ Обработчик зачастую вызывается НЕ в UI-потоке (фоновая проверка) —
        /// делайте Dispatcher.Invoke при обновлении WPF-контролов.
        /// </summary>
        public static event Action<StateInfo> StateChanged;

        private static void RaiseStateChanged(StateInfo st)
        {
            // Subscribers get a copy, so they cannot change the cache; a throwing handler is
            // swallowed so it cannot break verification.
            try { StateChanged?.Invoke(Clone(st)); } catch { }
        }

        /// <summary>
        /// Состояние лицензии (главное окно вызывает периодически).
        /// Логика: локальный ключ есть -> мгновенно возвращаем кэш; параллельно
        /// запускаем фоновую проверку на активность (локальная дата срока НЕ проверяется).
        /// </summary>
        public static StateInfo GetState()
        {
            string key;
            lock (Sync)
            {
                // The file is read on every call, so a key deleted or replaced outside the app is
                // noticed on the next call.
                key = LoadLocalKey();
                if (string.IsNullOrWhiteSpace(key))
                {
                    _lastState = new StateInfo
                    {
                        StatusText = "Не активна",
                        ExpiryUtc = null,
                        LicenseKey = null,
                        IsValid = false
                    };
                    // Resets the debounce clock, so a key appearing within 2 s is still answered
                    // from this cached inactive state.
                    _lastCheckUtc = DateTime.UtcNow;
                    Trace.WriteLine("License: not found");
                    return Clone(_lastState);
                }

                // Дебаунс: не спамим MasterHub сильно (UI может дергать часто)
                if ((DateTime.UtcNow - _lastCheckUtc).TotalSeconds < 2 && _lastState != null)
                    return Clone(_lastState);
                // While a check runs, no second one is queued; "Проверка..." is written only into
                // the returned copy, never into the cache.
                if (_verifyInProgress)
                {
                    var cur = Clone(_lastState);
                    if (cur != null && cur.LicenseKey == key && !cur.IsValid)
                        cur.StatusText = "Проверка...";
                    return cur ?? new StateInfo { StatusText = "Проверка...", ExpiryUtc = null, LicenseKey = key, IsValid = false };
                }

                // Запускаем фоновую проверку, мгновенно отвечаем кэшом (чтобы UI не "моргал" серым/зелёным)
                _verifyInProgress = true;
                // The cache is reset only when the key on disk differs, so re-checking the same
                // key keeps showing the previous result until the server answers.
                if (_lastState == null || !string.Equals(_lastState.LicenseKey, key, StringComparison.Ordinal))
                {
                    _lastState = new StateInfo
                    {
                        StatusText = "Проверка...",
                        ExpiryUtc = null,
                        LicenseKey = key,
                        IsValid = false
                    };
                }

                // Verification runs on a pool thread, so GetState never blocks on the network.
                ThreadPool.QueueUserWorkItem(_ => BackgroundVerify(key));
                return Clone(_lastState);
            }
        }

        /// <summary>
        /// Пользователь вводит ключ -> сначала проверяем на сервере, и только при успехе сохраняем локально.
        /// Клиент проверяет только формат ключа (TryDecode: длина + алфавит).
        /// </summary>
        public static bool SaveKey(string licenseText)
        {
            // null is treated as empty, which TryDecode then rejects.
            if (licenseText == null) licenseText = "";
            string key = licenseText.Trim();

            // The trimmed key, not the normalized one, is sent to the server and saved, so dashes
            // and case stay as entered.
            if (!LicenseKeyV1.TryDecode(key, out _, out _))
            {
                Trace.WriteLine("License SaveKey: invalid format");
                return false;
            }

            // 1) Сразу верифицируем на сервере (Activate flow). Если не принят — НЕ сохраняем.
            var active = VerifyWithMasterHub(key, timeoutMs: 3000);

            // The server result replaces the cache even when rejected, so the UI shows the
            // rejection reason.
            lock (Sync)
            {
                _lastState = active;
                try { RaiseStateChanged(_lastState); } catch { }
                _lastCheckUtc = DateTime.UtcNow;
            }

            // Only a server-accepted key reaches disk; on rejection any earlier key file is left
            // as it was.
            if (!active.IsValid)
            {
                Trace.WriteLine("License SaveKey: rejected by MasterHub (" + active.StatusText + ")");
                return false;
            }

            // 2) Сохраняем только если key принят сервером
            try
            {
                var dir = Path.GetDirectoryName(LicensePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Overwrites any earlier key; the file holds only the raw key text.
                File.WriteAllText(LicensePath, key, Encoding.UTF8);
                Trace.WriteLine($"License saved (server-validated), expires: {active.ExpiryUtc?.ToString("u") ?? "-"}");
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("License SaveKey failed: " + ex);
                return false;
            }
        }

        public static bool Clear()
        {
            lock (Sync)
            {
                try
                {
                    // File removal and cache reset share the lock, so GetState sees either the old
                    // key and state or neither.
                    if (File.Exists(LicensePath))
                        File.Delete(LicensePath);

                    _lastState = new StateInfo
                    {
                        StatusText = "Не активна",
                        ExpiryUtc = null,
                        LicenseKey = null,
                        IsValid = false
                    };
                    _lastCheckUtc = DateTime.UtcNow;
                    Trace.WriteLine("License cleared");
                    return true;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("License Clear failed: " + ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Фоновая проверка на активность через MasterHub.
        /// Локальный срок лицензии НЕ сверяется —
        /// лицензия действует, пока сервер говорит, что активна.
        /// Бессрочные ключи: "expires_at": null -> StatusText "Активна", ExpiryUtc=null.
        /// Сеть недоступна -> серый ("Не активна"), при следующем тике — повтор
        /// (дебаунс 2 с обеспечивается снаружи).
        /// </summary>
        private static void BackgroundVerify(string key)
        {
            try
            {
                // 1200 ms per endpoint, against 3000 ms in SaveKey; with three endpoints that all
                // time out, this takes about 3.6 s.
                var active = VerifyWithMasterHub(key, timeoutMs: 1200);

                lock (Sync)
                {
                    _lastState = active;
                    try { RaiseStateChanged(_lastState); } catch { }
                    _lastCheckUtc = DateTime.UtcNow;
                }
                RaiseStateChanged(active);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("License background verify failed: " + ex);
                lock (Sync)
                {
                    _lastState = new StateInfo
                    {
                        StatusText = "Не активна (ошибка проверки)",
                        ExpiryUtc = null,
                        LicenseKey = key,
                        IsValid = false
                    };
                    _lastCheckUtc = DateTime.UtcNow;
                }
                try { RaiseStateChanged(_lastState); } catch { }
            }
            finally
            {
                lock (Sync)
                {
                    // Cleared on every path; if it stayed set, GetState would only ever return the
                    // cache and never check again.
                    _verifyInProgress = false;
                }
            }
        }

        private static string LoadLocalKey()
        {
            try
            {
                if (!File.Exists(LicensePath)) return "";
                var t = File.ReadAllText(LicensePath, Encoding.UTF8);
                // Trimmed so a trailing newline in the file does not make the key differ from the
                // cached LicenseKey.
                return (t ?? "").Trim();
            }
            catch { return ""; }
        }

        private static StateInfo VerifyWithMasterHub(string key, int timeoutMs)
        {
            // Starts inactive; every path that does not reach an "active" answer returns it as
            // inactive.
            var st = new StateInfo { StatusText = "Не активна", ExpiryUtc = null, LicenseKey = key, IsValid = false };
            try
            {
                var cfg = AppConfig.Load();
                Exception lastEx = null;
                // Endpoints are tried in order; the first one that answers decides, active or not.
                // A null response or an exception moves on to the next.
                foreach (var baseUrl in cfg.MasterHubUrls)
                {
                    try
                    {
                        // Health and verify share one token, so timeoutMs caps both calls together
                        // for this endpoint.
                        using (var api = new Net.MasterHubApi(baseUrl, TimeSpan.FromMilliseconds(timeoutMs)))
                        using (var cts = new CancellationTokenSource(timeoutMs))
                        {
                            // быстрый health — чтобы не ждать, если endpoint мёртв.
                            if (!api.HealthAsync(cts.Token).GetAwaiter().GetResult())
                                throw new InvalidOperationException("health failed");

                            var resp = api.VerifyLicenseAsync(key, cts.Token).GetAwaiter().GetResult();
                            if (resp == null) { lastEx = new InvalidOperationException("no response"); continue; }

                            if (!resp.Active)
                            {
                                st.IsValid = false;
                                st.StatusText = resp.Reason == "expired" ? "Не активна (истекла)" : "Не активна";
                                Trace.WriteLine($"License verify: inactive, reason={resp.Reason}");
                                // серый (истёкшая); срок оставляем для информации
                                if (!string.IsNullOrWhiteSpace(resp.ExpiresAtUtc) &&
                                    DateTime.TryParse(resp.ExpiresAtUtc, CultureInfo.InvariantCulture,
                                        DateTimeStyles.RoundtripKind, out var parsedExp))
                                {
                                    // The time of day is dropped; ExpiryUtc holds midnight of the
                                    // expiry day, marked as UTC.
                                    st.ExpiryUtc = DateTime.SpecifyKind(parsedExp, DateTimeKind.Utc).Date;
                                }
                                return st;
                            }

                            st.IsValid = true;
                            st.StatusText = "Активна";
                            // A missing or unparseable expires_at leaves ExpiryUtc null, which is
                            // shown as an active key with no expiry.
                            if (!string.IsNullOrWhiteSpace(resp.ExpiresAtUtc) &&
                                DateTime.TryParse(resp.ExpiresAtUtc, CultureInfo.InvariantCulture,
                                    DateTimeStyles.RoundtripKind, out var parsedExp2))
                            {
                                st.ExpiryUtc = DateTime.SpecifyKind(parsedExp2, DateTimeKind.Utc).Date;
                            }
                            Trace.WriteLine($"License verify: ACTIVE, expires={st.ExpiryUtc?.ToString("u") ?? "-"}");
                            return st;
                        }
                    }
                    catch (Exception ex)
                    {
                        lastEx = ex;
                        continue;
                    }
                }

                // не удалось связаться с сервером -> серый сразу (без локальной даты как бонуса)
                st.StatusText = "Не активна (нет связи с MasterHub)";
                st.IsValid = false;
                Trace.WriteLine($"License verify: failed on all endpoints. {lastEx?.Message ?? "-"}");
                return st;
            }
            catch (Exception ex)
            {
                // сервер недоступен/ошибка -> серый ("Не активна")
                st.StatusText = "Не активна (ошибка связи с MasterHub)";
                st.IsValid = false;
                Trace.WriteLine("License verify failed: " + ex);
                return st;
            }
        }

        /// <summary>
        /// Returns null for null; a field-by-field copy is enough because all four fields are
        /// strings, DateTime? or bool.
        /// </summary>
        private static StateInfo Clone(StateInfo s)
        {
            if (s == null) return null;
            return new StateInfo
            {
                StatusText = s.StatusText,
                ExpiryUtc = s.ExpiryUtc,
                LicenseKey = s.LicenseKey,
                IsValid = s.IsValid
            };
        }


        /// <summary>
        /// IsValid is set to true only from a server answer with Active set.
        /// </summary>
        public sealed class StateInfo
        {
            public string StatusText { get; set; }
            public DateTime? ExpiryUtc { get; set; }
            public string LicenseKey { get; set; }
            public bool IsValid { get; set; }
        }
    }
}
