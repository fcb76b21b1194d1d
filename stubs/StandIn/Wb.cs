// Stand-in for Wildberries (marketplace-api v3 FBS, content-api cards, common-api seller info,
// seller-analytics excise report). Orders, supplies, stickers and sgtin metadata live in State and
// change with the calls. Seeding paths under /standin/wb/ exist only in this stand-in (WB has none):
// tests and tries put orders, cards and the seller there.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public sealed partial class State
{
    public sealed class WbOrder
    {
        public long Id; public string Rid = "", Article = "", CreatedAt = "", SupplyId = "";
        public long NmId, ChrtId; public List<string> Skus = [], Sgtins = [];
        public string SupplierStatus = "new", WbStatus = "waiting";
    }
    public sealed class WbSupply { public string Id = "", Name = "", CreatedAt = "", ClosedAt = ""; public bool Done; public List<long> Orders = []; }

    public readonly Dictionary<long, WbOrder> WbOrders = new();
    public readonly Dictionary<string, WbSupply> WbSupplies = new(StringComparer.Ordinal);
    public readonly List<JsonObject> WbCards = new();
    public string WbSellerName = "", WbSellerTin = "";
    public long WbNextOrderId = 4_000_000_000L + Random.Shared.Next(1_000_000);
    public int WbNextSupply = 1 + Random.Shared.Next(1_000_000);
}

