/*
 * Wraps the СУЗ endpoints so each public call goes through AuthedAsync, which takes a clientToken
 * from GetTokenAsync, sends with RawAsync, retries once on 401 and turns any non-2xx reply into
 * SuzException through Checked and ErrorText. The token is cached per instance together with a key
 * built from the auth address, certificate thumbprint and OmsConnection, and it is renewed after
 * TokenLife. _authGate makes concurrent callers share one sign-in. CreateOrderAsync remembers each
 * order's first GTIN, and WaitForBufferAsync on the same instance uses it to filter order/status.
 * GetCodesAsync takes the GTIN from its caller instead.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik.Api;

/// <summary>
/// Клиент СУЗ (OMS API v3): заказ кодов маркировки, ожидание буфера, получение кодов, отчёт о
/// нанесении (utilisation), проверка связи (ping). Токен СУЗ (заголовок clientToken)
/// берётся через SuzAuthBase: auth/key → присоединённая подпись вызова → simpleSignIn/{OmsConnection}.
/// OmsId/OmsConnection — из настроек активного кабинета.
/// </summary>
public sealed class SuzClient
{
    /// <summary>
    /// RawAsync uses this one client for every request, including the tokenless sign-in calls made
    /// through SendAsync.
    /// </summary>
    private readonly HttpClient _http = ZendetroHttp.Create(TimeSpan.FromSeconds(60));
    /// <summary>
    /// Held only while the token is checked or renewed. If two calls find no valid token, the
    /// second one waits and then reuses the token the first one obtained, so sign-in runs once.
    /// </summary>
    private readonly SemaphoreSlim _authGate = new(1, 1);
    /// <summary>
    /// An empty _token means there is no token. _tokenFor holds the key the token was issued for
    /// and _tokenAt the UTC time it arrived. GetTokenAsync sets all three together.
    /// </summary>
    private string _token = "";
    private string _tokenFor = "";
    private DateTime _tokenAt;
    // Токен СУЗ живёт 10 часов; берём новый раньше.
    private static readonly TimeSpan TokenLife = TimeSpan.FromHours(9);
    // Пауза между опросами буфера.
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    // Заказ → GTIN его первой строки (для order/status).
    private readonly Dictionary<string, string> _gtinByOrder = new(StringComparer.Ordinal);

    /// <summary>Корень путей СУЗ (API v3: без расширения в пути).</summary>
    private static string Root(AppSettings s) => s.SuzBase;

    /// <summary>
    /// Starts the query string for every endpoint, so callers append further parameters with
    /// '&amp;'. For example, an OmsId of " 123 " gives "?omsId=123".
    /// </summary>
    private static string Oms(AppSettings s) => "?omsId=" + Uri.EscapeDataString(s.OmsId.Trim());

    /// <summary>Заказ кодов; ответ — номер заказа (orderId).</summary>
    public async Task<OrderResponse> CreateOrderAsync(AppSettings s, OrderRequest req, CancellationToken ct)
    {
        // The request is serialized with the source-generated JsonContext. AuthedAsync returns the
        // body only for a 2xx status and throws otherwise.
        var text = await AuthedAsync(s, HttpMethod.Post, Root(s) + "/order" + Oms(s),
            JsonSerializer.Serialize(req, JsonContext.Default.OrderRequest), ct);
        var resp = JsonSerializer.Deserialize(text, JsonContext.Default.OrderResponse);
        // A 2xx reply without an orderId still counts as a failure, so callers never receive an
        // empty order number.
        if (string.IsNullOrEmpty(resp?.OrderId)) throw new SuzException("СУЗ: заказ не принят — нет orderId в ответе.");
        // Only the first product's GTIN is kept. An order with no products is not recorded, and
        // WaitForBufferAsync then polls without a gtin filter. The lock guards the dictionary when
        // calls on one client overlap.
        if (req.Products.Count > 0) lock (_gtinByOrder) _gtinByOrder[resp.OrderId] = req.Products[0].Gtin;
        Logger.Info($"СУЗ: заказ {resp.OrderId} создан.");
        return resp;
    }

    /// <summary>Опрос буфера заказа, пока в нём не будет qty кодов (не больше maxPolls опросов).</summary>
    public async Task WaitForBufferAsync(AppSettings s, string orderId, int qty, Action<OrderStatusItem> progress,
        int maxPolls, CancellationToken ct)
    {
        string? gtin;
        // Null when the order came from another SuzClient instance or had no products.
        lock (_gtinByOrder) gtin = _gtinByOrder.GetValueOrDefault(orderId);
        // The URL is built once and reused for every poll.
        var url = Root(s) + "/order/status" + Oms(s) + "&orderId=" + Uri.EscapeDataString(orderId)
                  + (gtin != null ? "&gtin=" + Uri.EscapeDataString(gtin) : "");
        var last = new OrderStatusItem();
        // Sends at most maxPolls requests with PollInterval between them. For example, maxPolls 30
        // waits about 58 s plus request time. A maxPolls of 0 or less skips the loop and throws at
        // once.
        for (var i = 0; i < maxPolls; i++)
        {
            if (i > 0) await Task.Delay(PollInterval, ct);
            var list = JsonSerializer.Deserialize(await AuthedAsync(s, HttpMethod.Get, url, null, ct),
                JsonContext.Default.ListOrderStatusItem) ?? new();
            // Without a remembered GTIN the first item is taken. An empty or unmatched list gives
            // a blank item whose status is empty, so it neither succeeds nor fails, and polling
            // goes on.
            last = list.FirstOrDefault(x => gtin == null || x.Gtin == gtin) ?? new OrderStatusItem();
            // Progress is reported on every poll before the outcome is decided, including the poll
            // that ends in success or an exception.
            progress(last);
            var st = (last.BufferStatus ?? "").ToUpperInvariant();
            // Success needs both an ACTIVE buffer and enough codes. For example, ACTIVE with 80 of
            // 100 codes keeps polling.
            if (st == "ACTIVE" && last.AvailableCodes >= qty) return;
            // These statuses cannot turn into a filled buffer, so waiting stops at once.
            if (st is "REJECTED" or "CLOSED" or "EXHAUSTED")
                throw new SuzException($"СУЗ: буфер заказа {orderId} — {st}, доступно {last.AvailableCodes} из {qty}.");
        }
        // Reached only when every poll ended with neither success nor a terminal status. The
        // message shows the last status seen.
        throw new SuzException($"СУЗ: коды заказа {orderId} не готовы за {maxPolls} опросов " +
                               $"(буфер {last.BufferStatus ?? "—"}, доступно {last.AvailableCodes} из {qty}).");
    }

    /// <summary>Забрать qty кодов заказа из буфера.</summary>
    public async Task<CodesResponse> GetCodesAsync(AppSettings s, string orderId, string gtin, int qty, CancellationToken ct) =>
        JsonSerializer.Deserialize(await AuthedAsync(s, HttpMethod.Get,
            $"{Root(s)}/codes{Oms(s)}&orderId={Uri.EscapeDataString(orderId)}&gtin={Uri.EscapeDataString(gtin)}&quantity={qty}",
            null, ct), JsonContext.Default.CodesResponse) ?? new();

    /// <summary>Проверка СУЗ: авторизация по OmsConnection и ping по OmsId; ответ — текст статуса.</summary>
    public async Task<string> PingAsync(AppSettings s, CancellationToken ct)
    {
        var text = await AuthedAsync(s, HttpMethod.Get, Root(s) + "/ping" + Oms(s), null, ct);
        using var doc = JsonDocument.Parse(text);
        var r = doc.RootElement;
        // When a field is missing from the ping reply, the configured OmsId or "?" is shown
        // instead.
        return $"СУЗ доступен: omsId {WbClient.Str(r, "omsId") ?? s.OmsId}, " +
               $"API {WbClient.Str(r, "apiVersion") ?? "?"}, СУЗ {WbClient.Str(r, "omsVersion") ?? "?"}";
    }

    /// <summary>Отчёт о нанесении (utilisation); ответ — номер отчёта.</summary>
    public async Task<string> SendUtilisationAsync(AppSettings s, UtilisationRequest req, CancellationToken ct)
    {
        var r = JsonSerializer.Deserialize(await AuthedAsync(s, HttpMethod.Post, Root(s) + "/utilisation" + Oms(s),
            JsonSerializer.Serialize(req, JsonContext.Default.UtilisationRequest), ct), JsonContext.Default.ReportResult);
        // As with orders, a 2xx reply without a reportId is treated as a refusal.
        if (string.IsNullOrEmpty(r?.ReportId)) throw new SuzException("СУЗ: отчёт о нанесении не принят — нет reportId в ответе.");
        Logger.Info($"СУЗ: отчёт о нанесении {r.ReportId}, кодов {req.Sntins.Count}.");
        return r.ReportId;
    }

    /// <summary>Сбросить токен — следующий вызов получит новый.</summary>
    public void InvalidateToken() => _token = "";

    /// <summary>Действующий токен СУЗ или новый. Привязан к адресу, сертификату и OmsConnection.</summary>
    private async Task<string> GetTokenAsync(AppSettings s, CancellationToken ct)
    {
        // This is checked before taking the lock, so an incomplete cabinet fails without waiting
        // or signing in. A value of only spaces counts as empty.
        if (s.OmsId.Trim().Length == 0 || s.OmsConnection.Trim().Length == 0)
            throw new SuzException("СУЗ: в настройках кабинета не заданы OmsId и OmsConnection.");
        // Switching the auth address, certificate or OmsConnection (for example, changing cabinet)
        // makes the cached token no longer match the key, which forces a new sign-in.
        var key = s.SuzAuthBase + "|" + s.CertificateThumbprint + "|" + s.OmsConnection.Trim();
        // WaitAsync is called outside the try block. If it is cancelled, it throws before the
        // finally block, so a wait that never acquired the semaphore is never released.
        await _authGate.WaitAsync(ct);
        try
        {
            // A token received at 08:00 UTC is reused until just before 17:00 UTC. After that a
            // new sign-in runs, ahead of the 10-hour lifetime.
            if (_token.Length > 0 && _tokenFor == key && DateTime.UtcNow - _tokenAt < TokenLife) return _token;
            string token;
            try
            {
                // Uses the same sign-in steps as True API. SendAsync sends with no token, and its
                // Checked call throws SuzException on a non-2xx reply, which the catch below
                // wraps. The trimmed, escaped OmsConnection is appended to simpleSignIn.
                token = await TrueApiClient.SignInAsync(s, (m, url, body) => SendAsync(m, url, body, null, ct), s.SuzAuthBase,
                    s.SuzAuthBase + "/auth/simpleSignIn/" + Uri.EscapeDataString(s.OmsConnection.Trim()), "СУЗ");
            }
            catch (SuzException ex)
            {
                // Adds a hint about the likely settings to the underlying HTTP error text.
                throw new SuzException("СУЗ: авторизация не прошла — проверьте OmsConnection кабинета и сертификат. " + ex.Message);
            }
            catch (InvalidOperationException ex) { throw new SuzException(ex.Message); }
            (_token, _tokenFor, _tokenAt) = (token, key, DateTime.UtcNow);
            Logger.Info("СУЗ: получен токен.");
            return token;
        }
        finally { _authGate.Release(); }
    }

    /// <summary>Запрос с токеном; при 401 токен сбрасывается и запрос повторяется один раз.</summary>
    private async Task<string> AuthedAsync(AppSettings s, HttpMethod method, string url, string? json, CancellationToken ct)
    {
        // The token is fetched for each call. On a 401 the cache is cleared and GetTokenAsync
        // signs in again, so a token revoked before TokenLife ends costs one extra request. A
        // second 401 is not retried and reaches Checked as an error.
        var r = await RawAsync(method, url, json, await GetTokenAsync(s, ct), ct);
        if (r.Code == 401)
        {
            Logger.Warn("СУЗ: 401 — токен недействителен, переполучаем.");
            InvalidateToken();
            r = await RawAsync(method, url, json, await GetTokenAsync(s, ct), ct);
        }
        return Checked(url, r);
    }

    /// <summary>
    /// Used only by the sign-in callback, so requests carry no clientToken header.
    /// </summary>
    private async Task<string> SendAsync(HttpMethod method, string url, string? json, string? token, CancellationToken ct) =>
        Checked(url, await RawAsync(method, url, json, token, ct));

    /// <summary>
    /// Returns the status code and body unchecked, so AuthedAsync can react to a 401 before Checked
    /// would throw. The request and response are disposed once the body has been read.
    /// </summary>
    private async Task<(int Code, string Text)> RawAsync(HttpMethod method, string url, string? json, string? token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        if (token != null) req.Headers.TryAddWithoutValidation("clientToken", token);
        if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, ct);
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Any status from 200 to 299 returns the body. Otherwise the message uses only the URL path,
    /// so the omsId, orderId and other query values are left out.
    /// </summary>
    private static string Checked(string url, (int Code, string Text) r) => r.Code is >= 200 and < 300 ? r.Text
        : throw new SuzException($"СУЗ: {new Uri(url).AbsolutePath} — HTTP {r.Code}: {ErrorText(r.Text)}");

    /// <summary>Текст ошибки из ответа СУЗ (globalErrors/fieldErrors/error_message) или сам ответ.</summary>
    private static string ErrorText(string text)
    {
        try
        {
            // A body that is not JSON throws JsonException, which is caught below, and the raw
            // text is used instead.
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            var parts = new List<string>();
            if (WbClient.Str(r, "error_message") is { Length: > 0 } m) parts.Add(m);
            // Items in globalErrors contribute their "error" field and items in fieldErrors their
            // "fieldError" field. For example,
            // {"globalErrors":[{"error":"A"}],"fieldErrors":[{"fieldError":"B"}]} gives "A; B".
            // The ValueKind check keeps TryGetProperty from throwing on a non-object root.
            foreach (var (list, field) in new[] { ("globalErrors", "error"), ("fieldErrors", "fieldError") })
                if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty(list, out var a) && a.ValueKind == JsonValueKind.Array)
                    parts.AddRange(a.EnumerateArray().Select(e => WbClient.Str(e, field)).OfType<string>());
            if (parts.Count > 0) return string.Join("; ", parts);
        }
        catch (JsonException) { }
        // When no error fields are found, the first 300 characters of the raw body are used.
        return text.Length > 300 ? text[..300] : text;
    }
}

/// <summary>Отказ СУЗ (или его авторизации) с текстом для окна.</summary>
public sealed class SuzException(string message) : Exception(message);
