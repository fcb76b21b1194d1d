using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik.Api;

/// <summary>
/// Клиент True API Честного знака: токен (auth/key → подпись вызова сертификатом → simpleSignIn),
/// статусы кодов (cises/info), документы (создание и статус), баланс, сведения о товарах и
/// список GTIN. Адреса — TrueApiBase / TrueApiBaseV4 из настроек.
/// </summary>
public sealed class TrueApiClient : IDisposable
{
    private readonly HttpClient _http = ZendetroHttp.Create(TimeSpan.FromSeconds(60));
    private readonly SemaphoreSlim _authGate = new(1, 1);
    private string _token = "";
    private string _tokenFor = "";
    private DateTime _tokenAt;
    // Токен ЧЗ живёт 10 часов; берём новый раньше.
    private static readonly TimeSpan TokenLife = TimeSpan.FromHours(9);

    /// <summary>Действующий токен или новый (подпись вызова сертификатом CertificateThumbprint).
    /// Токен привязан к адресу и сертификату: смена кабинета даёт новый.</summary>
    public async Task<string> GetTokenAsync(AppSettings s, CancellationToken ct)
    {
        var key = s.TrueApiBase + "|" + s.CertificateThumbprint;
        await _authGate.WaitAsync(ct);
        try
        {
            if (_token.Length > 0 && _tokenFor == key && DateTime.UtcNow - _tokenAt < TokenLife) return _token;
            var token = await SignInAsync(s, (m, url, body) => SendAsync(m, url, body, null, ct),
                s.TrueApiBase, s.TrueApiBase + "/auth/simpleSignIn", "ЧЗ");
            (_token, _tokenFor, _tokenAt) = (token, key, DateTime.UtcNow);
            Logger.Info("ЧЗ: получен токен True API.");
            return token;
        }
        finally { _authGate.Release(); }
    }

    /// <summary>Вход по подписи (ЧЗ и СУЗ входят одинаково): auth/key → прикреплённая подпись вызова
    /// сертификатом → simpleSignIn; ответ — токен.</summary>
    internal static async Task<string> SignInAsync(AppSettings s, Func<HttpMethod, string, string?, Task<string>> send,
        string authBase, string signInUrl, string who)
    {
        var authKey = JsonSerializer.Deserialize(await send(HttpMethod.Get, authBase + "/auth/key", null),
            JsonContext.Default.AuthKeyResponse) ?? throw new InvalidOperationException(who + ": пустой ответ auth/key.");
        var signature = CryptoServices.SignAttached(s.CertificateThumbprint, Encoding.UTF8.GetBytes(authKey.Data), s.HashOid);
        var body = JsonSerializer.Serialize(new SimpleSignInRequest { Uuid = authKey.Uuid, Data = signature },
            JsonContext.Default.SimpleSignInRequest);
        var token = JsonSerializer.Deserialize(await send(HttpMethod.Post, signInUrl, body), JsonContext.Default.TokenResponse)?.Token ?? "";
        return token.Length > 0 ? token : throw new InvalidOperationException(who + ": токен не получен.");
    }

    /// <summary>Сбросить токен (после HTTP 401) — следующий вызов получит новый.</summary>
    public void InvalidateToken() => _token = "";

    /// <summary>Сведения о кодах (cises/info, до 500 кодов за вызов): по элементу на каждый код,
    /// о котором ЧЗ ответил.</summary>
    public async Task<List<CisInfo>> CisesInfoAsync(AppSettings s, List<string> codes, CancellationToken ct)
    {
        var text = await AuthedAsync(s, HttpMethod.Post, s.TrueApiBase + "/cises/info",
            JsonSerializer.Serialize(codes, JsonContext.Default.ListString), ct);
        var list = new List<CisInfo>();
        using var doc = JsonDocument.Parse(text);
        foreach (var el in doc.RootElement.EnumerateArray())
            if (el.TryGetProperty("cisInfo", out var ci) && ci.ValueKind == JsonValueKind.Object
                && ci.Deserialize(JsonContext.Default.CisInfo) is { } info)
                list.Add(info);
        return list;
    }