static class Wb
{
    public static void Map(WebApplication app, State state)
    {
        var s = state;

        // ---- seeding (stand-in only) ----
        app.MapPost("/standin/wb/orders", async (HttpRequest req) =>
        {
            var body = await Body(req);
            var ids = new JsonArray();
            lock (s.Gate)
                foreach (var n in body?["orders"]?.AsArray() ?? [])
                {
                    var o = new State.WbOrder
                    {
                        Id = n?["id"]?.GetValue<long>() ?? s.WbNextOrderId++,
                        Article = (string?)n?["article"] ?? "", NmId = (long?)n?["nmId"] ?? 0, ChrtId = (long?)n?["chrtId"] ?? 0,
                        Skus = n?["skus"]?.AsArray().Select(x => (string?)x ?? "").ToList() ?? [],
                        CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    };
                    o.Rid = $"{o.Id}.0.0";
                    s.WbOrders[o.Id] = o;
                    ids.Add(o.Id);
                }
            return Results.Json(new JsonObject { ["orders"] = ids });
        });
        app.MapPost("/standin/wb/cards", async (HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate) foreach (var c in body?["cards"]?.AsArray() ?? []) if (c is JsonObject o) s.WbCards.Add((JsonObject)o.DeepClone());
            return Results.Ok();
        });
        app.MapPost("/standin/wb/seller", async (HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate) { s.WbSellerName = (string?)body?["name"] ?? ""; s.WbSellerTin = (string?)body?["tin"] ?? ""; }
            return Results.Ok();
        });

        // ---- marketplace-api: orders ----
        app.MapGet("/api/v3/orders/new", (HttpRequest req) => Auth(req) ?? Locked(s, () =>
            Results.Json(new JsonObject { ["orders"] = Arr(s.WbOrders.Values.Where(o => o.SupplierStatus == "new").OrderBy(o => o.Id).Select(OrderJson)) })));

        app.MapGet("/api/v3/orders", (HttpRequest req, int limit, long next, long? dateFrom) => Auth(req) ?? Locked(s, () =>
        {
            if (limit is < 1 or > 1000) return Results.BadRequest(new { message = "limit 1..1000" });
            var from = DateTimeOffset.FromUnixTimeSeconds(dateFrom ?? 0).UtcDateTime;
            var page = s.WbOrders.Values.Where(o => o.Id > next && DateTime.Parse(o.CreatedAt).ToUniversalTime() >= from)
                .OrderBy(o => o.Id).Take(limit).ToList();
            return Results.Json(new JsonObject { ["next"] = page.Count > 0 ? page[^1].Id : next, ["orders"] = Arr(page.Select(OrderJson)) });
        }));

        app.MapPost("/api/v3/orders/status", async (HttpRequest req) =>
        {
            if (Auth(req) is { } a) return a;
            var ids = Ids(await Body(req));
            if (ids.Count is 0 or > 1000) return Results.BadRequest(new { message = "orders: 1..1000 ids" });
            return Locked(s, () => Results.Json(new JsonObject
            {
                ["orders"] = Arr(ids.Where(s.WbOrders.ContainsKey).Select(id => (JsonNode)new JsonObject
                    { ["id"] = id, ["supplierStatus"] = s.WbOrders[id].SupplierStatus, ["wbStatus"] = s.WbOrders[id].WbStatus }))
            }));
        });

        app.MapPatch("/api/v3/orders/{orderId:long}/cancel", (HttpRequest req, long orderId) => Auth(req) ?? Locked(s, () =>
        {
            if (!s.WbOrders.TryGetValue(orderId, out var o)) return Results.NotFound();
            if (o.SupplierStatus is "complete" or "cancel") return Results.Conflict(new { message = "status " + o.SupplierStatus });
            o.SupplierStatus = "cancel"; o.WbStatus = "canceled";
            if (s.WbSupplies.TryGetValue(o.SupplyId, out var sup)) sup.Orders.Remove(o.Id);
            return Results.NoContent();
        }));

        app.MapPost("/api/v3/orders/stickers", async (HttpRequest req, string type, int width, int height) =>
        {
            if (Auth(req) is { } a) return a;
            // This stub accepts only png stickers. Wildberries also serves svg and the zpl types
            // (zplv, zplh) in the same two sizes.
            if (type != "png" || !((width == 58 && height == 40) || (width == 40 && height == 30)))
                return Results.BadRequest(new { message = "type png, size 58x40 or 40x30" });
            var ids = Ids(await Body(req));
            if (ids.Count is 0 or > 100) return Results.BadRequest(new { message = "orders: 1..100 ids" });
            return Locked(s, () =>
            {
                // Стикер есть только у задания на сборке.
                var bad = ids.Where(id => !s.WbOrders.TryGetValue(id, out var o) || o.SupplierStatus != "confirm").ToList();
                if (bad.Count > 0) return Results.Conflict(new { message = "not on assembly: " + string.Join(",", bad) });
                return Results.Json(new JsonObject
                {
                    ["stickers"] = Arr(ids.Select(id =>
                    {
                        var (pa, pb) = ((id / 10000).ToString(), (id % 10000).ToString("D4"));
                        return (JsonNode)new JsonObject
                        {
                            // The file holds only partA and partB as digits drawn by Png.Digits,
                            // with no scannable barcode like the one on a Wildberries sticker, so
                            // the barcode field exists here as text alone.
                            ["orderId"] = id, ["partA"] = pa, ["partB"] = pb, ["barcode"] = "*" + pa + pb,
                            ["file"] = Convert.ToBase64String(Png.Digits(pa + " " + pb, width * 8, height * 8)),
                        };
                    }))
                });
            });
        });

        app.MapPut("/api/v3/orders/{orderId:long}/meta/sgtin", async (HttpRequest req, long orderId) =>
        {
            if (Auth(req) is { } a) return a;
            var codes = (await Body(req))?["sgtins"]?.AsArray().Select(x => (string?)x ?? "").ToList() ?? [];
            if (codes.Count == 0 || codes.Any(c => c.Length is < 16 or > 135)) return Results.BadRequest(new { message = "sgtins: 16..135 chars each" });
            return Locked(s, () =>
            {
                if (!s.WbOrders.TryGetValue(orderId, out var o)) return Results.NotFound();
                if (o.SupplierStatus != "confirm") return Results.Conflict(new { message = "order is not on assembly" });
                o.Sgtins = codes;
                return Results.NoContent();
            });
        });

        app.MapGet("/api/v3/orders/{orderId:long}/meta", (HttpRequest req, long orderId) => Auth(req) ?? Locked(s, () =>
            s.WbOrders.TryGetValue(orderId, out var o)
                ? Results.Json(new JsonObject { ["meta"] = new JsonObject { ["sgtin"] = Arr(o.Sgtins.Select(x => (JsonNode)x)) } })
                : Results.NotFound()));

        // ---- marketplace-api: supplies ----
        app.MapGet("/api/v3/supplies", (HttpRequest req, int limit, long next) => Auth(req) ?? Locked(s, () =>
        {
            var page = s.WbSupplies.Values.OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).Skip((int)next).Take(limit).ToList();
            return Results.Json(new JsonObject
            {
                ["next"] = next + page.Count,
                ["supplies"] = Arr(page.Select(x => (JsonNode)new JsonObject
                    { ["id"] = x.Id, ["name"] = x.Name, ["createdAt"] = x.CreatedAt, ["closedAt"] = x.ClosedAt.Length > 0 ? x.ClosedAt : null, ["done"] = x.Done }))
            });
        }));

        app.MapPost("/api/v3/supplies", async (HttpRequest req) =>
        {
            if (Auth(req) is { } a) return a;
            var name = (string?)(await Body(req))?["name"] ?? "";
            if (name.Length is < 1 or > 128) return Results.BadRequest(new { message = "name 1..128" });
            return Locked(s, () =>
            {
                var sup = new State.WbSupply { Id = $"WB-GI-{s.WbNextSupply++}", Name = name, CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
                s.WbSupplies[sup.Id] = sup;
                return Results.Json(new JsonObject { ["id"] = sup.Id }, statusCode: 201);
            });
        });

        app.MapGet("/api/v3/supplies/{supplyId}/orders", (HttpRequest req, string supplyId) => Auth(req) ?? Locked(s, () =>
            s.WbSupplies.TryGetValue(supplyId, out var sup)
                ? Results.Json(new JsonObject { ["orders"] = Arr(sup.Orders.Select(id => OrderJson(s.WbOrders[id]))) })
                : Results.NotFound()));

        app.MapPatch("/api/v3/supplies/{supplyId}/orders/{orderId:long}", (HttpRequest req, string supplyId, long orderId) => Auth(req) ?? Locked(s, () =>
        {
            if (!s.WbSupplies.TryGetValue(supplyId, out var sup) || !s.WbOrders.TryGetValue(orderId, out var o)) return Results.NotFound();
            if (sup.Done || o.SupplierStatus is not ("new" or "confirm")) return Results.Conflict(new { message = "supply closed or order not movable" });
            if (s.WbSupplies.TryGetValue(o.SupplyId, out var old)) old.Orders.Remove(o.Id);
            sup.Orders.Add(o.Id);
            o.SupplyId = sup.Id; o.SupplierStatus = "confirm";
            return Results.NoContent();
        }));

        app.MapPatch("/api/v3/supplies/{supplyId}/deliver", (HttpRequest req, string supplyId) => Auth(req) ?? Locked(s, () =>
        {
            if (!s.WbSupplies.TryGetValue(supplyId, out var sup)) return Results.NotFound();
            sup.Done = true; sup.ClosedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            foreach (var id in sup.Orders) { s.WbOrders[id].SupplierStatus = "complete"; s.WbOrders[id].WbStatus = "sorted"; }
            return Results.NoContent();
        }));

        // ---- content-api: cards, cursor by nmID ----
        app.MapPost("/content/v2/get/cards/list", async (HttpRequest req) =>
        {
            if (Auth(req) is { } a) return a;
            var cur = (await Body(req))?["settings"]?["cursor"];
            int limit = (int?)cur?["limit"] ?? 100;
            long after = (long?)cur?["nmID"] ?? 0;
            return Locked(s, () =>
            {
                // Paging here goes by nmID alone, and the cursor's updatedAt is only echoed back.
                // The Wildberries content API takes both updatedAt and nmID from the previous
                // cursor to find the next page.
                var page = s.WbCards.OrderBy(c => (long?)c["nmID"] ?? 0).Where(c => ((long?)c["nmID"] ?? 0) > after).Take(limit).ToList();
                var last = page.Count > 0 ? (long?)page[^1]["nmID"] ?? 0 : after;
                var lastAt = page.Count > 0 ? page[^1]["updatedAt"]?.DeepClone() : cur?["updatedAt"]?.DeepClone();
                return Results.Json(new JsonObject
                {
                    ["cards"] = Arr(page.Select(c => c.DeepClone())),
                    ["cursor"] = new JsonObject { ["updatedAt"] = lastAt, ["nmID"] = last, ["total"] = page.Count },
                });
            });
        });

        // ---- common-api: seller; seller-analytics: excise report from the codes bound to orders ----
        app.MapGet("/api/v1/seller-info", (HttpRequest req) => Auth(req) ?? Locked(s, () =>
            Results.Json(new JsonObject { ["name"] = s.WbSellerName, ["tin"] = s.WbSellerTin, ["tradeMark"] = s.WbSellerName,
                // The seller's id: one per token.
                ["sid"] = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(req.Headers.Authorization.ToString()))[..16]).ToString() })));

        app.MapPost("/api/v1/analytics/excise-report", (HttpRequest req, string? dateFrom, string? dateTo) => Auth(req) ?? Locked(s, () =>
        {
            var from = DateTime.TryParse(dateFrom, out var f) ? f : DateTime.MinValue;
            var to = DateTime.TryParse(dateTo, out var t) ? t : DateTime.MaxValue;
            var rows = s.WbOrders.Values.Where(o => o.Sgtins.Count > 0 && DateTime.Parse(o.CreatedAt) >= from && DateTime.Parse(o.CreatedAt) <= to)
                .SelectMany(o => o.Sgtins.Select(k => (JsonNode)new JsonObject
                {
                    ["barcode"] = o.Skus.FirstOrDefault(x => x.Length == 13) ?? o.Skus.FirstOrDefault() ?? "",
                    ["excise_short"] = k.Split('\u001d')[0], ["nm_id"] = o.NmId, ["srid"] = o.Rid,
                }));
            return Results.Json(new JsonObject { ["response"] = new JsonObject { ["data"] = Arr(rows) } });
        }));
    }

    /// <summary>
    /// Any non-blank Authorization header passes this check, so every handler accepts any token.
    /// Wildberries itself answers 401 to a token it did not issue.
    /// </summary>
    static IResult? Auth(HttpRequest req) =>
        string.IsNullOrWhiteSpace(req.Headers.Authorization) ? Results.Unauthorized() : null;

    static IResult Locked(State s, Func<IResult> f) { lock (s.Gate) return f(); }

    static async Task<JsonNode?> Body(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body); } catch { return null; }
    }

    static List<long> Ids(JsonNode? body) => body?["orders"]?.AsArray().Select(x => (long?)x ?? 0).Distinct().ToList() ?? [];

    static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.ToArray());

    static JsonNode OrderJson(State.WbOrder o) => new JsonObject
    {
        ["id"] = o.Id, ["rid"] = o.Rid, ["article"] = o.Article, ["nmId"] = o.NmId, ["chrtId"] = o.ChrtId,
        ["skus"] = Arr(o.Skus.Select(x => (JsonNode)x)), ["createdAt"] = o.CreatedAt,
        ["supplyId"] = o.SupplyId.Length > 0 ? o.SupplyId : null,
        ["requiredMeta"] = new JsonArray("sgtin"), ["optionalMeta"] = new JsonArray(),
        ["meta"] = new JsonObject { ["sgtin"] = Arr(o.Sgtins.Select(x => (JsonNode)x)) },
    };
}

