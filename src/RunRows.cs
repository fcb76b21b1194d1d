using GalviVik.Models;

namespace GalviVik;

/// <summary>Коды одного товара для ввода в оборот: товар, имя, КМ, GTIN набора (для состава), заказ СУЗ.</summary>
public sealed record IntroduceGroup(GoodsItem Goods, string Name, List<string> Codes, string OwnerSetGtin, string SuOrderId);

/// <summary>Строка выгрузки напечатанных КИЗ в .xlsx.</summary>
public sealed record KizExportRow(string Code, string Gtin, string Name, string Barcode, string OrderId, string Sticker,
    string PrintedAt, string Source);

/// <summary>Строка легенды партии FBS: №, задание, КИЗ, когда напечатан, откуда код.</summary>
public sealed record FbsLegendRow(string Number, string Task, string Kiz, string PrintedAt, string Source);

/// <summary>Строка монитора подготовки: этап, состояние (0 ждёт, 1 идёт, 2 готово, 3 сбой), пояснение.</summary>
public sealed class StageLine
{
    public string Name { get; set; } = "";
    public int State { get; set; }
    public string Detail { get; set; } = "";
    public Avalonia.Controls.TextBlock View { get; } = new() { FontSize = 12 };

    public void Show()
    {
        string mark = State switch { 1 => "◔", 2 => "✓", 3 => "✗", _ => "○" };
        View.Text = $"{mark} {Name}" + (Detail.Length > 0 ? " — " + Detail : "");
        View.Foreground = Avalonia.Media.Brush.Parse(State switch { 2 => "#FF2E7D32", 3 => "#FFC62828", 1 => "#FF1A1A1A", _ => "#FF8A8A8A" });
    }
}
