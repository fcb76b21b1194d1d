namespace GalviVik.Services;

/// <summary>КИЗ, введённые вручную, по id задания (manual-kiz.json в каталоге данных).</summary>
public static class ManualKizStore
{
    static readonly StringMapFile Map = new("manual-kiz.json", "Ручные КИЗ");

    public static Dictionary<string, string> All() => Map.All();

    /// <summary>Запомнить код задания; пустой код убирает запись.</summary>
    public static void Set(string orderId, string code) => Map.Set([new(orderId, code)]);

    /// <summary>Сбросить кэш: следующий All() перечитает файл.</summary>
    public static void Invalidate() => Map.Invalidate();
}
