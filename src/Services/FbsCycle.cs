namespace GalviVik.Services;

/// <summary>
/// Полный цикл FBS: заказ КИЗ в СУЗ → «Нанесён» → ввод в оборот → привязка КИЗ к заданиям
/// (sgtin) → печать КИЗ, ШК и стикера. Здесь — лист подбора: номера «Заказ N», порядок печати, подпись.
/// </summary>
public static partial class FbsCycle
{
    /// <summary>Последний отчёт прогона (для вьюшки).</summary>
    public sealed class RunProgress
    {
        public string Stage { get; set; } = "";
        public string Message { get; set; } = "";
        public int Done { get; set; }
        public int Total { get; set; }
        public DateTime At { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Стикеры подбора (orderId → PNG base64) на месте: номер подбора вместо плашки «WB»; с подписью —
    /// стикер на 85% ширины, справа номер и строки подписи.
    /// </summary>
    public static void ApplyPickStyles(Dictionary<string, string> pngById, Dictionary<string, string> pickNos,
        LabelLayout layout, Dictionary<string, IReadOnlyList<string>> captions, bool withCaption)
    {
        foreach (var id in pngById.Keys.ToList())
        {
            var no = pickNos.GetValueOrDefault(id) ?? "";
            pngById[id] = withCaption
                ? LabelRenderer.BuildPickStickerPng(pngById[id], layout, no, captions.GetValueOrDefault(id) ?? Array.Empty<string>())
                : LabelRenderer.ApplyPickNoToPng(pngById[id], no);
        }
    }

    /// <summary>Название до первой запятой.</summary>
    public static string FirstTitle(string title)
    {
        var t = title ?? "";
        int i = t.IndexOf(',');
        return (i >= 0 ? t[..i] : t).Trim();
    }

    /// <summary>
    /// Строки подписи стикера подбора: артикул (или название до запятой), цвет до запятой, размер;
    /// пустые выпадают; нет названия — артикул.
    /// </summary>
    public static List<string> PickCaptionRows(bool articleFirst, string title, string article, string color, string size)
    {
        string first = articleFirst ? article : FirstTitle(title);
        if (first.Trim().Length == 0) first = article;
        var rows = new[] { first, FirstTitle(color), size }.Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).ToList();
        if (rows.Count == 0 && (article ?? "").Trim().Length > 0) rows.Add(article!.Trim());
        return rows;
    }

    /// <summary>
    /// Номера «Заказ N» листа подбора: внутри каждого цвета/размера (chrtId) по второй части
    /// стикера, с 1.
    /// </summary>
    public static List<(long, string)> NumberLines(List<long> orderIds, Dictionary<long, long> chrtByOrder,
        Dictionary<long, FbsSticker> stickers, Func<long, string?>? partBOf)
    {
        var result = new List<(long, string)>();
        foreach (var block in Blocks(orderIds, o => stickers.TryGetValue(o, out var st) ? st.PartB : partBOf?.Invoke(o), chrtByOrder, null))
        {
            int n = 0;
            foreach (var o in block) result.Add((o, (++n).ToString()));
        }
        return result;
    }

    /// <summary>Порядок печати: блоками цвета/размера, как в листе подбора, внутри — по второй части стикера.</summary>
    public static List<long> OrderForPick(List<long> orderIds, Func<long, string?> partBOf, Dictionary<long, long> chrtByOrder,
        Dictionary<long, FbsSticker> stickers, Dictionary<long, long> chrtOf) =>
        Blocks(orderIds, o => partBOf(o) ?? (stickers.TryGetValue(o, out var st) ? st.PartB : null), chrtByOrder, chrtOf).SelectMany(b => b).ToList();

    static IEnumerable<List<long>> Blocks(List<long> orderIds, Func<long, string?> partB,
        Dictionary<long, long> chrtByOrder, Dictionary<long, long>? chrtOf) =>
        orderIds.Distinct()
            .GroupBy(o => chrtOf != null && chrtOf.TryGetValue(o, out var c) ? c : chrtByOrder.GetValueOrDefault(o))
            .OrderBy(g => g.Key)
            .Select(g => g.OrderBy(o => partB(o) ?? "", StringComparer.Ordinal).ThenBy(o => o).ToList());
}
