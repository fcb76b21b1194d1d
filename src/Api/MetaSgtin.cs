using System.Text.Json.Serialization;
using System.Collections.Generic;
using System;
using System.Text.Json;

namespace GalviVik.Api
{
    /// <summary>
    /// Набор кодов и итоговый статус их проверки.
    /// </summary>
    public sealed class MetaSgtin
    {
        /// <summary> Коды маркировки. </summary>
        public List<string> Codes { get; } = new();
        /// <summary> Сырой код статуса (например pending, sgtinApplied). Для UI — <see cref="DecisionRu"/>. </summary>
        public string Decision { get; set; } = "";

        /// <summary> Итоговый класс статуса: green / wait / noverify / red. </summary>
        public static string Classify(string decision)
        {
            // Null and whitespace-only input both end up as "noverify", the same as an unknown
            // non-sgtin status.
            var d = (decision ?? "").Trim();
            if (d.Length == 0) return "noverify";
            // Matching is case-insensitive, so "SgtinApplied" and "sgtinapplied" land in the same
            // class.
            switch (d.ToLowerInvariant())
            {
                case "sgtinintroduced":
                case "sgtinsoldb2b":
                    return "green";
                case "filled":
                case "optional":
                case "deadlineexceeded":
                    return "noverify";
                case "pending":
                case "required":
                    return "wait";
                case "sgtinwrittenoff":
                case "sgtinemitted":
                case "sgtinapplied":
                case "sgtinretired":
                case "sgtininvalidformat":
                case "sgtindisaggregated":
                case "sgtinnogs":
                case "sgtinhasinvalidsymbols":
                case "sgtinhasnonlatinsymbols":
                case "sgtininvalidpattern":
                case "sgtindisaggregation":
                case "sgtinappliednotpaid":
                case "sgtinnotfound":
                case "sgtinwithdrawn":
                    return "red";
                // Any status not listed here but starting with "sgtin" counts as an error, so new
                // sgtin statuses show red until someone classifies them.
                default:
                    // Неизвестный статус с префиксом sgtin помечаем как red, остальные — как noverify.
                    if (!d.StartsWith("sgtin", StringComparison.OrdinalIgnoreCase)) return "noverify";
                    return "red";
            }
        }

        /// <summary> Человеко‑читаемая строка итога по <see cref="Decision"/>. </summary>
        public string DecisionRu
        {
            get
            {
                // This check runs before Classify, so an empty Decision gets its own message and
                // never shows as "без проверки ВБ ()".
                if (Decision.Length == 0) return "статус проверки ВБ не пришёл";
                switch (Classify(Decision))
                {
                    case "green":
                        return "готово (" + Decision + ")";
                    case "noverify":
                        return "без проверки ВБ (" + Decision + ") — нужно подтверждение ЧЗ";
                    case "wait":
                        return "в процессе (" + Decision + ")";
                    case "red":
                        return "ошибка (" + Decision + ")";
                    // Classify only ever returns the four classes above, so this branch is never
                    // reached.
                    default:
                        return Decision;
                }
            }
        }
    }
}
