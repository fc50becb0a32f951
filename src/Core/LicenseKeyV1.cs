using System;
using System.Text;

namespace CALVEDEX.Core
{
    /// <summary>
    /// Лицензионный ключ CALVEDEX (формат v1, 18 символов).
    /// Клиент проверяет только формат ключа (длина и алфавит);
    /// подпись, срок и отзыв проверяет сервер.
    /// </summary>
    public static class LicenseKeyV1
    {
        /// <summary>
        /// Проверяет формат ключа: после нормализации (удаление '-', пробелов,
        /// переводов строк, приведение к upper) ровно 18 символов A-Z / 0-9.
        /// userId и expiryUtc не заполняются.
        /// </summary>
        public static bool TryDecode(string licenseKey, out string userId, out DateTime expiryUtc)
        {
            // The out values are always these defaults, even on success; callers must not read
            // meaning from them.
            userId = "";
            expiryUtc = DateTime.MinValue;

            if (string.IsNullOrWhiteSpace(licenseKey))
                return false;

            // Нормализация: удаляем дефисы/пробелы, приводим к верхнему регистру.
            string clean = Normalize(licenseKey);
            // Length is counted after normalization, so dashes, spaces and line breaks entered by
            // the user do not count towards the 18.
            if (clean.Length != 18) return false;

            for (int i = 0; i < clean.Length; i++)
            {
                char c = clean[i];
                // Only ASCII A-Z and 0-9 pass; lowercase was already folded to upper, so "ab12"
                // counts as "AB12", while non-ASCII letters fail.
                if (!(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9'))
                    return false;
            }

            // Криптографическая проверка выполняется сервером
            // в MasterHubApi.VerifyLicenseAsync. Клиент лишь проверяет формат
            // (длина 18, алфавит); окончательное решение принимает сервер.
            return true;
        }

        /// <summary>Удаляет форматирующие символы и приводит к верхнему регистру.</summary>
        public static string Normalize(string key)
        {
            // key must not be null; TryDecode rejects null and blank input before calling this.
            var sb = new StringBuilder(key.Length);
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                // Only dash, space, tab, CR and LF are removed; any other separator stays and then
                // fails the alphabet check.
                if (c == '-' || c == ' ' || c == '\t' || c == '\r' || c == '\n') continue;
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }
    }
}
