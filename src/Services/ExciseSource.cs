/*
 * Loads a two-year excise (DataMatrix) supply report from the WB analytics API, caches it as JSON
 * in the data directory, and derives barcode-to-GTIN pairs from it. GetAsync serves the cached
 * rows through Load unless force is set or the cache is missing, unreadable or older than MaxAge;
 * otherwise it calls FetchAsync and then Save. CacheAge reads the same file only to show its age.
 * ToPairs works on any row list and does not touch the cache.
 */
using System.Text.Json;
using GalviVik.Api;

namespace GalviVik.Services;

// WB: поставки по DataMatrix → GTIN из части кода (data не содержит GTIN напрямую).
public static class ExciseSource
{
    /// <summary>
    /// Load uses this limit: a file saved 13 hours ago is treated as absent, which triggers a fresh
    /// fetch.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);

    static string CachePath => Path.Combine(AppPaths.DataDir, "excise.json");

    public static async Task<List<ExciseRow>> GetAsync(string token, bool force = false,
        CancellationToken ct = default)
    {
        if (!force)
        {
            var cached = Load();
            if (cached != null)
            {
                Logger.Info($"Поставки: отчёт из кэша ({cached.Count} строк).");
                return cached;
            }
        }
        // The window ends at tomorrow's midnight so that all of today is included, and it starts
        // exactly two years before that.
        var to = DateTime.Today.AddDays(1);
        var from = to.AddYears(-2);
        var rows = await FetchAsync(token, from, to, ct);
        Save(from, to, rows);
        Logger.Info($"Поставки: отчёт обновлён ({rows.Count} строк, период {from:dd.MM.yyyy}–{to:dd.MM.yyyy}).");
        return rows;
    }

    private static async Task<List<ExciseRow>> FetchAsync(string token, DateTime from, DateTime to,
        CancellationToken ct)
    {
        var body = new Dictionary<string, object?>
        {
            ["dateFrom"] = from.ToString("yyyy-MM-dd"),
            ["dateTo"] = to.ToString("yyyy-MM-dd")
        };
        var root = await WbClient.AnalyticsPostAsync(token, "/api/v1/analytics/excise-report", body, "{}", ct);
        var result = new List<ExciseRow>();
        // A missing response or a non-array data field yields an empty list. GetAsync still saves
        // that empty list, so it is served from the cache until MaxAge passes.
        if (root is not { } r || !r.TryGetProperty("response", out var resp)) return result;
        if (!resp.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return result;

        foreach (var it in data.EnumerateArray())
        {
            result.Add(new ExciseRow
            {
                Barcode = (WbClient.Str(it, "barcode") ?? "").Trim(),
                ExciseShort = WbClient.Str(it, "excise_short") ?? "",
                NmId = WbClient.Long(it, "nm_id") ?? 0,
                Srid = WbClient.Str(it, "srid") ?? ""
            });
        }
        return result;
    }

    public static List<ExciseRow>? Load()
    {
        try
        {
            if (!File.Exists(CachePath)) return null;
            var file = JsonSerializer.Deserialize(File.ReadAllText(CachePath), ExciseJsonContext.Default.ExciseCacheFile);
            if (file == null) return null;
            if (!DateTime.TryParse(file.SavedAt, out var saved)) return null;
            // SavedAt is written by Save as UTC round-trip text, and ToUniversalTime brings the
            // parsed value back to UTC before the comparison.
            if (DateTime.UtcNow - saved.ToUniversalTime() > MaxAge) return null;
            return file.Rows;
        }
        catch { return null; }
    }

    public static string CacheAge()
    {
        try
        {
            if (!File.Exists(CachePath)) return "";
            var file = JsonSerializer.Deserialize(File.ReadAllText(CachePath), ExciseJsonContext.Default.ExciseCacheFile);
            if (file == null || !DateTime.TryParse(file.SavedAt, out var saved)) return "";
            var hours = (DateTime.UtcNow - saved.ToUniversalTime()).TotalHours;
            // Hours are rounded by the format, so 5.6 hours shows as 6. Anything under one hour
            // gets the fixed text instead.
            return hours < 1 ? "только что" : $"{hours:0} ч назад";
        }
        catch { return ""; }
    }

    private static void Save(DateTime from, DateTime to, List<ExciseRow> rows)
    {
        try
        {
            // A failure here or in the write below is only logged, and GetAsync still returns the
            // rows it fetched.
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            var file = new ExciseCacheFile
            {
                SavedAt = DateTime.UtcNow.ToString("o"),
                DateFrom = from.ToString("yyyy-MM-dd"),
                DateTo = to.ToString("yyyy-MM-dd"),
                Rows = rows
            };
            File.WriteAllText(CachePath,
                JsonSerializer.Serialize(file, ExciseJsonContext.Default.ExciseCacheFile));
        }
        catch (Exception ex) { Logger.Warn("Поставки: кэш не сохранён (" + ex.Message + ")"); }
    }

    // Пары штрихкод↔GTIN. Строки без GTIN в excise_short пропускаются.
    public static List<GtinPair> ToPairs(List<ExciseRow> rows)
    {
        // Rows are grouped by the normalized barcode and GTIN pair. Each group collects distinct
        // codes, so a repeated code counts once in UniqueKiz.
        var sets = new Dictionary<(string, string), HashSet<string>>();
        foreach (var r in rows)
        {
            var bc = BarcodeGtin.NormalizeBarcode(r.Barcode);
            // Rows whose normalized barcode fails this check are dropped before any GTIN is
            // extracted.
            if (!BarcodeGtin.LabelCodeOk(bc)) continue;
            var gtin = BarcodeGtin.GtinFromKiz(r.ExciseShort);
            if (gtin == null) continue;
            var key = (bc, gtin);
            if (!sets.TryGetValue(key, out var set)) sets[key] = set = new HashSet<string>(StringComparer.Ordinal);
            set.Add(r.ExciseShort ?? "");
        }
        // NmId comes from the first row with the same normalized barcode, even if that row's code
        // gave a different GTIN or none, and is 0 when no row matches. MaxDate is left empty.
        return sets.Select(kv => new GtinPair
        {
            Barcode = kv.Key.Item1,
            Gtin = kv.Key.Item2,
            UniqueKiz = kv.Value.Count,
            MaxDate = "",
            NmId = rows.FirstOrDefault(x => BarcodeGtin.NormalizeBarcode(x.Barcode) == kv.Key.Item1)?.NmId ?? 0,
            Source = "поставки"
        }).ToList();
    }
}
