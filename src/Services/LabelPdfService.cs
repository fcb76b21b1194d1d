using GalviVik.Models;
using SkiaSharp;

namespace GalviVik.Services;

/// <summary>
/// Этикетки в PDF (SkiaSharp SKDocument): один файл на прогон, страница = этикетка размера из
/// настроек, нарисованная так же, как при печати через драйвер.
/// </summary>
public static class LabelPdfService
{
    /// <summary>Одна этикетка: те же поля, что у LabelPrintService.PrintLabel.</summary>
    public sealed record LabelPage(string Code, string Name, string Index, string Extra, string Barcode,
        string Article, string Color, string Size, string Note);

    /// <summary>Страница ярлыка кода: товар по GTIN кода, карточка WB по артикулу, штрихкод товара.</summary>
    public static LabelPage PageFor(AppSettings s, string code, int index, Dictionary<string, WbCard> cards)
    {
        var gtin = CisCode.Gtin(code);
        var g = s.Goods.FirstOrDefault(x => SetDocResolver.Normalize(x.Gtin) == gtin);
        string wbArticle = (g?.WbArticle ?? "").Trim();
        WbCard? card = wbArticle.Length > 0 && cards.TryGetValue(wbArticle, out var c) ? c : null;
        string nm = card != null && card.Title.Length > 0 ? card.Title : g != null && g.Name.Length > 0 ? g.Name : gtin;
        string bc = BarcodeFor(s, g?.Gtin ?? gtin, "");
        return new LabelPage(code, nm, index.ToString(), "", bc, wbArticle, card?.Color ?? "", card?.SizeFor(bc) ?? "", "");
    }

    /// <summary>Штрихкод ярлыка: GTIN (если так задано в настройках), иначе выбранный штрихкод товара, иначе fallback.</summary>
    public static string BarcodeFor(AppSettings s, string gtin, string fallback)
    {
        if (s.OrderGtinAsBarcode && gtin.Length > 0) return gtin;
        var key = SetDocResolver.Normalize(gtin);
        var g = s.Goods.FirstOrDefault(x => x.Gtin == gtin || (key.Length > 0 && SetDocResolver.Normalize(x.Gtin) == key));
        var bc = (g?.SelectedBarcode ?? "").Trim();
        return bc.Length > 0 ? bc : fallback;
    }

    /// <summary>Все страницы — в один PDF по пути path (папка создаётся).</summary>
    public static void Save(IReadOnlyList<LabelPage> pages, LabelLayout layout, string path)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Страница в пунктах (1/72 дюйма) по размеру в мм; рисуем в точках принтера.
        float wPt = layout.WidthMm * 72f / 25.4f, hPt = layout.HeightMm * 72f / 25.4f;
        using var doc = SKDocument.CreatePdf(path);
        foreach (var p in pages)
        {
            var cv = doc.BeginPage(wPt, hPt);
            cv.Scale(wPt / layout.WidthPx, hPt / layout.HeightPx);
            LabelRenderer.DrawLabel(cv, layout, p.Code, p.Name, p.Index, p.Extra, p.Barcode, p.Article, p.Color, p.Size, p.Note);
            doc.EndPage();
        }
        doc.Close();
        Logger.Info($"PDF: этикеток {pages.Count} → {path}");
    }
}
