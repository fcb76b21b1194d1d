/*
 * Fetches product cards and permit-document records from the NK service over HTTP and turns the
 * JSON replies into flat NkCard and NkDoc objects. GetCardAsync and GetDocByGtinAsync build the
 * URL and body and send through SendAsync, which adds a bearer token from TrueApiClient. SendAsync
 * also spaces calls apart, renews the token once on 401 and waits and retries on 429. The parsers
 * pull fields with the lenient Str and Bool helpers, so missing or wrongly typed fields become
 * empty strings or false. Any parse exception becomes a logged warning and a null result.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik.Api
{
    /// <summary>Узлы НК: карточка товара, набор/комплект, разрешительная документация.
    /// Базовый адрес — NkApiBase в настройках. Авторизация — токен из TrueApiClient.
    /// Набор/комплект — признак is_kit/is_set + состав из set_gtins карточки.</summary>
    public sealed class NkClient : IDisposable
    {
        /// <summary>
        /// Each instance owns its own HttpClient, and Dispose releases it.
        /// </summary>
        private readonly HttpClient _http = CreateClient();
        private readonly TrueApiClient _auth;
        // Число повторов при HTTP 429 (лимит запросов).
        private const int MaxRateLimitRetries = 5;
        // Пауза между запросами, чтобы не ловить 429.
        private const int RequestGapMs = 250;
        /// <summary>
        /// Set after the first send so that only the first request skips the RequestGapMs pause.
        /// </summary>
        private bool _sentOnce;

        private static HttpClient CreateClient()
        {
            // Таймаут 60 с.
            return ZendetroHttp.Create(TimeSpan.FromSeconds(60));
        }

        /// <summary>
        /// The token source is shared, not owned: Dispose does not touch it.
        /// </summary>
        public NkClient(TrueApiClient auth)
        {
            _auth = auth;
        }

        /// <summary>
        /// Returns the final response even when it is still 401 or 429, and callers must check the
        /// status and dispose it. The content is passed as a factory because every attempt builds a
        /// new HttpRequestMessage, and each one needs its own content instance.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url,
                                                          AppSettings s, CancellationToken ct,
                                                          Func<HttpContent>? contentFactory = null)
        {
            // Fetches the token on every attempt, so a retry after InvalidateToken picks up a
            // fresh one.
            async Task<HttpResponseMessage> SendOnceAsync()
            {
                var token = await _auth.GetTokenAsync(s, ct);
                var req = new HttpRequestMessage(method, url);
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                if (contentFactory != null) req.Content = contentFactory();
                return await _http.SendAsync(req, ct);
            }

            // Пауза между запросами, чтобы не ловить 429. При HTTP 401 — освежить токен
            // и повторить один раз.
            if (_sentOnce)
            {
                await Task.Delay(RequestGapMs, ct);
            }
            _sentOnce = true;
            var resp = await SendOnceAsync();
            // The 401 retry happens once only; if the second answer is 429, it still goes through
            // the rate-limit loop below.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                Logger.Warn("НК: 401 — токен недействителен, переполучаем и повторяем запрос.");
                // The previous response is disposed before the variable is overwritten, so its
                // connection is freed.
                resp.Dispose();
                _auth.InvalidateToken();
                resp = await SendOnceAsync();
            }
            // 429 — ждём (Retry-After или 2·попытка секунд) и повторяем.
            for (var attempt = 1; attempt <= MaxRateLimitRetries
                                  && resp.StatusCode == HttpStatusCode.TooManyRequests; attempt++)
            {
                // Without a usable Retry-After header the waits are 2, 4, 6, 8 and 10 s, so up to
                // 30 s in total across the five retries.
                var wait = RetryAfterSeconds(resp) ?? (2 * attempt);
                Logger.Warn($"НК: 429 (лимит запросов) — жду {wait:0.#} с и повторяю " +
                            $"(попытка {attempt}/{MaxRateLimitRetries}).");
                resp.Dispose();
                await Task.Delay(TimeSpan.FromSeconds(wait), ct);
                resp = await SendOnceAsync();
            }
            // After the loop only the status tells exhaustion apart from success; the 429 response
            // is still returned.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                Logger.Err($"НК: 429 так и не отпустил после {MaxRateLimitRetries} повторов — " +
                           $"данные по этому запросу не получены.");
            return resp;
        }

        /// <summary>Секунды из заголовка Retry-After (delta или HTTP-date), ограниченные 1..120 с;
        /// null — заголовка нет/не разобрать.</summary>
        private static double? RetryAfterSeconds(HttpResponseMessage resp)
        {
            var ra = resp.Headers.RetryAfter;
            if (ra == null) return null;
            // Clamping keeps the delay between 1 and 120 s: a delta of 0.3 s becomes 1 s and 300 s
            // becomes 120 s.
            if (ra.Delta.HasValue) return Math.Clamp(ra.Delta.Value.TotalSeconds, 1, 120);
            // A date already in the past gives a negative difference, which the clamp raises to 1
            // s.
            if (ra.Date.HasValue) return Math.Clamp((ra.Date.Value - DateTimeOffset.UtcNow).TotalSeconds, 1, 120);
            return null;
        }

        /// <summary>Номер требования НК (attr_id) → doc_type Честного знака: 23561 — сертификат
        /// соответствия, 23765 — сертификат государственной регистрации, иначе декларация о
        /// соответствии.</summary>
        private static string MapDocType(long attrId) => attrId switch
        {
            23561 => "CONFORMITY_CERTIFICATE",
            23765 => "STATE_REGISTRATION_CERTIFICATE",
            _ => "CONFORMITY_DECLARATION"
        };

        /// <summary>Счётчик неуспешных ответов НК.</summary>
        public int RequestFailures { get; private set; }

        /// <summary>Карточка товара по GTIN (feed-product v3).</summary>
        public async Task<NkCard?> GetCardAsync(AppSettings s, string gtin, CancellationToken ct = default)
        {
            // TrimEnd stops a base ending in "/" from producing "//v3". The GTIN is URL-escaped
            // because it goes into the query string.
            var url = s.NkApiBase.TrimEnd('/') + "/v3/feed-product?gtin=" + Uri.EscapeDataString(gtin);
            using var resp = await SendAsync(HttpMethod.Get, url, s, ct);
            // The body is read before the status check, but on failure it is only discarded.
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Counts every non-success status, including a 429 that outlasted the retries.
                // Parse failures are not counted here.
                RequestFailures++;
                Logger.Warn($"НК: карточка {gtin} — HTTP {(int)resp.StatusCode}");
                return null;
            }
            return ParseCard(gtin, body);
        }

        /// <summary>Разрешительная документация по GTIN (rd-info-by-gtin v4).</summary>
        public async Task<NkDoc?> GetDocByGtinAsync(AppSettings s, string gtin, CancellationToken ct = default)
        {
            var url = s.NkApiBase.TrimEnd('/') + "/v4/rd-info-by-gtin";
            // The body is built by hand, so JsonEscape keeps quotes, backslashes and control
            // characters in the GTIN from breaking the JSON.
            var body = "{\"gtin\":\"" + JsonEscape(gtin) + "\"}";
            using var resp = await SendAsync(HttpMethod.Post, url, s, ct,
                () => new StringContent(body, Encoding.UTF8, "application/json"));
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                RequestFailures++;
                Logger.Warn($"НК: РД по {gtin} — HTTP {(int)resp.StatusCode}");
                return null;
            }
            return ParseDoc(gtin, text);
        }

        internal static NkCard? ParseCard(string gtin, string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A reply without "result" gives null, not an exception.
                if (!root.TryGetProperty("result", out var result)) return null;
                // The item may come from three shapes: a "result" array (first element), a
                // "result" object with a "goods" array (its first element), or the "result" object
                // itself.
                JsonElement good = default;
                var found = false;
                if (result.ValueKind == JsonValueKind.Array)
                {
                    foreach (var g in result.EnumerateArray()) { good = g; found = true; break; }
                }
                else if (result.ValueKind == JsonValueKind.Object)
                {
                    if (result.TryGetProperty("goods", out var goods) && goods.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var g in goods.EnumerateArray()) { good = g; found = true; break; }
                    }
                    else
                    {
                        good = result; found = true;
                    }
                }
                // An empty array leaves found false, and a non-object first element is rejected
                // too.
                if (!found || good.ValueKind != JsonValueKind.Object) return null;

                var card = new NkCard
                {
                    Gtin = gtin,
                    Name = Str(good, "good_name"),
                    ProducerInn = Str(good, "producer_inn"),
                    ProducerName = Str(good, "producer_name"),
                    Status = Str(good, "good_status"),
                    IsKit = Bool(good, "is_kit"),
                    IsSet = Bool(good, "is_set"),
                    SetComposition = ParseSetGtins(good)
                };

                // good_attrs: ТН ВЭД (attr_id 13933) и разрешительная документация.
                // Из документов берём attr_value С САМЫМ ВЫСОКИМ attr_id (не первый попавшийся).
                var docBestAttr = 0L;
                // The attribute loop fills the TN VED code and the document fields only; other
                // attr_ids are ignored.
                if (good.TryGetProperty("good_attrs", out var attrs) && attrs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var a in attrs.EnumerateArray())
                    {
                        if (a.ValueKind != JsonValueKind.Object) continue;
                        // A missing or non-numeric attr_id becomes 0 and matches nothing. A
                        // fractional number makes GetInt64 throw, and the outer catch then drops
                        // the whole card.
                        var attrId = a.TryGetProperty("attr_id", out var aidEl) && aidEl.ValueKind == JsonValueKind.Number
                            ? aidEl.GetInt64() : 0L;
                        var value = Str(a, "attr_value").Trim();
                        // Only the first non-blank or blank 13933 value is kept: once Tnved is
                        // non-empty, later 13933 entries are skipped.
                        if (attrId == 13933 && card.Tnved.Length == 0)
                        {
                            card.Tnved = value;
                        }
                        else if ((attrId == 23557 || attrId == 23561 || attrId == 23765) && value.Length > 0 && attrId > docBestAttr)
                        {
                            // Because attrId must exceed docBestAttr, the order of attributes does
                            // not matter. If 23557 and 23561 both have values, 23561 wins and
                            // DocType becomes CONFORMITY_CERTIFICATE. 23557 falls to MapDocType's
                            // default, so it maps to a declaration.
                            docBestAttr = attrId;
                            card.DocType = MapDocType(attrId);
                            // A stored value such as "N1:::D1" yields DocNumber "N1" and DocDate
                            // "D1".
                            SplitDoc(value, out var num, out var dat);
                            card.DocNumber = num;
                            card.DocDate = dat;
                        }
                    }
                }
                return card;
            }
            catch (Exception ex)
            {
                Logger.Warn($"НК: разбор карточки {gtin} — {ex.Message}");
                return null;
            }
        }

        internal static NkDoc? ParseDoc(string gtin, string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Unlike ParseCard, only the "result.documents" array shape is accepted.
                if (!doc.RootElement.TryGetProperty("result", out var result)) return null;
                if (!result.TryGetProperty("documents", out var docs) || docs.ValueKind != JsonValueKind.Array)
                    return null;
                foreach (var d in docs.EnumerateArray())
                {
                    if (d.ValueKind != JsonValueKind.Object) continue;
                    // A missing attr_id gives 0, which MapDocType maps to CONFORMITY_DECLARATION.
                    var attrId = d.TryGetProperty("attr_id", out var aidEl) && aidEl.ValueKind == JsonValueKind.Number
                        ? aidEl.GetInt64() : 0L;
                    var number = Str(d, "number").Trim();
                    // Entries with a blank number are skipped; the first entry with a number is
                    // returned, and any later ones are ignored.
                    if (number.Length == 0) continue;
                    return new NkDoc
                    {
                        Gtin = gtin,
                        DocType = MapDocType(attrId),
                        Number = number,
                        Date = Str(d, "from_date").Trim(),
                        DateTo = Str(d, "to_date").Trim(),
                        Status = Str(d, "status").Trim(),
                        Tnved = Str(d, "product_tnved").Trim()
                    };
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Warn($"НК: разбор РД {gtin} — {ex.Message}");
                return null;
            }
        }

        private static void SplitDoc(string raw, out string number, out string date)
        {
            // Without ":::" the whole trimmed string is the number and the date stays empty.
            number = raw.Trim();
            date = "";
            // Only the first ":::" splits the string, so "A:::B:::C" gives number "A" and date
            // "B:::C".
            var idx = raw.IndexOf(":::", StringComparison.Ordinal);
            if (idx < 0) return;
            number = raw.Substring(0, idx).Trim();
            date = raw.Substring(idx + 3).Trim();
        }

        /// <summary>
        /// Returns "" for a missing field, for null and for non-string values, so callers can call
        /// Trim and Length without null checks.
        /// </summary>
        private static string Str(JsonElement obj, string name) =>
            obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";

        /// <summary>
        /// Only JSON true and false count; a string "true" or the number 1 gives false.
        /// </summary>
        private static bool Bool(JsonElement obj, string name)
        {
            if (obj.TryGetProperty(name, out var v) &&
                (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False))
                return v.GetBoolean();
            return false;
        }

        /// <summary>Признак «набор» — состав из set_gtins
        /// (например "04603815530053×2"), с количеством, если оно больше 1.</summary>
        internal static string ParseSetGtins(JsonElement good)
        {
            // A missing or non-array set_gtins gives "", which is how a non-set card is told
            // apart.
            if (!good.TryGetProperty("set_gtins", out var setEl) || setEl.ValueKind != JsonValueKind.Array)
                return "";
            var parts = new System.Collections.Generic.List<string>();
            foreach (var item in setEl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var gtin = Str(item, "gtin").Trim();
                if (gtin.Length == 0) continue;
                // A missing quantity defaults to 1. A non-integer number makes GetInt32 throw,
                // which inside ParseCard drops the whole card.
                var qty = item.TryGetProperty("quantity", out var qEl) && qEl.ValueKind == JsonValueKind.Number
                    ? qEl.GetInt32() : 1;
                // Items [{gtin:"A",quantity:2},{gtin:"B"}] give "A×2, B". A quantity of 0 or less
                // is also written without a suffix.
                parts.Add(qty > 1 ? $"{gtin}×{qty}" : gtin);
            }
            return string.Join(", ", parts);
        }

        private static string JsonEscape(string s)
        {
            // The extra capacity of 8 leaves room for a few escape sequences before the builder
            // has to grow.
            var sb = new StringBuilder(s.Length + 8);
            foreach (var ch in s)
            {
                if (ch == '"' || ch == '\\') { sb.Append('\\').Append(ch); }
                else if (ch < 0x20) { sb.Append("\\u").Append(((int)ch).ToString("x4")); }
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Disposes only the HttpClient; the TrueApiClient passed to the constructor stays usable.
        /// </summary>
        public void Dispose() => _http.Dispose();
    }

    /// <summary>
    /// Filled by ParseCard. Every string defaults to "" rather than null, and the Doc* fields stay
    /// empty when the card has no matching document attribute.
    /// </summary>
    public sealed class NkCard
    {
        public string Gtin { get; set; } = "";
        public string Name { get; set; } = "";
        public string Tnved { get; set; } = "";
        public string ProducerInn { get; set; } = "";
        public string ProducerName { get; set; } = "";
        public string Status { get; set; } = "";
        public bool IsKit { get; set; }
        public bool IsSet { get; set; }
        public string DocType { get; set; } = "";
        public string DocNumber { get; set; } = "";
        public string DocDate { get; set; } = "";
        /// <summary>Состав набора из set_gtins (пусто если товар не набор).</summary>
        public string SetComposition { get; set; } = "";
    }

    /// <summary>
    /// Filled by ParseDoc from the first document entry with a non-blank number. Every string
    /// defaults to "" and is trimmed when set.
    /// </summary>
    public sealed class NkDoc
    {
        public string Gtin { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Number { get; set; } = "";
        public string Date { get; set; } = "";
        public string DateTo { get; set; } = "";
        public string Status { get; set; } = "";
        public string Tnved { get; set; } = "";
    }
}