/// <summary>RGB PNG of a WB sticker: the given digits in a 3x5 block font and the magenta «WB» plate in the top
/// right corner (zlib via System.IO.Compression).</summary>
static class Png
{
    static readonly string[] Font = ["111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
        "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111"];

    public static byte[] Digits(string text, int w, int h)
    {
        var px = new byte[w * h * 3];
        Array.Fill(px, (byte)255);
        void Set(int x, int y, byte r, byte g, byte b) { int i = (y * w + x) * 3; (px[i], px[i + 1], px[i + 2]) = (r, g, b); }
        int plate = h / 4;
        for (int y = 2; y < 2 + plate; y++)
            for (int x = w - 2 - plate; x < w - 2; x++) Set(x, y, 203, 17, 171);
        int scale = Math.Max(1, Math.Min(h / 7, w / (text.Length * 4 + 1)));
        int x0 = (w - text.Length * 4 * scale) / 2, y0 = (h - 5 * scale) / 2;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] is < '0' or > '9') continue;
            for (int cy = 0; cy < 5 * scale; cy++)
                for (int cx = 0; cx < 3 * scale; cx++)
                    if (Font[text[i] - '0'][cy / scale * 3 + cx / scale] == '1')
                        Set(x0 + i * 4 * scale + cx, y0 + cy, 0, 0, 0);
        }
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (int y = 0; y < h; y++) { z.WriteByte(0); z.Write(px, y * w * 3, w * 3); }
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 2; // 8-bit RGB
        Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var buf = new byte[data.Length + 12];
        BE(buf, 0, (uint)data.Length);
        System.Text.Encoding.ASCII.GetBytes(type, 0, 4, buf, 4);
        data.CopyTo(buf, 8);
        BE(buf, buf.Length - 4, Crc(buf.AsSpan(4, data.Length + 4)));
        s.Write(buf);
    }

    static uint Crc(ReadOnlySpan<byte> b)
    {
        uint c = 0xFFFFFFFF;
        foreach (var x in b) { c ^= x; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
        return ~c;
    }

    static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
}
