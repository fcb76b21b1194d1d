// Stand-in for СУЗ (OMS API v3, suzgrid.crpt.ru/api/v3) and its sign-in (ismp.crpt.ru/api/v3):
// a token for a signed challenge and a known OmsConnection, code orders whose buffers fill after a
// short delay, codes taken from the buffer once each, utilisation reports that move codes to APPLIED
// in the shared State.Codes (TrueApi.cs) and ping. The OmsConnection a run uses is
// registered on a path СУЗ itself does not have (stand-in only):
// POST /standin/suz/connections {"inn":"…","omsId":"…","omsConnection":"…"}.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandIn;

public sealed partial class State
{
    public sealed class SuzBuffer
    {
        public string Gtin = ""; public int Total; public DateTime ReadyAt;
        public Queue<string> Codes = new();
    }
    public sealed class SuzOrder { public string Id = "", Inn = "", OmsId = "", ProductGroup = ""; public List<SuzBuffer> Buffers = []; }

    /// <summary>Price of one code, kopecks (charged against Balances when an order is taken).</summary>
    public const long SuzCodePrice = 60;
    /// <summary>OmsConnection → (participant INN, OmsId); registered through /standin/suz/connections.</summary>
    public readonly Dictionary<string, (string Inn, string OmsId)> SuzConnections = new(StringComparer.Ordinal);
    /// <summary>clientToken → (participant INN, OmsId of its connection).</summary>
    public readonly Dictionary<string, (string Inn, string OmsId)> SuzTokens = new(StringComparer.Ordinal);
    public readonly Dictionary<string, SuzOrder> SuzOrders = new(StringComparer.Ordinal);
    /// <summary>The stand-in's emission key: code 91 is its id, code 92 an HMAC of the short code under it.</summary>
    public readonly byte[] SuzKey = RandomNumberGenerator.GetBytes(32);
}

static class Suz
{
    const string V3 = "/api/v3";
    const string SerialChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    static IResult Error(int status, string message) =>
        Results.Json(new { success = false, globalErrors = new[] { new { error = message, errorCode = status } } }, statusCode: status);

