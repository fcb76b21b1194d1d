namespace GalviVik.Services;

/// <summary>Стикеры WB заданий («partA partB») по id задания (stickers.json в каталоге данных).</summary>
public static class StickerStore
{
    static readonly StringMapFile Map = new("stickers.json", "Стикеры WB");

    /// <summary>Перечитать файл и отдать все стикеры.</summary>
    public static Dictionary<string, string> All() { Map.Invalidate(); return Map.All(); }

    public static string Get(string orderId) => Map.Get(orderId);

    public static void Put(IEnumerable<FbsSticker> stickers) =>
        Map.Set(stickers.Where(s => s.OrderId != 0).Select(s => new KeyValuePair<string, string>(s.OrderId.ToString(), s.Text)));
}
