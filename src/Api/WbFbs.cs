/*
 * Turns WB marketplace and content replies into FbsSupply, FbsOrder, FbsSticker, MetaSgtin and
 * WbCard objects. All HTTP goes through WbClient with a token the caller supplies. Paged lists
 * (supplies, orders, cards) loop on a cursor until a short page or a cursor that does not move,
 * while calls by id (statuses, stickers) split the id list into batches. GetAssemblyOrdersAsync
 * pages through orders, then joins in GetStatusesAsync to keep only orders at the assembly status.
 * The Orders, OrdersBody and StrList helpers parse order arrays, build {"orders":[…]} bodies and
 * read string arrays without throwing on odd shapes.
 */
using System.Text.Json;
using GalviVik.Services;

namespace GalviVik.Api;

/// <summary>
/// FBS WB (marketplace API v3) поверх WbClient: сборочные задания, их статусы, поставки (сборки),
/// стикеры, коды маркировки (sgtin) заданий; карточки контента для каталога.
/// </summary>
public static class WbFbs
{
    /// <summary>Новая поставка; возвращает её id.</summary>
    public static async Task<string> CreateSupplyAsync(string token, string name)
    {
        // The body is {"name": name}, serialized through LicenseJsonContext so the name is
        // JSON-escaped.
        var root = await WbClient.MarketPostAsync(token, "/api/v3/supplies", null,
            JsonSerializer.Serialize(new Dictionary<string, string> { ["name"] = name }, LicenseJsonContext.Default.DictionaryStringString));
        // A null reply or a reply without an id gives "", which is reported as WbRequestException
        // with code 0.
        var id = root is { } r ? WbClient.Str(r, "id") ?? "" : "";
        if (id.Length == 0) throw new WbRequestException(0, "WB не вернул id поставки (проверьте токен)");
        return id;
    }

    /// <summary>Все поставки продавца (постранично, по 1000).</summary>
    public static async Task<List<FbsSupply>> GetSuppliesAsync(string token)
    {
        var list = new List<FbsSupply>();
        // A cursor of 0 requests the first page. Later values come from each reply's "next".
        long next = 0;
        while (true)
        {
            var root = await WbClient.MarketGetAsync(token, "/api/v3/supplies",
                new Dictionary<string, object?> { ["limit"] = 1000, ["next"] = next });
            // A reply without a "supplies" array ends paging and keeps what has already been
            // collected.
            if (root is not { } r || !r.TryGetProperty("supplies", out var arr) || arr.ValueKind != JsonValueKind.Array) break;
            foreach (var it in arr.EnumerateArray())
                list.Add(new FbsSupply
                {
                    Id = WbClient.Str(it, "id") ?? "",
                    Name = WbClient.Str(it, "name") ?? "",
                    CreatedAt = WbClient.Str(it, "createdAt") ?? "",
                    Done = it.TryGetProperty("done", out var d) && d.ValueKind == JsonValueKind.True
                });
            // A missing "next" counts as 0, which stops paging below.
            var n = WbClient.Long(r, "next") ?? 0;
            // Страница неполная или курсор не сдвинулся — дальше нечего.
            if (arr.GetArrayLength() < 1000 || n == 0 || n == next) break;
            next = n;
        }
        return list;
    }

    /// <summary>Id сборочных заданий поставки.</summary>
    public static async Task<List<long>> GetSupplyOrderIdsAsync(string token, string supplyId) =>
        Orders(await WbClient.MarketGetAsync(token, "/api/v3/supplies/" + Uri.EscapeDataString(supplyId) + "/orders")).Select(o => o.Id).ToList();

    /// <summary>Статусы заданий: id → (supplierStatus, wbStatus). Запрос — до 1000 id.</summary>
    public static async Task<Dictionary<long, (string, string)>> GetStatusesAsync(string token, List<long> orderIds)
    {
        var map = new Dictionary<long, (string, string)>();
        // Duplicate ids are removed before batching. For example, 2,500 distinct ids give requests
        // of 1000, 1000 and 500. An empty list sends no request and returns an empty map.
        foreach (var chunk in orderIds.Distinct().Chunk(1000))
        {
            var root = await WbClient.MarketPostAsync(token, "/api/v3/orders/status", null, OrdersBody(chunk));
            // A batch with an unusable reply is skipped, so its ids are simply missing from the
            // map.
            if (root is not { } r || !r.TryGetProperty("orders", out var arr) || arr.ValueKind != JsonValueKind.Array) continue;
            // Items without an id are ignored, and a repeated id keeps the last status seen.
            foreach (var it in arr.EnumerateArray())
                if (WbClient.Long(it, "id") is { } id)
                    map[id] = (WbClient.Str(it, "supplierStatus") ?? "", WbClient.Str(it, "wbStatus") ?? "");
        }
        return map;
    }

