namespace GalviVik.Services;

/// <summary>Сборка партий из заданий сверки.</summary>
public static class FbsGroups
{
    /// <summary>Отмеченные среди видимых; нет отметок — все видимые.</summary>
    public static List<FbsCheck> SelectForPrep(List<FbsCheck> visible)
    {
        var ticked = visible.Where(c => c.Selected).ToList();
        return ticked.Count > 0 ? ticked : visible.ToList();
    }

    /// <summary>
    /// Партии по GTIN. С КИЗ на руках — отдельной партией (WithKiz; без своего GTIN — OwnKiz,
    /// GTIN из кода), готовые без кода — к заказу КИЗ (ToOrder). Задание без GTIN и без кода
    /// в партию не идёт и считается в noGtin; прочие неготовые пропускаются.
    /// </summary>
    public static List<FbsGroup> Build(List<FbsCheck> scope, out int noGtin)
    {
        noGtin = 0;
        var keyed = new List<(FbsGroupKind Kind, string Gtin, FbsCheck C)>();
        foreach (var c in scope)
        {
            if (c.State == CheckState.AlreadyMarked && !c.KizManual) continue;
            if (c.HasKiz && BarcodeGtin.GtinFromKiz(c.Kiz) is { } kg)
                keyed.Add((c.Gtin.Length > 0 ? FbsGroupKind.WithKiz : FbsGroupKind.OwnKiz, kg, c));
            else if (c.Gtin.Length == 0) noGtin++;
            else if (c.State == CheckState.Ready) keyed.Add((FbsGroupKind.ToOrder, c.Gtin, c));
        }
        var goods = keyed.Count > 0 ? CatalogStore.LoadGoods().GroupBy(g => g.Gtin).ToDictionary(g => g.Key, g => g.First()) : new();
        return keyed.GroupBy(k => (k.Kind, k.Gtin)).OrderBy(g => g.Key.Kind).ThenBy(g => g.Key.Gtin, StringComparer.Ordinal).Select(g =>
        {
            var checks = g.Select(k => k.C).OrderBy(c => c.OrderId).ToList();
            var item = goods.GetValueOrDefault(g.Key.Gtin);
            int toOrder = g.Key.Kind == FbsGroupKind.ToOrder ? checks.Count : 0;
            return new FbsGroup
            {
                Kind = g.Key.Kind,
                Gtin = g.Key.Gtin,
                Goods = item,
                Name = item?.Name ?? checks.Select(c => c.Name).FirstOrDefault(n => n.Length > 0) ?? "",
                WbSize = checks.Select(c => c.WbSize).FirstOrDefault(s => s.Length > 0) ?? item?.WbSize ?? "",
                Articles = string.Join(", ", checks.Select(c => c.Article).Where(a => a.Length > 0).Distinct()),
                OrderIds = string.Join(", ", checks.Select(c => c.OrderId)),
                Count = checks.Count,
                CountToOrder = toOrder,
                KizInfo = toOrder > 0 ? $"заказать КИЗ: {toOrder}" : $"КИЗ есть: {checks.Count}",
                Checks = checks,
            };
        }).ToList();
    }

    /// <summary>Сводка партий для журнала.</summary>
    public static string Summarize(List<FbsGroup> groups)
    {
        int tasks = groups.Sum(g => g.Count), toOrder = groups.Sum(g => g.CountToOrder);
        return $"партий {groups.Count}, заданий {tasks}"
               + (toOrder > 0 ? $", заказать КИЗ {toOrder}" : "")
               + (tasks - toOrder > 0 ? $", с готовым КИЗ {tasks - toOrder}" : "");
    }
}
