/*
 * Keeps barcode–GTIN pairs in the barcode_gtin table of the catalog database, fed from a source
 * database of KIZ codes and from manual entries. ReadSourceTable reads raw rows read-only, groups
 * them by sku and the GTIN taken from each KIZ, and counts distinct KIZ strings. LoadFromSource
 * passes those groups to MergePairs, which adds a GTIN↔GTIN pair for each and upserts everything
 * in one transaction. Remember writes one pair and its self pair directly. FindGtins, AllPairs and
 * Count read the table back, giving an empty list or zero when the database fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace GalviVik.Services;

/// <summary>
/// База «Штрихкод↔GTIN»: пары хранятся в общей локальной базе каталога
/// (таблица barcode_gtin).
///
/// Пары берутся из исходной базы с КИЗами: ШК — столбец sku, GTIN —
/// из КИЗа. Для каждой пары считается число уникальных КИЗов.
/// </summary>
public static class GtinPairStore
{
    /// <summary>Сколько КИЗов нужно, чтобы пара стала подтверждённой.</summary>
    public const int MinConfirm = 3;

    /// <summary>
    /// Pairs live in the same file as the catalog, not in a separate database.
    /// </summary>
    public static string DatabasePath => CatalogStore.DatabasePath;

    /// <summary>
    /// Each method opens its own connection here and disposes it before returning; no connection is
    /// kept between calls.
    /// </summary>
    private static SqliteConnection Open() => CatalogStore.Open();

    /// <summary>Берёт пары из таблицы исходной базы (столбцы sku, kiz,
    /// article, nm_id, created_at) и вливает их в нашу базу. Исходная
    /// база открывается только на чтение. Возвращает число затронутых
    /// записей.</summary>
    public static int LoadFromSource(string sourceDbPath, string table = "feed")
    {
        // A missing file and a failed read both give an empty list, so either case returns 0
        // without touching the local table.
        var pairs = ReadSourceTable(sourceDbPath, table);
        if (pairs.Count == 0) return 0;
        return MergePairs(pairs, $"из «{table}»");
    }

    /// <summary>
    /// Returns the sum of changes SQLite reports for each upsert, self pairs included: two input
    /// pairs whose barcode differs from a valid GTIN become four upserts. If any statement throws,
    /// the transaction is disposed without Commit, so none of the batch is kept, and 0 is returned;
    /// where only labels the log lines.
    /// </summary>
    public static int MergePairs(IEnumerable<GtinPair> pairs, string where)
    {
        var expanded = ExpandWithSelfPairs(pairs).ToList();
        if (expanded.Count == 0) return 0;
        try
        {
            using var cn = Open();
            using var tx = cn.BeginTransaction();
            var rows = 0;
            foreach (var p in expanded)
            {
                using var up = cn.CreateCommand();
                up.Transaction = tx;   // все upsert'ы — одна транзакция
                // On an existing (barcode, gtin) row, unique_kiz keeps the larger count rather
                // than the sum, so reloading the same source does not inflate it. max_date keeps
                // the greater text. nm_id changes only to a nonzero value, and article is filled
                // only when empty. source gets the new name appended with '+' unless that name
                // already occurs inside it: merging "orders" into "feed" gives "feed+orders", and
                // merging "feed" again leaves it unchanged.
                up.CommandText =
                    "INSERT INTO barcode_gtin(barcode,gtin,unique_kiz,max_date,nm_id,article,source) VALUES($b,$g,$u,$d,$n,$a,$s) ON CONFLICT(barcode,gtin) DO UPDATE SET unique_kiz = MAX(unique_kiz, excluded.unique_kiz), max_date   = MAX(COALESCE(max_date,''), COALESCE(excluded.max_date,'')), nm_id      = CASE WHEN excluded.nm_id <> 0 THEN excluded.nm_id ELSE nm_id END, article    = CASE WHEN COALESCE(article,'') = '' THEN excluded.article ELSE article END, source     = CASE WHEN COALESCE(source,'') = '' THEN excluded.source                   WHEN instr(source, excluded.source) > 0 THEN source                   ELSE source || '+' || excluded.source END;";
                up.Parameters.AddWithValue("$b", p.Barcode);
                up.Parameters.AddWithValue("$g", p.Gtin);
                up.Parameters.AddWithValue("$u", p.UniqueKiz);
                up.Parameters.AddWithValue("$d", p.MaxDate);
                up.Parameters.AddWithValue("$n", p.NmId);
                up.Parameters.AddWithValue("$a", p.Article);
                up.Parameters.AddWithValue("$s", p.Source);
                rows += up.ExecuteNonQuery();
            }
            // Commit runs only after every upsert has succeeded.
            tx.Commit();
            Logger.Info($"База ШК↔GTIN: влито пар {where}: {rows}");
            return rows;
        }
        catch (Exception ex)
        {
            Logger.Warn($"База ШК↔GTIN: не влить {where} ({ex.Message})");
            return 0;
        }
    }

    public static List<GtinPair> FindGtins(string barcode)
    {
        // The lookup uses the normalized input, so it matches rows whose stored barcode equals
        // that normalized form.
        var b = BarcodeGtin.NormalizeBarcode(barcode);
        var list = new List<GtinPair>();
        try
        {
            using var cn = Open();
            using var q = cn.CreateCommand();
            // COALESCE turns NULL columns into '' or 0 so the typed getters below can read them.
            // Rows come best first: most distinct KIZ codes, then the greater max_date text.
            q.CommandText =
                "SELECT barcode,gtin,unique_kiz,COALESCE(max_date,''),COALESCE(nm_id,0),COALESCE(article,''),COALESCE(source,'') FROM barcode_gtin WHERE barcode = $b ORDER BY unique_kiz DESC, max_date DESC;";
            q.Parameters.AddWithValue("$b", b);
            using var r = q.ExecuteReader();
            while (r.Read())
                list.Add(new GtinPair
                {
                    Barcode = r.GetString(0),
                    Gtin = r.GetString(1),
                    UniqueKiz = r.GetInt32(2),
                    MaxDate = r.GetString(3),
                    NmId = r.GetInt64(4),
                    Article = r.GetString(5),
                    Source = r.GetString(6),
                });
        }
        catch (Exception ex) { Logger.Warn("База ШК↔GTIN: " + ex.Message); }
        return list;
    }

    /// <summary>Все записи — для страницы «База» в настройках.</summary>
    public static List<GtinPair> AllPairs()
    {
        var list = new List<GtinPair>();
        try
        {
            using var cn = Open();
            using var q = cn.CreateCommand();
            q.CommandText =
                "SELECT barcode,gtin,unique_kiz,COALESCE(max_date,''),COALESCE(nm_id,0),COALESCE(article,''),COALESCE(source,'') FROM barcode_gtin ORDER BY unique_kiz DESC;";
            using var r = q.ExecuteReader();
            while (r.Read())
                list.Add(new GtinPair
                {
                    Barcode = r.GetString(0),
                    Gtin = r.GetString(1),
                    UniqueKiz = r.GetInt32(2),
                    MaxDate = r.GetString(3),
                    NmId = r.GetInt64(4),
                    Article = r.GetString(5),
                    Source = r.GetString(6),
                });
        }
        catch (Exception ex) { Logger.Warn("База ШК↔GTIN: " + ex.Message); }
        return list;
    }

    /// <summary>Запоминает пару вручную. Если ШК не совпадает с GTIN,
    /// дописывается и пара GTIN↔GTIN. Возвращает успех.</summary>
    public static bool Remember(string barcode, string gtin, string source, long nmId = 0, string article = "")
    {
        // Only the barcode is normalized; gtin is checked as given, and a failed check returns
        // false before any write.
        var bc = BarcodeGtin.NormalizeBarcode(barcode);
        if (!BarcodeGtin.LabelCodeOk(bc) || !BarcodeGtin.GtinOk(gtin)) return false;
        try
        {
            using var cn = Open();
            // A manual pair counts as one KIZ; on conflict the upsert keeps any larger existing
            // count.
            InsertPair(cn, bc, gtin, source, nmId, article, 1);
            // Adds the self pair so that looking up the GTIN itself finds it too, the same rule
            // ExpandWithSelfPairs applies to merged pairs.
            if (bc != gtin)
                InsertPair(cn, gtin, gtin, source, nmId, article, 1);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("База ШК↔GTIN: не записать пару (" + ex.Message + ")");
            return false;
        }
    }

    /// <summary>
    /// Same upsert as MergePairs except that source is not updated on conflict, so an existing row
    /// keeps its recorded source. max_date is the current local time in the sortable
    /// yyyy-MM-ddTHH:mm:ss form.
    /// </summary>
    private static void InsertPair(SqliteConnection cn, string barcode, string gtin,
        string source, long nmId, string article, int uniqueKiz)
    {
        using var up = cn.CreateCommand();
        up.CommandText =
            "INSERT INTO barcode_gtin(barcode,gtin,unique_kiz,max_date,nm_id,article,source) VALUES($b,$g,$u,$d,$n,$a,$s) ON CONFLICT(barcode,gtin) DO UPDATE SET unique_kiz = MAX(unique_kiz, excluded.unique_kiz), max_date   = MAX(COALESCE(max_date,''), COALESCE(excluded.max_date,'')), nm_id      = CASE WHEN excluded.nm_id <> 0 THEN excluded.nm_id ELSE nm_id END, article    = CASE WHEN COALESCE(article,'') = '' THEN excluded.article ELSE article END; ";
        up.Parameters.AddWithValue("$b", barcode);
        up.Parameters.AddWithValue("$g", gtin);
        up.Parameters.AddWithValue("$u", uniqueKiz);
        up.Parameters.AddWithValue("$d", DateTime.Now.ToString("s"));
        up.Parameters.AddWithValue("$n", nmId);
        up.Parameters.AddWithValue("$a", article);
        up.Parameters.AddWithValue("$s", source);
        up.ExecuteNonQuery();
    }

    /// <summary>Дополняет пары соответствием «сам-с-собой»: для каждой
    /// пары с годным GTIN, где ШК от него отличается, добавляется пара
    /// GTIN↔GTIN с теми же данными.</summary>
    private static IEnumerable<GtinPair> ExpandWithSelfPairs(IEnumerable<GtinPair> pairs)
    {
        // Materializing the input means it is enumerated once, and the self pairs are appended
        // after all the originals.
        var list = pairs.ToList();
        // No self pair is added when the barcode already equals the GTIN or when GtinOk rejects
        // the GTIN. Duplicate self pairs are left in: two barcodes sharing one GTIN give two
        // GTIN↔GTIN entries, and ON CONFLICT folds them into one row with the larger unique_kiz.
        var extra = list.Where(p => p.Barcode != p.Gtin && BarcodeGtin.GtinOk(p.Gtin))
            .Select(p => new GtinPair
            {
                Barcode = p.Gtin, Gtin = p.Gtin, UniqueKiz = p.UniqueKiz,
                MaxDate = p.MaxDate, NmId = p.NmId, Article = p.Article, Source = p.Source,
            }).ToList();
        list.AddRange(extra);
        return list;
    }

    public static int Count()
    {
        // Any failure yields 0 and is not logged.
        try
        {
            using var cn = Open();
            using var q = cn.CreateCommand();
            q.CommandText = "SELECT COUNT(*) FROM barcode_gtin;";
            return Convert.ToInt32(q.ExecuteScalar() ?? 0);
        }
        catch { return 0; }
    }

    // ---------------------------------------------------------------
    // Исходная база с КИЗами.
    // ---------------------------------------------------------------

    /// <summary>table — имя таблицы исходной базы с КИЗами.</summary>
    public static List<GtinPair> ReadSourceTable(string dbPath, string table)
    {
        var result = new List<GtinPair>();
        // When the file is missing, the method returns without creating a database file.
        if (!File.Exists(dbPath)) return result;
        // Read-only mode means nothing written here can change the source database.
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Shared,
        };
        try
        {
            using var cn = new SqliteConnection(csb.ToString());
            cn.Open();
            // Ждём, если исходную базу параллельно пишут.
            using (var t = cn.CreateCommand())
            {
                // Waits up to 5000 ms for a lock held by another writer instead of failing at
                // once.
                t.CommandText = "PRAGMA busy_timeout=5000;";
                t.ExecuteNonQuery();
            }
            // Column names match case-insensitively, so SKU or Kiz also qualify.
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var c = cn.CreateCommand())
            {
                // A table that does not exist returns no rows here, so cols stays empty and the
                // check below returns an empty list.
                c.CommandText = "SELECT name FROM pragma_table_info($t)";
                c.Parameters.AddWithValue("$t", table);
                using var r = c.ExecuteReader();
                while (r.Read()) cols.Add(r.GetString(0));
            }
            // sku and kiz are required and article is optional. nm_id and created_at are selected
            // unconditionally, so a table without them makes the query throw, which the catch
            // logs.
            if (!cols.Contains("sku") || !cols.Contains("kiz")) return result;
            var hasArticle = cols.Contains("article");
            // A table name cannot be a parameter, so it is quoted as an identifier with inner
            // quotes doubled: my"tab becomes "my""tab".
            var quotedTable = "\"" + table.Replace("\"", "\"\"") + "\"";

            // Сырьё (sku, kiz, article, nm_id, created_at) читается из
            // исходной базы, а агрегация делается здесь, а не в SQL.
            using var q = cn.CreateCommand();
            q.CommandText = "SELECT sku, kiz, " + (hasArticle ? "article" : "''") +
                            ", COALESCE(nm_id,0), COALESCE(created_at,'') FROM " + quotedTable;

            // Агрегация по (sku, gtin): Kizes — все КИЗы пары (UniqueKiz =
            // их число), MaxDate — самая поздняя created_at, NmId — последний
            // ненулевой nm_id, Article — первый непустой артикул.
            var pairs = new Dictionary<(string Barcode, string Gtin),
                (HashSet<string> Kizes, string MaxDate, long NmId, string Article)>();
            using var r2 = q.ExecuteReader();
            while (r2.Read())
            {
                // sku бывает не только строкой, поэтому читается как значение.
                var sku = r2.IsDBNull(0) ? "" : (r2.GetValue(0)?.ToString() ?? "").Trim();
                var kiz = r2.IsDBNull(1) ? "" : r2.GetString(1);
                var artSrc = r2.IsDBNull(2) ? "" : r2.GetValue(2)?.ToString() ?? "";
                // Convert.ToInt64 accepts integers and numeric text; text it cannot parse throws
                // and ends the whole read.
                var nmIdRaw = r2.IsDBNull(3) ? 0L : Convert.ToInt64(r2.GetValue(3));
                var createdAt = r2.IsDBNull(4) ? "" : r2.GetString(4);
                // GTIN берётся из КИЗа; строки без годного ШК или GTIN пропускаются.
                if (string.IsNullOrEmpty(sku) || !BarcodeGtin.LabelCodeOk(sku)) continue;
                // A null result means the KIZ gives no usable GTIN, and the row is dropped.
                var kizGtin = BarcodeGtin.GtinFromKiz(kiz);
                if (kizGtin == null) continue;

                // The KIZ is not trimmed, so distinct KIZ codes are exact ordinal strings.
                var key = (sku, kizGtin);
                if (!pairs.TryGetValue(key, out var acc))
                    acc = (new HashSet<string>(StringComparer.Ordinal), "", 0L, "");
                acc.Kizes.Add(kiz);
                // An ordinal comparison picks the latest value only if created_at strings share a
                // sortable format; an empty string never replaces a non-empty one.
                if (string.CompareOrdinal(createdAt, acc.MaxDate) > 0) acc.MaxDate = createdAt;
                // Rows are read without ORDER BY, so the last nonzero nm_id depends on the order
                // in which SQLite returns them.
                if (nmIdRaw != 0) acc.NmId = nmIdRaw;
                // Артикул не перезаписывается: остаётся первый непустой.
                if (string.IsNullOrEmpty(acc.Article) && !string.IsNullOrEmpty(artSrc))
                    acc.Article = artSrc;
                // The accumulator is a value tuple, so its changed copy must be stored back; the
                // HashSet inside is a reference and is already updated.
                pairs[key] = acc;
            }

            // Source is set to the table name, which MergePairs then records in the source column.
            foreach (var kv in pairs)
                result.Add(new GtinPair
                {
                    Barcode = kv.Key.Barcode,      // sku — ШК
                    Gtin = kv.Key.Gtin,
                    UniqueKiz = kv.Value.Kizes.Count,   // число уникальных КИЗов
                    MaxDate = kv.Value.MaxDate,
                    NmId = kv.Value.NmId,
                    Article = kv.Value.Article,
                    Source = table,
                });
        }
        catch (Exception ex) { Logger.Warn($"База ШК↔GTIN: [{table}] не прочитано ({ex.Message})"); }
        // If an exception occurs while reading, result is still empty, because it is filled only
        // after the loop finishes.
        return result;
    }
}