    /// <summary>Подписать (откреплённая подпись) и отправить документ; ответ — его номер в ЧЗ.</summary>
    public async Task<string> CreateDocumentAsync(AppSettings s, string type, string productDocument, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(productDocument);
        var req = new UniformDocumentRequest
        {
            Type = type,
            ProductDocument = Convert.ToBase64String(bytes),
            Signature = CryptoServices.SignDetached(s.CertificateThumbprint, bytes, s.HashOid)
        };
        var id = await AuthedAsync(s, HttpMethod.Post,
            s.TrueApiBase + "/lk/documents/create?pg=" + Uri.EscapeDataString(s.ProductGroup),
            JsonSerializer.Serialize(req, JsonContext.Default.UniformDocumentRequest), ct);
        return id.Trim().Trim('"');
    }

    /// <summary>Статус документа (doc/{id}/info, v4): IN_PROGRESS, CHECKED_OK, CHECKED_NOT_OK… и ошибки.</summary>
    public async Task<DocumentStatus> DocumentStatusAsync(AppSettings s, string docId, CancellationToken ct)
    {
        var text = await AuthedAsync(s, HttpMethod.Get, s.TrueApiBaseV4 + "/doc/" + Uri.EscapeDataString(docId) + "/info", null, ct);
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().FirstOrDefault() : doc.RootElement;
        var st = new DocumentStatus();
        if (root.ValueKind != JsonValueKind.Object) return st;
        st.Status = WbClient.Str(root, "status") ?? "";
        if (root.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Array)
            foreach (var e in errs.EnumerateArray())
                st.Errors.Add(e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString());
        return st;
    }

    /// <summary>Баланс лицевых счетов по товарным группам (копейки).</summary>
    public async Task<List<BalanceItem>> BalanceAsync(AppSettings s, CancellationToken ct) =>
        JsonSerializer.Deserialize(await AuthedAsync(s, HttpMethod.Get, s.TrueApiBase + "/elk/product-groups/balance/all", null, ct),
            JsonContext.Default.ListBalanceItem) ?? new();

    /// <summary>Сведения о товарах по GTIN (product/info, v4).</summary>
    public async Task<ProductInfoResponse> ProductInfoAsync(AppSettings s, List<string> gtins, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new ProductInfoRequest { Pg = s.ProductGroup, Gtins = gtins },
            JsonContext.Default.ProductInfoRequest);
        return JsonSerializer.Deserialize(await AuthedAsync(s, HttpMethod.Post, s.TrueApiBaseV4 + "/product/info", body, ct),
            JsonContext.Default.ProductInfoResponse) ?? new();
    }

    /// <summary>Список GTIN участника (страница limit/offset).</summary>
    public async Task<GtinListResponse> GtinListAsync(AppSettings s, int limit, int offset, CancellationToken ct) =>
        JsonSerializer.Deserialize(await AuthedAsync(s, HttpMethod.Get,
            $"{s.TrueApiBaseV4}/product/gtin/list?pg={Uri.EscapeDataString(s.ProductGroup)}&limit={limit}&offset={offset}", null, ct),
            JsonContext.Default.GtinListResponse) ?? new();

    /// <summary>Запрос с токеном; при 401 токен сбрасывается и запрос повторяется один раз.</summary>
    private async Task<string> AuthedAsync(AppSettings s, HttpMethod method, string url, string? json, CancellationToken ct)
    {
        try { return await SendAsync(method, url, json, await GetTokenAsync(s, ct), ct); }
        catch (TrueApiException ex) when (ex.StatusCode == 401)
        {
            Logger.Warn("ЧЗ: 401 — токен недействителен, переполучаем.");
            InvalidateToken();
            return await SendAsync(method, url, json, await GetTokenAsync(s, ct), ct);
        }
    }

    private async Task<string> SendAsync(HttpMethod method, string url, string? json, string? token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        if (token != null) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new TrueApiException((int)resp.StatusCode,
                $"ЧЗ: {new Uri(url).AbsolutePath} — HTTP {(int)resp.StatusCode}: {(text.Length > 300 ? text[..300] : text)}");
        return text;
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>Ответ ЧЗ с ошибкой HTTP.</summary>
public sealed class TrueApiException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

/// <summary>Статус документа в ЧЗ и ошибки его проверки.</summary>
public sealed class DocumentStatus
{
    public string Status { get; set; } = "";
    public List<string> Errors { get; set; } = new();
}