    /// <summary>Новые сборочные задания (ещё не взятые в сборку).</summary>
    public static async Task<List<FbsOrder>> GetNewOrdersAsync(string token) =>
        Orders(await WbClient.MarketGetAsync(token, "/api/v3/orders/new"));

    /// <summary>
    /// Сборочные задания за последние <paramref name="days"/> суток со статусами; оставляет только
    /// «на сборке» (supplierStatus confirm) — к ним и привязывается КИЗ.
    /// </summary>
    public static async Task<List<FbsOrder>> GetAssemblyOrdersAsync(string token, int days)
    {
        var list = new List<FbsOrder>();
        long next = 0;
        // Days of 0 or less are raised to 1. For example, days = 7 sends dateFrom as the Unix
        // seconds of now minus 7 days.
        var from = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, days)).ToUnixTimeSeconds();
        while (true)
        {
            var root = await WbClient.MarketGetAsync(token, "/api/v3/orders",
                new Dictionary<string, object?> { ["limit"] = 1000, ["next"] = next, ["dateFrom"] = from });
            var page = Orders(root);
            list.AddRange(page);
            // A null reply or a missing "next" gives 0, which ends paging.
            var n = root is { } r ? WbClient.Long(r, "next") ?? 0 : 0;
            // The same stop rule as for supplies: a page shorter than 1000, a zero cursor, or a
            // cursor equal to the one just used.
            if (page.Count < 1000 || n == 0 || n == next) break;
            next = n;
        }
        // Statuses are fetched in one pass for every order collected, in batches of 1000 inside
        // GetStatusesAsync.
        var st = await GetStatusesAsync(token, list.Select(o => o.Id).ToList());
        foreach (var o in list)
            if (st.TryGetValue(o.Id, out var s)) (o.SupplierStatus, o.WbStatus) = s;
        // Filtering happens only after statuses are filled in, because the order list itself
        // carries no supplierStatus.
        return list.Where(o => o.SupplierStatus == FbsSupplyAudit.AssemblyStatus).ToList();
    }

    /// <summary>Стикеры заданий (PNG в base64), до 100 за запрос; размер 58x40 или 40x30.</summary>
    public static async Task<List<FbsSticker>> GetStickersAsync(string token, List<long> orderIds, int width = 58, int height = 40)
    {
        var list = new List<FbsSticker>();
        // Batches of 100 distinct ids. For example, 250 ids make three requests.
        foreach (var chunk in orderIds.Distinct().Chunk(100))
        {
            var root = await WbClient.MarketPostAsync(token, "/api/v3/orders/stickers",
                new Dictionary<string, object?> { ["type"] = "png", ["width"] = width, ["height"] = height }, OrdersBody(chunk));
            if (root is not { } r || !r.TryGetProperty("stickers", out var arr) || arr.ValueKind != JsonValueKind.Array) continue;
            foreach (var it in arr.EnumerateArray())
                list.Add(new FbsSticker
                {
                    OrderId = WbClient.Long(it, "orderId") ?? 0,
                    PartA = WbClient.Str(it, "partA") ?? "",
                    PartB = WbClient.Str(it, "partB") ?? "",
                    Barcode = WbClient.Str(it, "barcode") ?? "",
                    File = WbClient.Str(it, "file") ?? ""
                });
        }
        return list;
    }

    /// <summary>Привязать коды маркировки к заданию.</summary>
    public static Task SetSgtinAsync(string token, long orderId, List<string> codes) =>
        WbClient.MarketPutAsync(token, $"/api/v3/orders/{orderId}/meta/sgtin", null,
            "{\"sgtins\":" + JsonSerializer.Serialize(codes, JsonContext.Default.ListString) + "}");

    /// <summary>Коды маркировки, привязанные к заданию в WB.</summary>
    public static async Task<MetaSgtin> GetMetaSgtinAsync(string token, long orderId)
    {
        var m = new MetaSgtin();
        var root = await WbClient.MarketGetAsync(token, $"/api/v3/orders/{orderId}/meta");
        // Without a "meta" object the result stays empty: no codes and an empty Decision.
        if (root is { } r && r.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object)
        {
            m.Codes.AddRange(StrList(meta, "sgtin"));
            m.Decision = WbClient.Str(meta, "decision") ?? "";
        }
        return m;
    }

    /// <summary>Карточки товаров (контент): артикул, nmId, название, цвет, размер по баркодам.</summary>
    public static async Task<List<WbCard>> GetCardsAsync(string token)
    {
        var list = new List<WbCard>();
        // The first request sends only the limit. Later requests add updatedAt and nmID from the
        // previous reply.
        string cursor = "{\"limit\":100}";
        while (true)
        {
            // withPhoto -1 is sent in every request, so the same filter is kept while paging.
            var root = await WbClient.ContentPostAsync(token, "/content/v2/get/cards/list",
                "{\"settings\":{\"cursor\":" + cursor + ",\"filter\":{\"withPhoto\":-1}}}");
            if (root is not { } r || !r.TryGetProperty("cards", out var arr) || arr.ValueKind != JsonValueKind.Array) break;
            foreach (var c in arr.EnumerateArray())
            {
                // nmID is read as a string here, while order parsing reads nmId as a number.
                var card = new WbCard { Article = WbClient.Str(c, "vendorCode") ?? "", NmId = WbClient.Str(c, "nmID") ?? "", Title = WbClient.Str(c, "title") ?? "" };
                // The values of the "Цвет" characteristic are joined with ", ". If that
                // characteristic appears twice, the later one wins.
                if (c.TryGetProperty("characteristics", out var ch) && ch.ValueKind == JsonValueKind.Array)
                    foreach (var x in ch.EnumerateArray())
                        if (WbClient.Str(x, "name") == "Цвет") card.Color = string.Join(", ", StrList(x, "value"));
                // Each SKU maps to its size's techSize. A SKU repeated across sizes keeps the last
                // techSize.
                if (c.TryGetProperty("sizes", out var sz) && sz.ValueKind == JsonValueKind.Array)
                    foreach (var s in sz.EnumerateArray())
                        foreach (var sku in StrList(s, "skus"))
                            card.Sizes[sku] = WbClient.Str(s, "techSize") ?? "";
                list.Add(card);
            }
            // Курсор следующей страницы — updatedAt и nmID последней карточки.
            if (arr.GetArrayLength() < 100 || !r.TryGetProperty("cursor", out var cur)) break;
            // updatedAt is serialized as a JSON string so it is quoted and escaped. nmID is
            // written as a number, defaulting to 0.
            cursor = $"{{\"limit\":100,\"updatedAt\":{JsonSerializer.Serialize(WbClient.Str(cur, "updatedAt") ?? "", JsonContext.Default.String)},\"nmID\":{WbClient.Long(cur, "nmID") ?? 0}}}";
        }
        return list;
    }

    /// <summary>
    /// For example, ids 1 and 2 give {"orders":[1,2]}. Numbers need no escaping.
    /// </summary>
    private static string OrdersBody(IEnumerable<long> ids) => "{\"orders\":[" + string.Join(",", ids) + "]}";

    /// <summary>
    /// A missing or non-array "orders" gives an empty list. Absent fields become 0, "" or empty
    /// lists, and Sgtins are read from meta.sgtin when a meta element exists.
    /// </summary>
    private static List<FbsOrder> Orders(JsonElement? root)
    {
        var list = new List<FbsOrder>();
        if (root is not { } r || !r.TryGetProperty("orders", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var it in arr.EnumerateArray())
            list.Add(new FbsOrder
            {
                Id = WbClient.Long(it, "id") ?? 0,
                Rid = WbClient.Str(it, "rid") ?? "",
                Article = WbClient.Str(it, "article") ?? "",
                NmId = WbClient.Long(it, "nmId") ?? 0,
                ChrtId = WbClient.Long(it, "chrtId") ?? 0,
                Skus = StrList(it, "skus"),
                RequiredMeta = StrList(it, "requiredMeta"),
                OptionalMeta = StrList(it, "optionalMeta"),
                Sgtins = it.TryGetProperty("meta", out var m) ? StrList(m, "sgtin") : [],
                SupplyId = WbClient.Str(it, "supplyId") ?? ""
            });
        return list;
    }

    /// <summary>
    /// Strings are kept as they are, and any other item as its raw JSON, so 5 becomes "5". Empty
    /// strings are dropped. A non-object element or a missing or non-array property gives an empty
    /// list.
    /// </summary>
    private static List<string> StrList(JsonElement el, string prop) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.GetRawText()).Where(x => x.Length > 0).ToList()
            : [];
}
