/*
 * Keeps WB content cards in the wb_card table of the catalog database, keyed by seller article,
 * with the sizes stored as a JSON object mapping barcode to size. All loads every row into a
 * dictionary, and Save upserts a batch of cards in one transaction.
 */
using System.Text.Json;

namespace GalviVik.Services;

/// <summary>Карточка WB (контент): название, цвет, размеры по баркодам.</summary>
public sealed class WbCard
{
    public string Article { get; set; } = "";
    public string NmId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Color { get; set; } = "";
    public Dictionary<string, string> Sizes { get; set; } = new();

    /// <summary>
    /// A null barcode counts as empty, and surrounding spaces are trimmed before the lookup. An
    /// unknown barcode gives an empty string.
    /// </summary>
    public string SizeFor(string barcode) => Sizes.TryGetValue((barcode ?? "").Trim(), out var s) ? s : "";
}

/// <summary>Карточки WB в catalog.db (таблица wb_card), по артикулу продавца.</summary>
public static class WbCardStore
{
    public static Dictionary<string, WbCard> All()
    {
        var cards = new Dictionary<string, WbCard>(StringComparer.Ordinal);
        using var cn = CatalogStore.Open();
        using var c = cn.CreateCommand();
        c.CommandText = "SELECT article,nm_id,title,color,sizes FROM wb_card";
        using var r = c.ExecuteReader();
        // NULL columns become empty values, and sizes JSON that deserializes to null becomes an
        // empty map.
        while (r.Read())
            cards[r.GetString(0)] = new WbCard
            {
                Article = r.GetString(0),
                NmId = r.IsDBNull(1) ? "" : r.GetString(1),
                Title = r.IsDBNull(2) ? "" : r.GetString(2),
                Color = r.IsDBNull(3) ? "" : r.GetString(3),
                Sizes = r.IsDBNull(4) ? new() : JsonSerializer.Deserialize(r.GetString(4), LicenseJsonContext.Default.DictionaryStringString) ?? new()
            };
        return cards;
    }

    /// <summary>Записать карточки (по артикулу; прежняя карточка с тем же артикулом заменяется).</summary>
    public static void Save(IEnumerable<WbCard> cards)
    {
        using var cn = CatalogStore.Open();
        using var tx = cn.BeginTransaction();
        // Cards with an empty article are skipped. If an article appears twice in the input, the
        // later card wins.
        foreach (var card in cards.Where(x => x.Article.Length > 0))
        {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            // ON CONFLICT(article) relies on article being unique in wb_card. An existing row is
            // overwritten column by column, sizes included, not merged.
            c.CommandText = "INSERT INTO wb_card(article,nm_id,title,color,sizes) VALUES($a,$n,$t,$c,$s) " +
                "ON CONFLICT(article) DO UPDATE SET nm_id = excluded.nm_id, title = excluded.title, color = excluded.color, sizes = excluded.sizes;";
            c.Parameters.AddWithValue("$a", card.Article);
            c.Parameters.AddWithValue("$n", card.NmId);
            c.Parameters.AddWithValue("$t", card.Title);
            c.Parameters.AddWithValue("$c", card.Color);
            c.Parameters.AddWithValue("$s", JsonSerializer.Serialize(card.Sizes, LicenseJsonContext.Default.DictionaryStringString));
            c.ExecuteNonQuery();
        }
        // Nothing is kept unless the loop finishes: an exception disposes the transaction
        // uncommitted, which rolls back the rows already written.
        tx.Commit();
    }
}
