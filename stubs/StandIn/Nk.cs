// Stand-in for the Национальный каталог (нк.национальный-каталог.рф): the goods card
// (/v3/feed-product?gtin=) and its permit document (/v4/rd-info-by-gtin), answered from the goods
// kept in State.Goods (see TrueApi.cs). Access by a True API bearer token, as the program sends.
using System.Text.Json;

namespace StandIn;

static class Nk
{
    public static void Map(WebApplication app, State state)
    {
        app.MapGet("/v3/feed-product", (HttpRequest req, string? gtin) =>
        {
            if (state.InnOfBearer(req) == null) return Results.Json(new { error = "Нет токена" }, statusCode: 401);
            lock (state.Gate)
            {
                if (state.Goods.GetValueOrDefault(gtin ?? "") is not { } g) return Results.Json(new { result = Array.Empty<object>() });
                var attrs = new List<object> { new { attr_id = 13933, attr_value = g.Tnved } };
                if (g.DocNumber.Length > 0)
                    attrs.Add(new { attr_id = g.DocAttrId, attr_value = g.DocNumber + ":::" + g.DocDate });
                return Results.Json(new
                {
                    result = new[]
                    {
                        new
                        {
                            gtin = g.Gtin, good_name = g.Name, producer_inn = g.OwnerInn, producer_name = g.ProducerName,
                            good_status = g.Status, is_kit = g.IsKit, is_set = g.IsSet,
                            set_gtins = g.SetGtins.Select(x => new { gtin = x.Gtin, quantity = x.Quantity }),
                            good_attrs = attrs
                        }
                    }
                });
            }
        });

        app.MapPost("/v4/rd-info-by-gtin", (HttpRequest req, JsonElement body) =>
        {
            if (state.InnOfBearer(req) == null) return Results.Json(new { error = "Нет токена" }, statusCode: 401);
            var gtin = body.TryGetProperty("gtin", out var v) ? v.GetString() ?? "" : "";
            lock (state.Gate)
            {
                var docs = state.Goods.GetValueOrDefault(gtin) is { DocNumber.Length: > 0 } g
                    ? new[] { new { attr_id = g.DocAttrId, number = g.DocNumber, from_date = g.DocDate, to_date = g.DocDateTo,
                        status = g.DocDateTo.Length == 0 || DateTime.TryParse(g.DocDateTo, out var to) && to >= DateTime.Today ? "Действует" : "Прекращён",
                        product_tnved = g.Tnved } }
                    : [];
                return Results.Json(new { result = new { documents = docs } });
            }
        });
    }
}
