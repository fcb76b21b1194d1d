using GalviVik.Models;

namespace GalviVik.Services;

/// <summary>
/// Тип кода маркировки для ЧЗ, выводится из признаков товара.
/// </summary>
public static class CisType
{
    public const string Unit   = "UNIT";     // одиночный товар
    public const string Set    = "SET";      // набор — IsSet
    public const string Bundle = "BUNDLE";   // комплект — IsKit

    /// <summary>Признак товара из номенклатуры (IsSet/IsKit, иначе UNIT).</summary>
    public static string For(GoodsItem? g)
    {
        if (g == null) return Unit;
        // IsSet is checked first, so an item marked both as set and kit is reported as SET.
        if (g.IsSet) return Set;
        if (g.IsKit) return Bundle;
        return Unit;
    }

    /// <summary>Русская метка типа (для одиночного товара — пусто).</summary>
    public static string Ru(string? cisType) => (cisType ?? "").ToUpperInvariant() switch
    {
        Set    => "Набор",
        Bundle => "Комплект",
        _      => "",
    };
}