    public static void Map(WebApplication app, State state)
    {
        var s = state;

        app.MapPost("/standin/suz/connections", (JsonElement body) =>
        {
            var (inn, omsId, conn) = (TrueApi.Str(body, "inn"), TrueApi.Str(body, "omsId"), TrueApi.Str(body, "omsConnection"));
            if (inn.Length == 0 || omsId.Length == 0 || conn.Length == 0) return Error(400, "Нужны inn, omsId и omsConnection");
            lock (s.Gate) s.SuzConnections[conn] = (inn, omsId);
            return Results.Json(new { inn, omsId, omsConnection = conn });
        });

        // Sign-in: the same challenge as True API, the token is bound to the connection.
        app.MapGet(V3 + "/auth/key", () =>
        {
            var uuid = Guid.NewGuid().ToString();
            var data = Convert.ToHexString(RandomNumberGenerator.GetBytes(15));
            lock (s.Gate) s.Challenges[uuid] = data;
            return Results.Json(new { uuid, data });
        });

        app.MapPost(V3 + "/auth/simpleSignIn/{conn}", (string conn, JsonElement body) =>
        {
            string? challenge;
            lock (s.Gate) s.Challenges.Remove(TrueApi.Str(body, "uuid"), out challenge);
            if (challenge == null) return Results.Json(new { error_message = "Неизвестный или уже использованный uuid" }, statusCode: 401);
            string inn;
            try
            {
                var (content, cert) = TrueApi.Verify(Convert.FromBase64String(TrueApi.Str(body, "data")), null);
                if (Encoding.UTF8.GetString(content) != challenge)
                    return Results.Json(new { error_message = "Подписаны не те данные" }, statusCode: 401);
                inn = TrueApi.Inn(cert.SubjectName);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            { return Results.Json(new { error_message = "Подпись не прошла проверку: " + ex.Message }, statusCode: 401); }
            lock (s.Gate)
            {
                if (!s.SuzConnections.TryGetValue(conn, out var c))
                    return Results.Json(new { error_message = $"Подключение СУЗ (omsConnection) {conn} не найдено" }, statusCode: 401);
                if (c.Inn != inn)
                    return Results.Json(new { error_message = $"Подключение СУЗ {conn} не принадлежит участнику с ИНН {inn}" }, statusCode: 401);
                var token = Guid.NewGuid().ToString();
                s.SuzTokens[token] = c;
                // In this stub the first sign-in credits the participant a starting balance,
                // whereas real СУЗ draws on the participant's own account.
                s.Balances.TryAdd(inn, State.StartBalance);
                return Results.Json(new { token });
            }
        });

        app.MapGet(V3 + "/ping", (HttpRequest req, string? omsId) =>
            Client(s, req, omsId, out _) ?? Results.Json(new { omsId, apiVersion = "3", omsVersion = "stand-in" }));

        app.MapPost(V3 + "/order", (HttpRequest req, string? omsId, JsonElement body) =>
        {
            if (Client(s, req, omsId, out var who) is { } refused) return refused;
            var lines = body.TryGetProperty("products", out var p) && p.ValueKind == JsonValueKind.Array
                ? p.EnumerateArray().Select(x => (Gtin: TrueApi.Str(x, "gtin"),
                    Qty: x.TryGetProperty("quantity", out var q) && q.TryGetInt32(out var n) ? n : 0)).ToList() : [];
            if (lines.Count == 0) return Error(400, "В заказе нет товаров");
            lock (s.Gate)
            {
                foreach (var (gtin, qty) in lines)
                {
                    if (gtin.Length != 14 || !gtin.All(char.IsAsciiDigit)) return Error(400, $"GTIN {gtin} неверен (нужно 14 цифр)");
                    if (qty is < 1 or > 150_000) return Error(400, $"Количество {qty} для GTIN {gtin} вне 1…150000");
                    if (s.Goods.TryGetValue(gtin, out var g) && g.OwnerInn != who.Inn)
                        return Error(400, $"GTIN {gtin} принадлежит другому участнику");
                }
                var cost = lines.Sum(l => (long)l.Qty) * State.SuzCodePrice;
                if (s.Balances.GetValueOrDefault(who.Inn) < cost) return Error(400, "Недостаточно средств на лицевом счёте");
                s.Balances[who.Inn] -= cost;
                var order = new State.SuzOrder { Id = Guid.NewGuid().ToString(), Inn = who.Inn, OmsId = who.OmsId, ProductGroup = TrueApi.Str(body, "productGroup") };
                foreach (var (gtin, qty) in lines)
                {
                    s.Goods.TryAdd(gtin, new State.Good { Gtin = gtin, OwnerInn = who.Inn });
                    // In this stub a buffer becomes ready one millisecond per code after ordering,
                    // capped at one second (500 codes gives 0.5 s), whereas real СУЗ fills buffers
                    // on its own schedule.
                    var b = new State.SuzBuffer { Gtin = gtin, Total = qty, ReadyAt = DateTime.UtcNow.AddMilliseconds(Math.Min(qty, 1000)) };
                    var fresh = new HashSet<string>(StringComparer.Ordinal);
                    while (fresh.Count < qty)
                    {
                        var shortCode = "01" + gtin + "21" + RandomNumberGenerator.GetString(SerialChars, 13);
                        if (!s.Codes.ContainsKey(shortCode) && fresh.Add(shortCode)) b.Codes.Enqueue(Full(s, shortCode));
                    }
                    order.Buffers.Add(b);
                }
                s.SuzOrders[order.Id] = order;
                return Results.Json(new { omsId = who.OmsId, orderId = order.Id,
                    expectedCompleteTimestamp = new DateTimeOffset(order.Buffers.Max(x => x.ReadyAt)).ToUnixTimeMilliseconds() });
            }
        });

        app.MapGet(V3 + "/order/status", (HttpRequest req, string? omsId, string? orderId, string? gtin) =>
        {
            if (Client(s, req, omsId, out var who) is { } refused) return refused;
            lock (s.Gate)
            {
                if (Order(s, who, orderId) is not { } o) return Error(404, $"Заказ {orderId} не найден");
                var now = DateTime.UtcNow;
                return Results.Json(o.Buffers.Where(b => string.IsNullOrEmpty(gtin) || b.Gtin == gtin).Select(b => new
                {
                    omsId = o.OmsId, orderId = o.Id, gtin = b.Gtin, totalCodes = b.Total,
                    bufferStatus = now < b.ReadyAt ? "PENDING" : b.Codes.Count > 0 ? "ACTIVE" : "EXHAUSTED",
                    orderStatus = now < b.ReadyAt ? "CREATED" : "READY",
                    availableCodes = now < b.ReadyAt ? 0 : b.Codes.Count, leftInBuffer = b.Codes.Count,
                    poolsExhausted = now >= b.ReadyAt && b.Codes.Count == 0
                }).ToList());
            }
        });

        app.MapGet(V3 + "/codes", (HttpRequest req, string? omsId, string? orderId, string? gtin, int? quantity) =>
        {
            if (Client(s, req, omsId, out var who) is { } refused) return refused;
            lock (s.Gate)
            {
                if (Order(s, who, orderId) is not { } o || o.Buffers.FirstOrDefault(b => b.Gtin == gtin) is not { } b)
                    return Error(404, $"Заказ {orderId} с GTIN {gtin} не найден");
                if (DateTime.UtcNow < b.ReadyAt) return Error(400, "Буфер ещё не готов");
                var q = quantity ?? 0;
                if (q < 1 || q > b.Codes.Count) return Error(400, $"Запрошено {q} кодов, в буфере {b.Codes.Count}");
                var codes = new List<string>();
                for (var i = 0; i < q; i++)
                {
                    var c = b.Codes.Dequeue();
                    codes.Add(c);
                    s.Codes[State.ShortCode(c)] = new State.Code { Gtin = b.Gtin, Status = "EMITTED", OwnerInn = who.Inn, ProductGroup = o.ProductGroup };
                }
                return Results.Json(new { omsId = who.OmsId, codes, blockId = Guid.NewGuid().ToString() });
            }
        });

        app.MapPost(V3 + "/utilisation", (HttpRequest req, string? omsId, JsonElement body) =>
        {
            if (Client(s, req, omsId, out var who) is { } refused) return refused;
            var codes = body.TryGetProperty("sntins", out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(x => State.ShortCode(x.GetString() ?? "")).ToList() : [];
            if (codes.Count == 0) return Error(400, "В отчёте нет кодов");
            lock (s.Gate)
            {
                var errors = codes.Select(c => !s.Codes.TryGetValue(c, out var k) ? $"{c}: код не найден"
                        : k.OwnerInn != who.Inn ? $"{c}: код принадлежит другому участнику"
                        : k.Status != "EMITTED" ? $"{c}: статус {k.Status}, нужен EMITTED" : null)
                    .OfType<string>().ToList();
                // The report is accepted for checking and taken whole or not at all.
                if (errors.Count == 0)
                    foreach (var c in codes) { s.Codes[c].Status = "APPLIED"; s.Codes[c].AppliedAt = DateTime.UtcNow; }
                return Results.Json(new { omsId = who.OmsId, reportId = Guid.NewGuid().ToString() });
            }
        });
    }

    /// <summary>Checks clientToken and that omsId is its connection's; null when accepted.</summary>
    static IResult? Client(State s, HttpRequest req, string? omsId, out (string Inn, string OmsId) who)
    {
        lock (s.Gate)
            if (!s.SuzTokens.TryGetValue(req.Headers["clientToken"].ToString(), out who))
                return Error(401, "Нет действующего clientToken");
        return omsId == who.OmsId ? null : Error(403, $"omsId {omsId} не относится к подключению СУЗ участника {who.Inn}");
    }

    static State.SuzOrder? Order(State s, (string Inn, string OmsId) who, string? orderId) =>
        s.SuzOrders.GetValueOrDefault(orderId ?? "") is { } o && o.Inn == who.Inn && o.OmsId == who.OmsId ? o : null;

    /// <summary>Full code as СУЗ gives it: short code, GS, 91 key id, GS, 92 crypto tail (HMAC of the short code).</summary>
    static string Full(State s, string shortCode) =>
        shortCode + "\u001d91" + Convert.ToHexString(s.SuzKey, 0, 2) + "\u001d92"
        + Convert.ToBase64String(HMACSHA256.HashData(s.SuzKey, Encoding.ASCII.GetBytes(shortCode)));
}
