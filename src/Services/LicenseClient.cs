/*
 * Wraps the HTTP calls to the license server: registering a cabinet for a trial, creating and
 * polling a payment, and fetching a status-bar notice. Every POST goes through PostAsync, which
 * serializes a flat string dictionary, retries network failures and hands the parsed JsonDocument
 * to the caller to dispose. Register and payment-status results become a LicenseInfo, and an
 * unreachable server becomes Status "unreachable" rather than an exception. CreatePaymentAsync
 * throws InvalidOperationException instead, because it has no usable result without an order id
 * and URL. Each request is keyed by the sid that Sid derives from the cabinet name and INN.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalviVik.Services;

// Клиент сервера лицензий: триал/оплата через СБП/учёт кабинетов.
// Сетевая ошибка = «со связью проблема», программа не падает
// по ней (тихо пропускает проверку).
//
// Идентификатор кабинета: детерминированный SHA1(название + '|' +
// ИНН).

public static class LicenseClient
{
    /// <summary>
    /// Set once by the static constructor with any trailing '/' removed, so request paths that
    /// start with '/' can be appended directly.
    /// </summary>
    private static readonly string BaseUrl;

    /// <summary>
    /// One client is shared by all requests; its 30-second timeout applies to each attempt
    /// separately, not to the whole retry sequence.
    /// </summary>
    private static readonly HttpClient Http;

    static LicenseClient()
    {
        // An empty value counts as unset, so the built-in address is used in that case too.
        var u = Environment.GetEnvironmentVariable("ZENDETRO_LICENSE_URL");
        BaseUrl = (u != null && u.Length > 0
            ? u
            : "https://license.example").TrimEnd('/');
        Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        // Only the exact value "1" disables licensing; any other value, or no value, leaves it
        // enabled.
        Enabled = Environment.GetEnvironmentVariable("ZENDETRO_LICENSE_OFF") != "1";
    }

    // Отключается только явно (переменная окружения). Сетевые
    // ошибки здесь НЕ отключают лицензию
    public static bool Enabled { get; }
    public static string ServerAddress => BaseUrl;

    /// <summary>Лента обновлений для этой версии и ОС — одна для окна и диагностики.</summary>
    public static string UpdateFeedUrl() => ServerAddress + "/api/update?version="
        + Uri.EscapeDataString(LogUploader.AppVersion) + "&os=" + Uri.EscapeDataString(LogUploader.OsName);

    /// <summary>
    /// Uses the source-generated context, so serialization of the body needs no reflection;
    /// LicenseJsonContext writes it without indentation.
    /// </summary>
    internal static string BuildBody(Dictionary<string, string> body)
        => JsonSerializer.Serialize(body, LicenseJsonContext.Default.DictionaryStringString);

    // POST с краткими повторами при сетевых сбоях. Ответ
    // возвращается как JsonDocument, чтобы вызывающий код мог
    // им владеть (using)
    private static async Task<JsonDocument?> PostAsync(
        string path,
        Dictionary<string, string> body,
        CancellationToken ct)
    {
        var json = BuildBody(body);
        // The loop has no exit condition of its own; every pass returns, rethrows or waits.
        // Attempts 0, 1 and 2 wait 2 << attempt seconds (2, 4, 8) before the next try, and a
        // fourth failure falls through to return null, so at most four requests go out.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The content is rebuilt on every attempt because the using disposes it when that
                // attempt ends; only the JSON string is reused.
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync(BaseUrl + path, content, ct);
                // The HTTP status code is not inspected: any body that parses as JSON is returned,
                // and the caller reads "ok" or "status" from it.
                var s = await resp.Content.ReadAsStringAsync(ct);
                try
                {
                    // A body that is not JSON returns null at once, without using the remaining
                    // retries.
                    return JsonDocument.Parse(s);
                }
                catch
                {
                    return null; // сервер ответил не JSON: недоступен
                }
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation propagates, so it is never confused with an unreachable
                // server; the Task.Delay in the retry path also observes the token.
                throw;
            }
            catch (Exception) when (attempt < 3)
            {
                await Task.Delay(TimeSpan.FromSeconds(2 << attempt), ct);
            }
            catch (Exception)
            {
                return null; // недоступен: тихий пропуск
            }
        }
    }

    /// <summary>
    /// The email field is sent only when it is non-blank after trimming. A null document yields
    /// Status "unreachable", which FullAccess treats as no access.
    /// </summary>
    public static async Task<LicenseInfo> RegisterAsync(
        string inn,
        string name,
        string email = "",
        CancellationToken ct = default)
    {
        var body = new Dictionary<string, string>
        {
            ["sid"] = Sid(name, inn),
            ["name"] = name ?? "",
            ["inn"] = (inn ?? "").Trim(),
        };
        var em = (email ?? "").Trim();
        if (em.Length > 0)
            body["email"] = em;
        using var doc = await PostAsync("/api/register", body, ct);
        return doc != null ? LicenseInfo.Parse(doc.RootElement) : new LicenseInfo { Status = "unreachable" };
    }

    // Публичный sid кабинета (SHA1 название|ИНН): тот же идентификатор,
    // что уходит на сервер при регистрации
    public static string CabinetSid(string name, string inn)
        => Sid(name, inn);

    private static string Sid(string name, string inn)
    {
        // The name is trimmed and lower-cased but the INN is only trimmed, so " Shop " with "7700
        // " and "shop" with "7700" give the same raw string "shop|7700" and the same sid.
        var raw = (name ?? "").Trim().ToLowerInvariant() + "|" + (inn ?? "").Trim();
#pragma warning disable CA5350 // идентификатор кабинета, не пароль: SHA1 здесь по контракту сервера
        using var sha = System.Security.Cryptography.SHA1.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
#pragma warning restore CA5350
        // Keeps the first 20 of the 40 hex digits, so every sid is "zendetro-" plus 20 lowercase hex
        // characters, 24 in all.
        return "zendetro-" + Convert.ToHexString(hash).ToLowerInvariant()[..20];
    }

    /// <summary>
    /// Returns the order id, payment URL and amount, or throws InvalidOperationException. The
    /// checks run in order: no response, then "ok": false carrying the server's "error" text, then
    /// a missing "payment" object, then an empty order id or URL.
    /// </summary>
    public static async Task<(string orderId, string url, int amount)> CreatePaymentAsync(
        string inn,
        string name,
        string period,
        string email = "",
        CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/payment/create", new Dictionary<string, string>
        {
            ["sid"] = Sid(name, inn),
            ["name"] = name ?? "",
            ["inn"] = (inn ?? "").Trim(),
            ["period"] = period, // "year" | "lifetime"
            ["email"] = (email ?? "").Trim(),
        }, ct);
        if (doc == null)
            throw new InvalidOperationException("Сервер лицензий недоступен.");
        var r = doc.RootElement;
        if (r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
            throw new InvalidOperationException(
                GalviVik.Api.WbClient.Str(r, "error") ?? "Ошибка сервера.");
        if (!r.TryGetProperty("payment", out var p) || p.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Сервер не вернул платёж.");
        var orderId = GalviVik.Api.WbClient.Str(p, "orderId") ?? "";
        var url = GalviVik.Api.WbClient.Str(p, "url") ?? "";
        var amount = 0;
        // The amount stays 0 when the field is absent or not a number; only an empty order id or
        // URL aborts the call.
        if (p.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number)
            amount = a.GetInt32();
        if (orderId.Length == 0 || url.Length == 0)
            throw new InvalidOperationException("Банк не выдал ссылку на оплату.");
        return (orderId, url, amount);
    }

    public static async Task<LicenseInfo> PaymentStatusAsync(
        string inn, string name, string orderId, CancellationToken ct = default)
    {
        // Sends only the sid and order id. The reply is parsed by LicenseInfo.Parse, which unwraps
        // a nested "license" object and stores the top-level status as OrderStatus.
        using var doc = await PostAsync("/api/payment/status",
            new Dictionary<string, string>
            {
                ["sid"] = Sid(name, inn),
                ["orderId"] = orderId,
            },
            ct);
        return doc != null ? LicenseInfo.Parse(doc.RootElement) : new LicenseInfo { Status = "unreachable" };
    }

    // Объявление для строки статуса: GET без параметров.
    // Сбой маршрута = null
    public static async Task<NoticeInfo?> FetchNoticeAsync(CancellationToken ct = default)
    {
        // A single GET without the retries PostAsync uses. Every exception, whether network or
        // parse, becomes null, so null means the fetch failed while an empty Text means the server
        // has no notice.
        try
        {
            using var resp = await Http.GetAsync(BaseUrl + "/api/notice", ct);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var el = doc.RootElement;
            if (!el.TryGetProperty("notice", out var n) || n.ValueKind != JsonValueKind.Object)
                return new NoticeInfo { Id = "", Text = "" };
            var text = (GalviVik.Api.WbClient.Str(n, "text") ?? "").Trim();
            // The text is trimmed and then cut to 300 characters. The level defaults to "info"
            // when absent.
            return new NoticeInfo
            {
                Id = GalviVik.Api.WbClient.Str(n, "id") ?? "",
                Text = text.Length > 300 ? text[..300] : text,
                Level = GalviVik.Api.WbClient.Str(n, "level") ?? "info",
            };
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// License state as the server reports it, built only by Parse; a fresh instance has Status
/// "unknown" and zeroed numbers.
/// </summary>
public sealed class LicenseInfo
{
    public string Status { get; set; } = "unknown";
    public int DaysLeft { get; set; }
    public double ServerTime { get; set; }
    // trial_until/paid_until (unix), статус самой оплаты
    // и признак владельца
    public bool Lifetime { get; set; }
    public bool Owner { get; set; }
    public double TrialUntil { get; set; }
    public double PaidUntil { get; set; }
    public string OrderStatus { get; set; } = "";

    /// <summary>
    /// Only these three statuses grant full access; "unknown", "unreachable" and any other server
    /// value do not.
    /// </summary>
    public bool FullAccess => Status is "trial" or "paid" or "owner";

    public static LicenseInfo Parse(JsonElement el)
    {
        var info = new LicenseInfo();
        // Anything other than a JSON object returns the defaults unchanged.
        if (el.ValueKind != JsonValueKind.Object)
            return info;

        // /api/payment/status отдаёт статус самой оплаты
        // отдельно и поле license (объект лицензии): разворачиваем
        var target = el;
        // For a reply such as {"status":"paid","license":{"status":"trial"}}, OrderStatus becomes
        // "paid" and Status becomes "trial". Without a nested license object, every field is read
        // from the root and OrderStatus stays "".
        if (el.TryGetProperty("license", out var lic)
            && lic.ValueKind == JsonValueKind.Object)
        {
            target = lic;
            info.OrderStatus = GalviVik.Api.WbClient.Str(el, "status") ?? "";
        }

        info.Status = GalviVik.Api.WbClient.Str(target, "status") ?? "unknown";
        // Each numeric field is copied only when the property holds a JSON number; otherwise it
        // keeps its default of 0.
        if (target.TryGetProperty("days_left", out var d)
            && d.ValueKind == JsonValueKind.Number)
            info.DaysLeft = d.GetInt32();
        if (target.TryGetProperty("server_time", out var st)
            && st.ValueKind == JsonValueKind.Number)
            info.ServerTime = st.GetDouble();
        if (target.TryGetProperty("trial_until", out var tu)
            && tu.ValueKind == JsonValueKind.Number)
            info.TrialUntil = tu.GetDouble();
        if (target.TryGetProperty("paid_until", out var pu)
            && pu.ValueKind == JsonValueKind.Number)
            info.PaidUntil = pu.GetDouble();
        // Only a literal JSON true sets these flags; a missing value, a string or a number leaves
        // them false.
        info.Lifetime = target.TryGetProperty("lifetime", out var lt)
            && lt.ValueKind == JsonValueKind.True;
        info.Owner = target.TryGetProperty("owner", out var ow)
            && ow.ValueKind == JsonValueKind.True;
        return info;
    }
}

// Объявление сервера для строки статуса: пустой Text = объявления нет
public sealed class NoticeInfo
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string Level { get; set; } = "info";
}

[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(Dictionary<string, string>))]
public partial class LicenseJsonContext : JsonSerializerContext
{
}
