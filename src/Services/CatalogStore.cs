/*
 * Keeps the goods catalog in the SQLite file catalog.db, storing each item as JSON keyed by GTIN,
 * and joins goods with WB cards by article. Each method opens its own connection through Open,
 * which first creates any missing tables, so the methods work on a fresh data directory in any
 * order. ClearQuantities and ByGtins read the stored goods back through LoadGoods before acting.
 */
using System.Text.Json;
using GalviVik.Models;
using Microsoft.Data.Sqlite;

namespace GalviVik.Services;

/// <summary>
/// Локальная база каталога catalog.db: товары (goods), карточки WB (wb_card)
/// и пары штрихкод↔GTIN (barcode_gtin, её ведёт GtinPairStore).
/// </summary>
public static class CatalogStore
{
    /// <summary>
    /// One joined row from ByGtins: fields of the goods item plus the WB card found by its article,
    /// or null when there is none.
    /// </summary>
    public sealed class CatalogRow
    {
        public string Gtin { get; set; } = "";
        public string Name { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string WbArticle { get; set; } = "";
        public string WbName { get; set; } = "";
        public string WbNmId { get; set; } = "";
        public WbCard? Card { get; set; }
    }

    public static string DatabasePath => Path.Combine(AppPaths.DataDir, "catalog.db");

    public static SqliteConnection Open()
    {
        var cn = new SqliteConnection("Data Source=" + DatabasePath);
        try
        {
            cn.Open();
            using var c = cn.CreateCommand();
            // IF NOT EXISTS lets this run on every open without touching existing data.
            // UNIQUE(barcode, gtin) permits one row per pair.
            c.CommandText =
                "CREATE TABLE IF NOT EXISTS goods (gtin TEXT PRIMARY KEY, json TEXT NOT NULL);" +
                "CREATE TABLE IF NOT EXISTS wb_card (article TEXT PRIMARY KEY, nm_id TEXT, title TEXT, color TEXT, sizes TEXT);" +
                "CREATE TABLE IF NOT EXISTS barcode_gtin (barcode TEXT NOT NULL, gtin TEXT NOT NULL, unique_kiz INTEGER NOT NULL DEFAULT 0, " +
                "max_date TEXT, nm_id INTEGER NOT NULL DEFAULT 0, article TEXT, source TEXT, UNIQUE(barcode, gtin));";
            c.ExecuteNonQuery();
            return cn;
        }
        catch
        {
            // No caller receives the connection if CREATE fails, so it is closed here.
            cn.Dispose();
            throw;
        }
    }

    public static List<GoodsItem> LoadGoods()
    {
        var list = new List<GoodsItem>();
        using var cn = Open();
        using var c = cn.CreateCommand();
        // rowid order is the order in which items were first inserted, since the upsert keeps the
        // existing row. Rows whose JSON deserializes to null are skipped.
        c.CommandText = "SELECT json FROM goods ORDER BY rowid";
        using var r = c.ExecuteReader();
        while (r.Read())
            if (JsonSerializer.Deserialize(r.GetString(0), SettingsJsonContext.Default.GoodsItem) is { } g) list.Add(g);
        return list;
    }

    public static void SaveGoods(IEnumerable<GoodsItem> goods)
    {
        using var cn = Open();
        // All upserts share one transaction, so a failure before Commit leaves the table
        // unchanged. An existing GTIN has its JSON replaced, not duplicated.
        using var tx = cn.BeginTransaction();
        foreach (var g in goods)
        {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "INSERT INTO goods(gtin,json) VALUES($g,$j) ON CONFLICT(gtin) DO UPDATE SET json = excluded.json;";
            c.Parameters.AddWithValue("$g", g.Gtin);
            c.Parameters.AddWithValue("$j", JsonSerializer.Serialize(g, SettingsJsonContext.Default.GoodsItem));
            c.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Очистить справочник товаров (таблица goods); карточки WB и пары ШК↔GTIN остаются.</summary>
    public static int ClearGoods()
    {
        using var cn = Open();
        using var c = cn.CreateCommand();
        c.CommandText = "DELETE FROM goods";
        // Returns the number of deleted rows.
        return c.ExecuteNonQuery();
    }

    public static void ClearQuantities(IEnumerable<GoodsItem> goods)
    {
        var list = goods.ToList();
        // Quantities are zeroed in memory on every passed item, including ones not stored in the
        // database.
        foreach (var g in list) g.Quantity = 0;
        // The set of stored GTINs decides which items are written.
        var known = LoadGoods().Select(g => g.Gtin).ToHashSet(StringComparer.Ordinal);
        SaveGoods(list.Where(g => known.Contains(g.Gtin)));   // заглушка (товар не из каталога) в базу не попадает
    }

    public static Dictionary<string, CatalogRow> ByGtins(IEnumerable<string> gtins)
    {
        var wanted = new HashSet<string>(gtins, StringComparer.Ordinal);
        var cards = WbCardStore.All();
        var rows = new Dictionary<string, CatalogRow>(StringComparer.Ordinal);
        // GTINs with no goods row are absent from the result, and a GTIN repeated in the input
        // yields one entry.
        foreach (var g in LoadGoods().Where(g => wanted.Contains(g.Gtin)))
            rows[g.Gtin] = new CatalogRow
            {
                Gtin = g.Gtin, Name = g.Name, Barcode = g.SelectedBarcode,
                WbArticle = g.WbArticle, WbName = g.WbName, WbNmId = g.WbNmId,
                Card = cards.TryGetValue(g.WbArticle, out var card) ? card : null
            };
        return rows;
    }
}
