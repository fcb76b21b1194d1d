/*
 * Turns codes pasted into the «Печать» text box into label pages, then sends them to the printer,
 * saves them to a PDF or shows the first one as a preview. Every output path starts from
 * PrintPages, which re-parses the box into _printCodes and builds one page per code with a 1-based
 * index. As a result, the text currently in the box always wins over an earlier parse. Printing
 * and PDF export both refill _lastPrintedKiz with one row per label, and printing also writes
 * per-GTIN history entries.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

// Вкладка «Печать»: вставленные коды → разбор, превью, печать, PDF.
public partial class MainWindow : Window
{
    // Разобранные коды вкладки «Печать» (полный КМ с GS), по порядку, без повторов.
    private readonly List<string> _printCodes = new();

    /// <summary>
    /// Rebuilds _printCodes from scratch on every call. Removing carriage returns lets CRLF and LF
    /// text split the same way.
    /// </summary>
    private void PrintParseCodes()
    {
        _printCodes.Clear();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // line also counts blank rows, so the numbers in warnings match the rows of the text box.
        int dups = 0, bad = 0, line = 0;
        foreach (var raw in (Txt("TxtPrintCodes").Text ?? "").Replace("\r", "").Split('\n'))
        {
            line++;
            var t = raw.Trim();
            if (t.Length == 0) continue;
            if (CisCode.HasCyrillic(t))
            {
                bad++;
                Logger.Warn($"Печать: строка {line} — кириллица в коде (раскладка сканера?): {t}");
                continue;
            }
            var code = CisCode.FullKm(t);
            // A code is accepted only if its GTIN part has exactly 14 characters.
            if (CisCode.Gtin(code).Length != 14)
            {
                bad++;
                Logger.Warn($"Печать: строка {line} — не код маркировки: {t}");
                continue;
            }
            // Duplicates are judged on the short form, so the full code of the first occurrence is
            // kept and later copies only raise dups.
            if (!seen.Add(CisCode.ShortCi(code))) { dups++; continue; }
            _printCodes.Add(code);
        }
        // Example: three rows where one code appears twice and one contains Cyrillic give "Кодов:
        // 1, повторов: 1, с ошибкой: 1". Zero counters are left out of the text.
        Tb("TxtPrintInfo").Text = $"Кодов: {_printCodes.Count}" + (dups > 0 ? $", повторов: {dups}" : "") + (bad > 0 ? $", с ошибкой: {bad}" : "");
        Logger.Info($"Печать: разобрано кодов {_printCodes.Count}, повторов {dups}, с ошибкой {bad}.");
    }

    /// <summary>Страница ярлыка кода: товар по GTIN кода, карточка WB по артикулу, штрихкод товара.</summary>
    private LabelPdfService.LabelPage LabelPageFor(string code, int index, Dictionary<string, WbCard> cards) =>
        LabelPdfService.PageFor(_settings, code, index, cards);

    private List<LabelPdfService.LabelPage> PrintPages()
    {
        PrintParseCodes();
        var cards = WbCardStore.All();
        return _printCodes.Select((c, i) => LabelPageFor(c, i + 1, cards)).ToList();
    }

    private void PrintPreviewFirst()
    {
        try
        {
            var pages = PrintPages();
            if (pages.Count == 0) { SetStatus("Нет кодов для просмотра."); return; }
            var p = pages[0];
            // Only the first page is rendered. The rendered bitmap and the PNG stream are both
            // disposed once the Avalonia Bitmap has been built.
            using var bmp = LabelRenderer.RenderLabel(BuildLayout(), p.Code, p.Name, p.Index, p.Extra, p.Barcode, p.Article, p.Color, p.Size, p.Note);
            using var ms = new MemoryStream(LabelRenderer.PngBytes(bmp));
            Ctl<Image>("ImgPrintPreview").Source = new Bitmap(ms);
        }
        catch (Exception ex) { Logger.Err("Просмотр ярлыка: " + ex.Message); CrashLog.Write("PrintPreviewFirst", ex); }
    }

    private void PrintLabelsFromUi()
    {
        List<LabelPdfService.LabelPage> pages;
        // Settings are stored first so the printer and layout chosen on screen are the ones used.
        // A failure here returns before anything is sent.
        try { StoreSettingsFromUi(); pages = PrintPages(); }
        catch (Exception ex) { Logger.Err("Печать: " + ex.Message); CrashLog.Write("PrintLabelsFromUi", ex); return; }
        if (pages.Count == 0) { Logger.Warn("Печать: нет кодов — вставьте коды и нажмите «Разобрать»."); return; }
        if (string.IsNullOrWhiteSpace(_settings.PrinterName)) { Logger.Warn("Принтер не выбран — настройте на вкладке «Настройки»."); SetStatus("Принтер не выбран."); return; }
        // The busy guard stops a second batch from starting while this one runs, and ExitBusy in
        // finally releases it on every exit past this point.
        if (!TryEnterBusy("печать ярлыков")) return;
        try
        {
            var L = BuildLayout();
            // Rows are added only after each label is sent, so if one throws, the count logged in
            // the catch equals the labels already sent.
            _lastPrintedKiz.Clear();
            foreach (var p in pages)
            {
                LabelPrintService.PrintLabel(_settings.PrinterName, p.Code, p.Name, p.Index, p.Extra, L, p.Barcode, p.Article, p.Color, p.Size, p.Note);
                _lastPrintedKiz.Add(new KizExportRow(p.Code, CisCode.Gtin(p.Code), p.Name, p.Barcode, "", "",
                    DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), "Печать"));
            }
            // History gets one entry per GTIN carrying the number of labels, named after the first
            // row of the group.
            foreach (var g in _lastPrintedKiz.GroupBy(r => r.Gtin))
                HistoryStore.Add("PRINT", g.Key, g.First().Name, g.Count(), null, null, null, null, "PRINTED");
            Logger.Ok($"Печать: ярлыков отправлено {pages.Count} на «{_settings.PrinterName}».");
            SetStatus($"Отправлено ярлыков: {pages.Count}.");
        }
        catch (Exception ex)
        {
            Logger.Err($"Печать: {ex.Message} (успели: {_lastPrintedKiz.Count})");
            CrashLog.Write("PrintLabelsFromUi", ex);
        }
        finally { ExitBusy(); }
    }

    private async Task PrintLabelsToPdfAsync()
    {
        var pages = PrintPages();
        if (pages.Count == 0) { Logger.Warn("PDF: нет кодов — вставьте коды и нажмите «Разобрать»."); return; }
        // Rows are recorded only when a path comes back; a null path ends the method with
        // _lastPrintedKiz untouched.
        var path = await SavePdfBatchAsync(pages, "Печать в PDF");
        if (path is null) return;
        _lastPrintedKiz.Clear();
        foreach (var p in pages)
            _lastPrintedKiz.Add(new KizExportRow(p.Code, CisCode.Gtin(p.Code), p.Name, p.Barcode, "", "",
                DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), "Печать → PDF"));
        SetStatus($"PDF: ярлыков {pages.Count} — {path}");
    }

    private void PrintClearCodes()
    {
        // Resets the text, the parsed list, the preview image and the counter line together so
        // they cannot disagree.
        Txt("TxtPrintCodes").Text = "";
        _printCodes.Clear();
        Ctl<Image>("ImgPrintPreview").Source = null;
        Tb("TxtPrintInfo").Text = "";
    }
}
