/*
 * Turns each WB assembly task into an FbsCheck. Reconcile indexes the catalogue by GTIN and by
 * normalized barcode and loads manual codes once; Check then builds each row and asks Resolve for
 * a state and GTIN. Resolve tries three sources in turn and stops at the first with any match:
 * GTINs in the task's skus, catalogue barcodes, then the barcode-to-GTIN pair store. A code
 * already in WB overrides the state with AlreadyMarked; a manual code is attached without changing
 * it.
 */
using GalviVik.Api;
using GalviVik.Models;

namespace GalviVik.Services;

/// <summary>
/// Сверка сборочных заданий WB с каталогом: GTIN по skus задания (GTIN прямо в skus, штрихкод
/// товара каталога, пары базы ШК↔GTIN) → CheckState. Коды, уже стоящие в WB, и ручные КИЗ — в строку.
/// </summary>
public static class FbsReconciler
{
    public static List<FbsCheck> Reconcile(IEnumerable<FbsOrder> orders, IEnumerable<GoodsItem> goods)
    {
        // Items without a GTIN are dropped; for a repeated GTIN the first item wins.
        var byGtin = goods.Where(g => g.Gtin.Length > 0).GroupBy(g => g.Gtin).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var byBarcode = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Each normalized barcode, including the manual one, maps to every GTIN that carries it,
        // so a barcode shared by two items makes step 2 Ambiguous.
        foreach (var g in byGtin.Values)
            foreach (var b in g.Barcodes.Append(g.ManualBarcode).Select(BarcodeGtin.NormalizeBarcode).Where(b => b.Length > 0))
                (byBarcode.TryGetValue(b, out var set) ? set : byBarcode[b] = new(StringComparer.Ordinal)).Add(g.Gtin);
        var manual = ManualKizStore.All();
        return orders.Select(o => Check(o, byGtin, byBarcode, manual)).ToList();
    }

    static FbsCheck Check(FbsOrder o, Dictionary<string, GoodsItem> byGtin,
        Dictionary<string, HashSet<string>> byBarcode, Dictionary<string, string> manual)
    {
        var (barcodes, gtins, _) = BarcodeGtin.SplitSkus(o.Skus);
        // Label barcode is the first sku barcode, else the first sku GTIN, else empty.
        var c = new FbsCheck
        {
            OrderId = o.Id, NmId = o.NmId, ChrtId = o.ChrtId, Article = o.Article, SupplyId = o.SupplyId,
            Skus = o.Skus.ToList(), Barcodes = barcodes, LabelBarcode = barcodes.FirstOrDefault() ?? gtins.FirstOrDefault() ?? "",
        };
        (c.State, c.Gtin, c.GtinSource) = Resolve(barcodes, gtins, byGtin, byBarcode);
        if (o.Sgtins.Count > 0)
        {
            // Код уже стоит в WB — заказывать и привязывать нечего.
            c.Kiz = o.Sgtins[0];
            c.State = CheckState.AlreadyMarked;
            // The GTIN is taken from the WB code only when Resolve found none, e.g. after
            // Ambiguous.
            if (c.Gtin.Length == 0) { c.Gtin = BarcodeGtin.GtinFromKiz(c.Kiz) ?? ""; c.GtinSource = "КИЗ в WB"; }
        }
        else if (manual.TryGetValue(o.Id.ToString(), out var code) && code.Length > 0)
        {
            c.Kiz = code;
            // State is left as resolved, so a Ready task with a manual code stays Ready.
            c.KizManual = true;
        }
        // An empty GTIN never matches, since GTIN-less items were dropped above.
        if (byGtin.TryGetValue(c.Gtin, out var item))
        {
            c.Name = item.Name;
            if (item.SelectedBarcode.Length > 0 && c.LabelBarcode.Length == 0) c.LabelBarcode = item.SelectedBarcode;
        }
        // Read after the AlreadyMarked override, so such tasks are never Ready.
        c.Ready = c.State == CheckState.Ready;
        return c;
    }

    static (CheckState, string, string) Resolve(List<string> barcodes, List<string> gtins,
        Dictionary<string, GoodsItem> byGtin, Dictionary<string, HashSet<string>> byBarcode)
    {
        if (barcodes.Count == 0 && gtins.Count == 0) return (CheckState.Unknown, "", "");
        // 1. GTIN прямо в skus задания.
        var own = gtins.Where(byGtin.ContainsKey).ToList();
        if (own.Count == 1) return (CheckState.Ready, own[0], "skus WB");
        if (own.Count > 1) return (CheckState.Ambiguous, "", "skus WB");
        // 2. Штрихкод товара каталога.
        var cat = barcodes.SelectMany(b => byBarcode.GetValueOrDefault(b) ?? []).Distinct().ToList();
        if (cat.Count == 1) return (CheckState.Ready, cat[0], "каталог");
        if (cat.Count > 1) return (CheckState.Ambiguous, "", "каталог");
        // 3. База ШК↔GTIN: чем больше разных КИЗ видели на паре, тем она надёжнее.
        var pairs = barcodes.SelectMany(GtinPairStore.FindGtins).GroupBy(p => p.Gtin)
            .Select(g => g.OrderByDescending(p => p.UniqueKiz).First()).OrderByDescending(p => p.UniqueKiz).ToList();
        // Nothing in the pair store: if sku GTINs exist, step 1 found none of them in the
        // catalogue, hence NotInCatalog.
        if (pairs.Count == 0)
            return gtins.Count > 0 ? (CheckState.NotInCatalog, gtins[0], "skus WB") : (CheckState.NoBarcodeMatch, "", "");
        var confirmed = pairs.Where(p => p.UniqueKiz >= GtinPairStore.MinConfirm).ToList();
        // Pairs are one per GTIN, highest count first. Two or more pairs need exactly one reaching
        // MinConfirm: with A confirmed and B not, A wins; with both or neither confirmed, the
        // result is Ambiguous.
        if (pairs.Count > 1 && confirmed.Count != 1) return (CheckState.Ambiguous, "", "база ШК↔GTIN");
        var best = confirmed.Count == 1 ? confirmed[0] : pairs[0];
        var src = "база ШК↔GTIN" + (best.Source.Length > 0 ? $" ({best.Source})" : "");
        if (!byGtin.ContainsKey(best.Gtin)) return (CheckState.NotInCatalog, best.Gtin, src);
        // A single pair below MinConfirm is still used, but marked LowConfidence.
        return (best.UniqueKiz < GtinPairStore.MinConfirm ? CheckState.LowConfidence : CheckState.Ready, best.Gtin, src);
    }

    /// <summary>Сводка состояний сверки: «готово N · КИЗ уже есть M · …» (нулевые не пишутся).</summary>
    public static string Summarize(List<FbsCheck> checks)
    {
        // Array order fixes the order of the parts in the text.
        var parts = new (CheckState S, string Ru)[]
        {
            (CheckState.Ready, "готово"), (CheckState.AlreadyMarked, "КИЗ уже есть"),
            (CheckState.NoBarcodeMatch, "нет ШК в базе"), (CheckState.Ambiguous, "неоднозначно"),
            (CheckState.LowConfidence, "мало подтверждений"), (CheckState.NotInCatalog, "нет в каталоге"),
            (CheckState.Unknown, "нет данных"),
        }.Select(p => (p.Ru, N: checks.Count(c => c.State == p.S))).Where(p => p.N > 0).Select(p => $"{p.Ru} {p.N}").ToList();
        return parts.Count > 0 ? string.Join(" · ", parts) : "заданий нет";
    }
}
