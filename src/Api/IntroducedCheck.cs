using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalviVik.Services;

namespace GalviVik.Api
{
    /// <summary>
    /// Дополнительная проверка: статусы кодов запрашиваются порциями до 500 шт.
    /// Возвращает множество коротких кодов, которые ЧЗ считает введёнными в оборот (INTRODUCED).
    /// </summary>
    public static class IntroducedCheck
    {
        /// <summary> Пустое множество, если кодов нет или ни один не в обороте. </summary>
        public static async Task<HashSet<string>> IntroducedAsync(
            TrueApiClient trueApi,
            GalviVik.Models.AppSettings s,
            IReadOnlyList<string> codes,
            CancellationToken ct = default)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (codes.Count == 0) return result;

            // Blank short codes are dropped and duplicates are removed, so each code is requested
            // once. For example, 1200 unique codes go out as requests of 500, 500 and 200.
            var shorts = codes.Select(CisCode.ShortCi).Where(c => c.Length > 0).Distinct().ToList();
            foreach (var chunk in shorts.Chunk(500))
            {
                var map = await CirculationService.ReadStatusesAsync(trueApi, s, chunk.ToList(), null, ct);
                foreach (var shortCi in chunk)
                {
                    // A code the service did not return, or returned as null, is treated as not
                    // introduced rather than as an error.
                    if (!map.TryGetValue(shortCi, out var info) || info == null) continue;
                    // The status is upper-cased before the ordinal compare, so "introduced" in any
                    // letter case matches.
                    if (string.Equals((info.Status ?? "").ToUpperInvariant(), "INTRODUCED", StringComparison.Ordinal))
                        result.Add(shortCi);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Нормализация номера сертификата перед запросом к TrueAPI.
    /// </summary>
    public static class CertNormalizer
    {
        /// <summary>
        /// Строка только из цифр длиной от 6 до 12 символов — внутренний индекс, а не регномер.
        /// </summary>
        public static bool LooksLikeInternalIndex(string? value)
        {
            var t = (value ?? "").Trim();
            if (t.Length == 0) return false;
            // A single non-digit, such as a dash or a space inside the number, means the value is
            // kept as a registration number.
            if (!t.All(char.IsDigit)) return false;
            var n = t.Length;
            // Digit-only strings of 6 to 12 characters count as an internal index; "12345" (5
            // digits) or a 13-digit string are kept.
            return n >= 6 && n <= 12;
        }

        /// <summary>
        /// Возвращает обрезанный номер или пустую строку, если номер пуст или выглядит как внутренний индекс.
        /// </summary>
        public static string ToUsableNumber(string? raw)
        {
            var s = (raw ?? "").Trim();
            if (s.Length == 0) return "";
            // The caller gets an empty string both for a blank input and for an internal index, so
            // it cannot tell these two cases apart.
            if (LooksLikeInternalIndex(s)) return "";
            return s;
        }
    }
}
