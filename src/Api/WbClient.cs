/*
 * Sends authenticated requests to the WB hosts and hands back each response body parsed as a
 * JsonElement. Every public wrapper funnels into RequestAsync, passing the host, that host's gate
 * and a minimum spacing in seconds. Each gate pairs with a shared last-call timestamp, which
 * RequestAsync reads before sending and SetLast writes after the response body is read. A 401, a
 * 204 or a blank body all come back as null, so callers cannot tell them apart. Str and Long read
 * single properties from the parsed objects.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace GalviVik.Api;

/// <summary>Low-level async HTTP client for the four WB hosts. Each host has its own gate
/// and minimum interval between requests. 429 / >=500: one 65s wait + single retry;
/// the second consecutive failure raises WbRequestException immediately.</summary>
public static class WbClient
{
    /// <summary>
    /// The getter runs ApiHost.Of on every read, and RequestAsync reads the host once per call when
    /// it builds the URL.
    /// </summary>
    public static string AnalyticsHost => GalviVik.Models.ApiHost.Of("https://seller-analytics-api.wildberries.ru");
    public static string ContentHost => GalviVik.Models.ApiHost.Of("https://content-api.wildberries.ru");
    public static string CommonHost => GalviVik.Models.ApiHost.Of("https://common-api.wildberries.ru");
    public static string MarketHost => GalviVik.Models.ApiHost.Of("https://marketplace-api.wildberries.ru");

    /// <summary>
    /// A single HttpClient is shared by all hosts. The 180 s timeout covers one send and its
    /// response, not the 65 s retry wait.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(180) };
    /// <summary>
    /// Each gate lets one request per host run at a time, and the holder keeps the gate through its
    /// pause, its send and any 65 s retry wait.
    /// </summary>
    private static readonly SemaphoreSlim GateAnalytics = new(1, 1);
    private static readonly SemaphoreSlim GateContent = new(1, 1);
    private static readonly SemaphoreSlim GateCommon = new(1, 1);
    private static readonly SemaphoreSlim GateMarket = new(1, 1);
    /// <summary>
    /// Starting at MinValue makes the first pause hugely negative, so the first call to each host
    /// never waits.
    /// </summary>
    private static DateTime _lastAnalytics = DateTime.MinValue;
    private static DateTime _lastContent = DateTime.MinValue;
    private static DateTime _lastCommon = DateTime.MinValue;
    private static DateTime _lastMarket = DateTime.MinValue;
    /// <summary>
    /// Analytics and common calls pass 0 as their interval, so they are only serialized by their
    /// gate and never spaced.
    /// </summary>
    private const double ContentIntervalSec = 0.70;
    private const double UpdateIntervalSec = 6.5;
    private const double MarketIntervalSec = 0.35;

    public static async Task<(string Name, string Tin)> SellerInfoAsync(string token, CancellationToken ct = default)
    {
        // The response is null after a 401, a 204 or an empty body, and in those cases both fields
        // come back as empty strings.
        var info = await GetAsync(CommonHost, "/api/v1/seller-info", null, token, GateCommon, 0, ct);
        return (info is { } e ? Str(e, "name") ?? "" : "", info is { } f ? Str(f, "tin") ?? "" : "");
    }

    /// <summary>Call to the marketplace-api host, interval 350 ms.</summary>
    public static Task<JsonElement?> MarketGetAsync(string token, string path,
        Dictionary<string, object?>? query = null, CancellationToken ct = default) =>
        RequestAsync(MarketHost, HttpMethod.Get, path, query, "", token, GateMarket, MarketIntervalSec, ct);

    public static Task<JsonElement?> MarketPostAsync(string token, string path,
        Dictionary<string, object?>? query, string json, CancellationToken ct = default) =>
        RequestAsync(MarketHost, HttpMethod.Post, path, query, json, token, GateMarket, MarketIntervalSec, ct);

    public static Task<JsonElement?> MarketPutAsync(string token, string path,
        Dictionary<string, object?>? query, string json, CancellationToken ct = default) =>
        RequestAsync(MarketHost, HttpMethod.Put, path, query, json, token, GateMarket, MarketIntervalSec, ct);

    /// <summary>PATCH on the marketplace host.</summary>
    public static Task<JsonElement?> MarketPatchAsync(string token, string path,
        Dictionary<string, object?>? query, string json, CancellationToken ct = default) =>
        RequestAsync(MarketHost, HttpMethod.Patch, path, query, json, token, GateMarket, MarketIntervalSec, ct);

    public static Task<JsonElement?> ContentPostAsync(string token, string path, string json,
        CancellationToken ct = default)
        => RequestAsync(ContentHost, HttpMethod.Post, path, null, json, token, GateContent, ContentIntervalSec, ct);

    /// <summary>POST on the analytics host.</summary>
    public static Task<JsonElement?> AnalyticsPostAsync(string token, string path,
        Dictionary<string, object?>? query = null, string json = "{}", CancellationToken ct = default)
        => RequestAsync(AnalyticsHost, HttpMethod.Post, path, query, json, token, GateAnalytics, 0, ct);

    private static Task<JsonElement?> GetAsync(string host, string path,
        Dictionary<string, object?>? query, string token, SemaphoreSlim gate, double intervalSec,
        CancellationToken ct)
        => RequestAsync(host, HttpMethod.Get, path, query, "", token, gate, intervalSec, ct);

    private static async Task<JsonElement?> RequestAsync(string host, HttpMethod method, string path,
        Dictionary<string, object?>? query, string json, string token, SemaphoreSlim gate, double intervalSec,
        CancellationToken ct)
    {
        // The query string is built once, outside the loop, so the retry sends exactly the same
        // URL.
        var url = host + path + (query is { Count: > 0 } ? BuildQuery(query) : "");
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            // The wait sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await gate.WaitAsync(ct);
            try
            {
                // The gate is matched by reference, and any gate other than the first three falls
                // through to the market timestamp.
                var lastCallAt = gate == GateAnalytics ? _lastAnalytics : gate == GateContent ? _lastContent
                    : gate == GateCommon ? _lastCommon : _lastMarket;
                // With a 0.35 s interval and a last call 0.1 s ago, pause is 0.25, which gives
                // Task.Delay(250). Ceiling rounds 0.2501 s up to 251 ms, so the wait is never
                // shorter than the interval.
                var pause = intervalSec - (DateTime.UtcNow - lastCallAt).TotalSeconds;
                if (pause > 0) await Task.Delay((int)Math.Ceiling(pause * 1000), ct);

                using var req = new HttpRequestMessage(method, url);
                // The token goes in verbatim as the Authorization value, with no scheme prefix.
                req.Headers.Add("Authorization", token);
                if ((method == HttpMethod.Post || method == HttpMethod.Put || method == HttpMethod.Patch) && json.Length > 0)
                    req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                var code = (int)resp.StatusCode;
                var body = await resp.Content.ReadAsStringAsync(ct);
                // The timestamp is taken after the body is read, on success and failure alike, so
                // spacing counts from the end of the previous response.
                SetLast(gate, DateTime.UtcNow);

                // On the first 429 or 5xx the 65 s wait runs while the gate is still held. The
                // continue then passes through finally, which releases the gate before the second
                // attempt waits for it again.
                if (code == 429 || code >= 500)
                {
                    if (attempt == 1)
                    {
                        await Task.Delay(65_000, ct);
                        continue;
                    }
                    throw new WbRequestException(code, body);
                }
                // These return paths and the blank-body check all yield null.
                if (code == 401) return null;
                if (code == 204) return default;
                if (code >= 400)
                    throw new WbRequestException(code, body);
                if (string.IsNullOrWhiteSpace(body)) return default;
                try { return JsonSerializer.Deserialize<JsonElement>(body); }
                catch (JsonException ex)
                {
                    // Only the first 120 characters of the unparseable body are kept in the
                    // message.
                    throw new WbRequestException(code, $"JSON parsing error: {ex.Message}; {Trunc(body, 120)}");
                }
            }
            finally { gate.Release(); }
        }
        return null;
    }

    /// <summary>
    /// This must use the same gate-to-field mapping as the lookup in RequestAsync, or spacing would
    /// be measured against the wrong host.
    /// </summary>
    private static void SetLast(SemaphoreSlim g, DateTime t)
    {
        if (g == GateAnalytics) _lastAnalytics = t;
        else if (g == GateContent) _lastContent = t;
        else if (g == GateCommon) _lastCommon = t;
        else _lastMarket = t;
    }

    /// <summary>
    /// For example, {"ids": [1, 2], "q": "a b"} gives "?ids=1&amp;ids=2&amp;q=a%20b". Strings are
    /// excluded from the sequence branch so that they are not split into characters, and a null
    /// value gives "key=".
    /// </summary>
    private static string BuildQuery(Dictionary<string, object?>? query)
    {
        if (query is not { Count: > 0 }) return "";
        var parts = new List<string>();
        foreach (var kv in query)
        {
            var key = Uri.EscapeDataString(kv.Key);
            if (kv.Value is System.Collections.IEnumerable en and not string)
                foreach (var item in en) parts.Add(key + "=" + Uri.EscapeDataString(Inv(item)));
            else
                parts.Add(key + "=" + Uri.EscapeDataString(Inv(kv.Value)));
        }
        return parts.Count > 0 ? "?" + string.Join("&", parts) : "";
    }

    /// <summary>
    /// Invariant formatting keeps a value like 1.5 as "1.5" whatever the machine's culture.
    /// </summary>
    private static string Inv(object? v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

    /// <summary>
    /// Numbers come back as their raw JSON text, other value kinds give null, and a non-object
    /// element gives null.
    /// </summary>
    internal static string? Str(JsonElement el, string prop) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.GetRawText(), _ => null }
            : null;

    /// <summary>
    /// Numeric strings are parsed with TryParse and give null on failure. A JSON number that is not
    /// an integer, or does not fit in a long, makes GetInt64 throw instead.
    /// </summary>
    internal static long? Long(JsonElement el, string prop) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => long.TryParse(v.GetString(), out var n) ? n : null,
                JsonValueKind.Number => v.GetInt64(),
                _ => null,
            }
            : null;

    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];
}

/// <summary>HTTP-level WB error: 4xx/5xx after retries. The exception's Body is the verbatim WB text.</summary>
public sealed class WbRequestException(int statusCode, string body)
    : Exception($"WB HTTP {statusCode}: {Trunc(body, 200)}")
{
    /// <summary>
    /// The message is cut to 200 characters, while Body keeps the full text.
    /// </summary>
    public int StatusCode { get; } = statusCode;
    public string Body { get; } = body;

    /// <summary>
    /// This copy is static because the base constructor call needs it before the instance exists.
    /// </summary>
    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];
}
