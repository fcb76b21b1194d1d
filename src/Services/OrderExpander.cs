using GalviVik.Models;

namespace GalviVik.Services;

/// <summary>
/// Расширение заказа на набор: кроме строки самого набора в заказ добавляются
/// строки его состава — по коду каждого компонента, количество умножается на
/// число наборов. Состав — SetDocResolver.
/// </summary>
public static class OrderExpander
{
    /// <summary>Роль строки состава набора в заказе.</summary>
    public const string RoleComponent = "состав";

    public sealed record OrderLine(string Gtin, int Quantity, string CisType, string Role, string SourceNote);

    /// <summary>
    /// Состав набора С КОЛИЧЕСТВАМИ («0412031, 046000213805941×2, 2002513×6») —
    /// по порядку. Код без «×N» — одна штука; повторы кода складываются.
    /// </summary>
    public static List<(string Gtin, int Qty)> CompositionWithQty(string? setComposition)
    {
        var list = new List<(string Gtin, int Qty)>();
        var s = (setComposition ?? "").Trim();
        if (s.Length == 0) return list;
        var idx = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var raw in s.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var part = raw.Trim();
            if (part.Length == 0) continue;
            var bits = part.Split('×');
            var code = SetDocResolver.Normalize(bits[0]);
            if (code.Length == 0) continue;
            // A missing, unparseable, zero or negative multiplier counts as 1. For example, "A×2,
            // B, A×3" gives [(A,5),(B,1)] in order of first appearance.
            var qty = bits.Length > 1 && int.TryParse(bits[1].Trim(), out var q) && q > 0 ? q : 1;
            if (idx.TryGetValue(code, out var i))
            {
                var last = list[i];
                list[i] = (last.Gtin, last.Qty + qty);
            }
            else
            {
                idx[code] = list.Count;
                list.Add((code, qty));
            }
        }
        return list;
    }

    public static List<OrderLine> Expand(GoodsItem? g, int qty)
    {
        var lines = new List<OrderLine>();
        // A null item or a non-positive quantity gives an empty order.
        if (g == null || qty <= 0) return lines;
        var type = CisType.For(g);
        var unitLabel = type == CisType.Set ? "набор" : type == CisType.Bundle ? "комплект" : "единица";
        lines.Add(new OrderLine(g.Gtin, qty, type, unitLabel, ""));
        // Non-sets and sets without a composition yield only the single line for the goods item.
        if (!g.IsSet || !g.HasSetComposition) return lines;
        var own = SetDocResolver.Normalize(g.Gtin);
        foreach (var (code, per) in CompositionWithQty(g.SetComposition))
        {
            // The set's own code is skipped if it is listed in its composition, so the set is not
            // ordered a second time as a component.
            if (code == own) continue;
            // For example, 3 sets with "2002513×6" need 18 of that code.
            var need = qty * per;
            lines.Add(new OrderLine(code, need, CisType.Unit, RoleComponent, $"набор {g.Gtin} ×{qty} → {code} ×{need}"));
        }
        return lines;
    }
}
