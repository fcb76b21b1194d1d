using GalviVik.Models;

namespace GalviVik;

/// <summary>Коды одного товара для ввода в оборот: товар, имя, КМ, GTIN набора (для состава), заказ СУЗ.</summary>
public sealed record IntroduceGroup(GoodsItem Goods, string Name, List<string> Codes, string OwnerSetGtin, string SuOrderId);

/// <summary>Строка выгрузки напечатанных КИЗ в .xlsx.</summary>
public sealed record KizExportRow(string Code, string Gtin, string Name, string Barcode, string OrderId, string Sticker,
    string PrintedAt, string Source);

/// <summary>Строка легенды партии FBS: №, задание, КИЗ, когда напечатан, откуда код.</summary>
public sealed record FbsLegendRow(string Number, string Task, string Kiz, string PrintedAt, string Source);
