using GalviVik.Models;

namespace GalviVik.Services;

/// <summary>
/// Заказ из таблицы «код + количество»: после кода в строке идёт его количество.
/// </summary>
public static class OrderTemplate
{
    public readonly record struct Item(string Code, int Qty);

    public sealed class Parsed
    {
        public List<Item> Items { get; } = new();
        /// <summary>Код без количества — его не додумываем.</summary>
        public int SkippedNoQty { get; set; }
        /// <summary>Код повторился — берём первый.</summary>
        public int Duplicates { get; set; }
    }

    public sealed class Match
    {
        /// <summary>Товар + сколько нужно — в том порядке, как в файле.</summary>
        public List<(GoodsItem Goods, int Qty)> Hit { get; } = new();
        /// <summary>Код есть в файле, а среди товаров — нет.</summary>
        public List<string> NotFound { get; } = new();
        /// <summary>Код подходит к нескольким товарам или товар уже взят другой строкой.</summary>
        public List<string> Ambiguous { get; } = new();
        public int Units => Hit.Sum(h => h.Qty);
    }

    /// <summary>
    /// Строки листа → код и количество. Колонки ищутся по шапке в первых
    /// трёх строках; без шапки берётся первый код строки и число за ним.
    /// </summary>
    public static Parsed Parse(IReadOnlyList<List<string>> rows)
    {
        var p = new Parsed();
        if (rows == null || rows.Count == 0) return p;
        // Порядок колонок берём из шапки.
        int codeCol = -1, qtyCol = -1, start = 0;
        for (int r = 0; r < Math.Min(3, rows.Count); r++)
        {
            var row = rows[r];
            if (row == null) continue;
            for (int c = 0; c < row.Count; c++)
            {
                var h = (row[c] ?? "").Trim().ToLowerInvariant();
                if (h.Length == 0) continue;
                // Matching is by ordinal substring on lowercased text, and the first matching
                // column wins for each role.
                if (qtyCol < 0 && IsQtyHeader(h)) qtyCol = c;
                if (codeCol < 0 && IsCodeHeader(h)) codeCol = c;
            }
            // The first of the three rows holding either header ends the search, and data starts
            // below it. Without a header, data starts at row 0.
            if (qtyCol >= 0 || codeCol >= 0) { start = r + 1; break; }
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = start; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row == null || row.Count == 0) continue;
            string? code = null; int qty = 0; bool hasQty = false;
            if (codeCol >= 0 && codeCol < row.Count)
            {
                code = CleanCode(row[codeCol]);
                // When there is a code column but no quantity column, the first other cell that
                // parses as a quantity is used.
                if (qtyCol >= 0 && qtyCol < row.Count) hasQty = TryParseQty(row[qtyCol], out qty);
                else
                    for (int c = 0; c < row.Count; c++)
                        if (c != codeCol && TryParseQty(row[c], out var q0)) { qty = q0; hasQty = true; break; }
            }
            else
                for (int c = 0; c < row.Count; c++)
                {
                    var cell = CleanCode(row[c]);
                    // Without a header, the first code-like cell is the code, and the first number
                    // to its right is the quantity.
                    if (!LooksLikeCode(cell)) continue;
                    code = cell;
                    for (int k = c + 1; k < row.Count; k++)
                        if (TryParseQty(row[k], out var q)) { qty = q; hasQty = true; break; }
                    break; // первый код строки; что дальше — легенда, не пары
                }
            if (string.IsNullOrEmpty(code)) continue;
            // A missing or zero quantity is counted as skipped, not guessed.
            if (!hasQty || qty <= 0) { p.SkippedNoQty++; continue; }
            // Duplicates are compared case-insensitively. The first occurrence wins and later ones
            // are only counted.
            if (!seen.Add(code!)) { p.Duplicates++; continue; }
            p.Items.Add(new Item(code!, qty));
        }
        return p;
    }
    private static bool IsQtyHeader(string v) =>
        v.Contains("кол", StringComparison.Ordinal) || v.Contains("qty", StringComparison.Ordinal) ||
        v.Contains("quantity", StringComparison.Ordinal) || v.Contains("штук", StringComparison.Ordinal);
    private static bool IsCodeHeader(string v) =>
        v.Contains("gtin", StringComparison.Ordinal) || v.Contains("штрих", StringComparison.Ordinal) ||
        v.Contains("баркод", StringComparison.Ordinal) || v.Contains("barcode", StringComparison.Ordinal) ||
        v.Contains("шк", StringComparison.Ordinal) || v.Contains("код", StringComparison.Ordinal);

    /// <summary>Код как его везут в таблицах: без кавычек, пробелов и хвостов.</summary>
    public static string CleanCode(string? s) => (s ?? "").Trim().Trim('\'', '"').Trim()
        .Replace(" ", "").Replace("\u00A0", "");

    /// <summary>«2», «2 шт», «2шт» — число; нет — false, qty=0.</summary>
    public static bool TryParseQty(string? s, out int qty)
    {
        qty = 0;
        var v = (s ?? "").Trim();
        if (v.Length == 0) return false;
        // ведущие цифры: «10 »/«10шт» — число; хвост не мешает
        var head = new string(v.TakeWhile(char.IsDigit).ToArray());
        return head.Length > 0 && int.TryParse(head, out qty) && qty > 0;
    }

    public static bool LooksLikeCode(string s)
    {
        if (s.Length < 6) return false;
        // A string from which CisCode.Gtin extracts 14 characters counts as a code. Otherwise only
        // 8 to 14 plain digits qualify.
        if (CisCode.Gtin(s).Length == 14) return true;
        foreach (var ch in s) if (ch < '0' || ch > '9') return false;
        return s.Length is >= 8 and <= 14;
    }

    /// <summary>
    /// Все товары, у которых код совпадает со штрихкодом, выбранным штрихкодом
    /// или GTIN — цифровые коды сверяются с ведущими нулями до 14 знаков.
    /// </summary>
    public static List<GoodsItem> FindGoodsByCode(IReadOnlyList<GoodsItem> goods, string code)
    {
        var list = new List<GoodsItem>();
        var seen = new HashSet<GoodsItem>();
        var stripped = CisCode.Gtin(code);
        // The extracted 14-character GTIN is used when there is one, otherwise the raw code.
        var core = stripped.Length == 14 ? stripped : code;
        // Only 8–14 digit codes get a padded form. For example, "46001234" becomes
        // "00000046001234".
        var padded = IsDigits(core, 8, 14) ? core.PadLeft(14, '0') : "";
        foreach (var g in goods)
        {
            var hit = false;
            foreach (var b in g.Barcodes)
            {
                var c = CleanCode(b);
                if (c.Length != 0 && SameCode(c, core)) { hit = true; break; }
            }
            if (!hit)
            {
                var sel = CleanCode(g.SelectedBarcode);
                if (sel.Length > 0 && SameCode(sel, core)) hit = true;
            }
            if (!hit && padded.Length == 14)
            {
                var gt = CleanCode(g.Gtin);
                // The GTIN is matched only through its padded digits, never as free text.
                if (IsDigits(gt, 8, 14) && gt.PadLeft(14, '0') == padded) hit = true;
            }
            if (hit && seen.Add(g)) list.Add(g);
        }
        return list;
    }

    /// <summary>Штрихкоды равны без учёта регистра или с точностью до ВЕДУЩИХ НУЛЕЙ
    /// (цифровые коды из 8–14 знаков).</summary>
    public static bool SameCode(string a, string b)
    {
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
        // "46001234" equals "00000046001234". Codes under 8 digits must match exactly, so "0123"
        // does not equal "123".
        return IsDigits(a, 8, 14) && IsDigits(b, 8, 14) && a.PadLeft(14, '0') == b.PadLeft(14, '0');
    }
    private static bool IsDigits(string s, int min, int max)
    {
        if (s.Length < min || s.Length > max) return false;
        foreach (var ch in s) if (ch < '0' || ch > '9') return false;
        return true;
    }

    public static Match Resolve(IReadOnlyList<GoodsItem> goods, IReadOnlyList<Item> items)
    {
        var m = new Match();
        var taken = new HashSet<GoodsItem>();
        foreach (var it in items)
        {
            var byCode = FindGoodsByCode(goods, it.Code);
            if (byCode.Count == 0) { m.NotFound.Add(it.Code); continue; }
            // Ambiguous codes are left out of the order rather than guessed.
            if (byCode.Count > 1) { m.Ambiguous.Add($"{it.Code} → {byCode.Count} товара"); continue; }
            // A goods item reached by two file codes, for example two of its barcodes, goes only
            // to the first row.
            if (!taken.Add(byCode[0])) { m.Ambiguous.Add(it.Code + " → товар уже взят другой строкой"); continue; }
            m.Hit.Add((byCode[0], it.Qty));
        }
        return m;
    }
}
