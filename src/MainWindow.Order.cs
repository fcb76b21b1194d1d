/*
 * Drives the order tab. It builds a filtered, favourites-first product list from _settings.Goods,
 * copies cells, tracks the production date, saves label pages to PDF and printed codes to Excel,
 * loads an order from a spreadsheet, and introduces codes into circulation. Favourite marks are
 * edited as a per-item draft and become real only in ApplyFavorites, which also saves the
 * catalogue. Introduction has two steps: SendIntroduceDocumentAsync sends every group except
 * top-level sets, and only after that document is accepted does IntroduceWithSetsAsync pair each
 * set code with introduced component codes and send an aggregation document. Outcomes are returned
 * as status strings and recorded in HistoryStore.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

// Вкладка «Заказ»: список товаров, избранное, поиск, дата производства, заказ из .xlsx,
// печать/PDF/Excel прогона и ввод в оборот (LP_INTRODUCE_GOODS, наборы — на сборку).
public partial class MainWindow : Window
{
    // Заголовки выгрузки КИЗ — по полям KizExportRow.
    private static readonly XlsxTemplate KizXlsx = new(new[]
        { "КИЗ", "GTIN", "Наименование", "Штрихкод", "Заказ", "Стикер", "Напечатан", "Источник" });

    // Товары, у которых черновик избранного уже взят из сохранённого (черновик живёт до «Применить»).
    private readonly HashSet<GoodsItem> _favDraftSeen = new(ReferenceEqualityComparer.Instance);

    // ---- список заказа ----
    private void RefreshOrderGrid()
    {
        // Each product's draft is seeded from its saved favourite only the first time it is seen,
        // so later refreshes keep unapplied edits; the set compares by reference, so a new
        // GoodsItem object for the same product is seeded again.
        foreach (var g in _settings.Goods)
            if (_favDraftSeen.Add(g)) g.FavoriteDraft = g.Favorite;
        var f = _orderFilter;
        // Hidden goods are dropped, and so are WB-unlinked ones when that setting is on, before
        // the text filter applies; OrderByDescending on a bool puts favourites first, and as a
        // stable sort it keeps catalogue order within each half.
        var rows = _settings.Goods
            .Where(g => !g.Hidden && (!_settings.ShowOnlyWbLinked || g.HasWbLink))
            .Where(g => f.Length == 0 || OrderMatches(g, f))
            .OrderByDescending(g => g.Favorite)
            .ToList();
        var grid = Dg("OrderGrid");
        // The old selection is restored only if the same object is in the new list; otherwise it
        // is lost.
        var keep = grid.SelectedItem;
        grid.ItemsSource = rows;
        if (keep is GoodsItem k && rows.Contains(k)) grid.SelectedItem = k;
        UpdateSelInfo();
    }

    /// <summary>
    /// Case-insensitive substring match over the GTIN, names, WB fields and every barcode, with
    /// null fields treated as empty.
    /// </summary>
    private static bool OrderMatches(GoodsItem g, string f) =>
        new[] { g.Gtin, g.Name, g.WbArticle, g.WbName, g.WbNmId }.Concat(g.Barcodes)
            .Any(x => (x ?? "").Contains(f, StringComparison.OrdinalIgnoreCase));

    private void ApplyOrderFilter()
    {
        var text = (Txt("TxtOrderFind").Text ?? "").Trim();
        // A non-empty query shorter than MinOrderFindLen is rejected and the previous filter stays
        // active; an empty query clears the filter.
        if (text.Length > 0 && text.Length < MinOrderFindLen)
        {
            SetStatus($"Поиск: введите не меньше {MinOrderFindLen} символов.");
            return;
        }
        _orderFilter = text;
        RefreshOrderGrid();
        // The count is taken from the list that RefreshOrderGrid just assigned to the grid.
        if (text.Length > 0) Logger.Info($"Заказ: поиск «{text}» — найдено {(Dg("OrderGrid").ItemsSource as List<GoodsItem>)?.Count ?? 0}.");
    }

    private void ResetOrderFilter()
    {
        Txt("TxtOrderFind").Text = "";
        _orderFilter = "";
        RefreshOrderGrid();
    }

    private void UpdateOrderFindButton()
    {
        int n = (Txt("TxtOrderFind").Text ?? "").Trim().Length;
        // Mirrors the rule in ApplyOrderFilter: the button is enabled for an empty box, which
        // clears the filter, or for at least MinOrderFindLen characters.
        Btn("BtnOrderFind").IsEnabled = n == 0 || n >= MinOrderFindLen;
    }

    private void ApplyFavorites()
    {
        // Counts only items whose draft differs from the saved flag; ticking one product and
        // unticking another gives 2.
        int changed = 0;
        foreach (var g in _settings.Goods)
            if (g.Favorite != g.FavoriteDraft) { g.Favorite = g.FavoriteDraft; changed++; }
        try
        {
            // Saving runs after all drafts are copied; if it fails, the error is logged and the
            // grid is not refreshed.
            CatalogStore.SaveGoods(_settings.Goods);
            RefreshOrderGrid();
            Logger.Info($"Избранное применено: изменено {changed}, в избранном {_settings.Goods.Count(g => g.Favorite)} — они вверху списка.");
        }
        catch (Exception ex) { Logger.Err("Избранное: " + ex.Message); CrashLog.Write("ApplyFavorites", ex); }
    }

    private void ClearOrderSelection()
    {
        // Marks are cleared in memory first, and then CatalogStore.ClearQuantities is called for
        // the quantities.
        foreach (var g in _settings.Goods) g.Selected = false;
        try
        {
            CatalogStore.ClearQuantities(_settings.Goods);
            RefreshOrderGrid();
            Logger.Info("Заказ: отметки и количество сняты.");
        }
        catch (Exception ex) { Logger.Err("Заказ: отметки — " + ex.Message); CrashLog.Write("ClearOrderSelection", ex); }
    }

    private void UpdateSelInfo()
    {
        var sel = _settings.Goods.Where(g => g.Selected && !g.Hidden).ToList();
        // Negative quantities count as zero in the code total; the favourite count uses drafts, so
        // it includes unapplied ticks.
        Tb("TxtSelInfo").Text = $"Отмечено: {sel.Count}, КМ: {sel.Sum(g => Math.Max(0, g.Quantity))}, в избранном: {_settings.Goods.Count(g => g.FavoriteDraft)}";
    }

    // ---- копирование ячейки ----
    private string OrderCellText()
    {
        // _orderCellContext and _orderCellTag hold the row and column last targeted; no row or an
        // unknown tag gives an empty string, which CopyOrderCell treats as nothing to copy.
        var g = _orderCellContext;
        if (g is null) return "";
        return _orderCellTag switch
        {
            "order" => g.Display,
            "qty" => g.QuantityText,
            "fav" => g.FavoriteDraft ? "★ " + g.Gtin : "",
            _ => ""
        };
    }

    /// <summary>
    /// As an async void method it cannot pass errors to a caller, so clipboard errors are caught
    /// here and written to the crash log.
    /// </summary>
    private async void CopyOrderCell()
    {
        var t = OrderCellText();
        if (t.Length == 0 || Clipboard is null) return;
        try
        {
            await Clipboard.SetTextAsync(t);
            // The status shows at most 60 characters, followed by an ellipsis when the text was
            // cut.
            SetStatus("Скопировано: " + (t.Length > 60 ? t[..60] + "…" : t));
        }
        catch (Exception ex) { CrashLog.Write("CopyOrderCell", ex); }
    }

    private string OrderLineName(GoodsItem g, OrderExpander.OrderLine line)
    {
        // The display name falls back from Name to WbName and then to the GTIN.
        string Named(GoodsItem x) => x.Name.Length > 0 ? x.Name : x.WbName.Length > 0 ? x.WbName : x.Gtin;
        // Only component lines look up their own product by normalized GTIN; a component missing
        // from the catalogue is shown by the line's GTIN.
        if (line.Role != OrderExpander.RoleComponent) return Named(g);
        var part = _settings.Goods.FirstOrDefault(x => SetDocResolver.Normalize(x.Gtin) == line.Gtin);
        return part != null ? Named(part) : line.Gtin;
    }

    // ---- дата производства ----
    private DateTime ProductionDate() => _productionDate;

    private static string RuDate(DateTime d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    private void SetupProductionCalendar()
    {
        var dp = Ctl<CalendarDatePicker>("DpProduction");
        // _settingProduction suppresses the change handler while code sets the date, so only user
        // changes are handled and logged.
        _settingProduction = true;
        dp.SelectedDate = _productionDate;
        _settingProduction = false;
        dp.SelectedDateChanged += delegate
        {
            if (_settingProduction) return;
            // Пустая дата — снова сегодня.
            var d = (dp.SelectedDate ?? DateTime.Today).Date;
            // Clearing the picker writes today's date back under the same guard, so the handler
            // does not run again for it.
            if (dp.SelectedDate is null)
            {
                _settingProduction = true;
                dp.SelectedDate = d;
                _settingProduction = false;
            }
            // Only a real change updates the field and is logged.
            if (d == _productionDate) return;
            _productionDate = d;
            Logger.Info("Дата производства: " + RuDate(_productionDate));
        };
    }

    // ---- этикетка ----
    private LabelLayout BuildLayout() => LabelLayout.From(_settings);

    private string LabelBarcodeFor(string gtin, string fallback) => LabelPdfService.BarcodeFor(_settings, gtin, fallback);

    private async Task AwaitPrintPauseAsync(string what, CancellationToken ct)
    {
        // A run that is already cancelled fails before the dialog is shown.
        ct.ThrowIfCancellationRequested();
        // _printPaused is true only while the dialog is open, and finally resets it even if the
        // dialog throws.
        _printPaused = true;
        bool go;
        try { go = await PrintPauseDialog.ShowAsync(this, what); }
        finally { _printPaused = false; }
        // Esc в окне паузы — остановка прогона.
        if (!go || ct.IsCancellationRequested) throw new OperationCanceledException("Печать остановлена на паузе.");
    }

    // ---- PDF ----
    private static string PdfFolder() => Path.Combine(AppPaths.DataDir, "pdf");

    /// <summary>
    /// Characters that are invalid in file names are removed and a local timestamp to the second is
    /// appended, so two saves of the same title in one second get the same name.
    /// </summary>
    private static string Stamped(string what, string ext) =>
        string.Concat(what.Split(Path.GetInvalidFileNameChars())) + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ext;

    private async Task<string?> SavePdfBatchAsync(List<LabelPdfService.LabelPage>? pages, string title)
    {
        // Null or empty pages log a warning and return null, as does a failed save; the caller
        // gets a path only on success.
        if (pages is null || pages.Count == 0) { Logger.Warn(title + ": страниц нет — PDF не создан."); return null; }
        var path = Path.Combine(PdfFolder(), Stamped(title, ".pdf"));
        var layout = BuildLayout();
        try
        {
            // Rendering runs on the thread pool, with the layout built beforehand on the calling
            // thread.
            await Task.Run(() => LabelPdfService.Save(pages, layout, path));
            Logger.Ok($"{title}: {pages.Count} стр. → {path}");
            return path;
        }
        catch (Exception ex)
        {
            Logger.Err($"{title}: PDF не сохранён ({ex.Message})");
            CrashLog.Write("SavePdfBatchAsync", ex);
            return null;
        }
    }

    /// <summary>
    /// Runs synchronously; a failed copy is reported at warning level and not rethrown, so the
    /// caller continues.
    /// </summary>
    private void SaveRunPdfCopy(List<LabelPdfService.LabelPage> pages, LabelLayout layout, string what)
    {
        if (pages.Count == 0) return;
        var path = Path.Combine(PdfFolder(), Stamped("Копия " + what, ".pdf"));
        try
        {
            LabelPdfService.Save(pages, layout, path);
            Logger.Ok($"Копия ярлыков ({what}) в PDF: {path}");
        }
        catch (Exception ex) { Logger.Warn($"Копия ярлыков ({what}) в PDF не сохранена: {ex.Message}"); }
    }

    private void OpenPdfFolder()
    {
        var dir = PdfFolder();
        try
        {
            Directory.CreateDirectory(dir);
            // The folder is created first so the opener has something to show; each OS gets its
            // own opener, with the folder passed as a single argument.
            var opener = OperatingSystem.IsWindows() ? "explorer" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(opener) { ArgumentList = { dir }, UseShellExecute = false });
        }
        catch (Exception ex) { Logger.Warn($"Папка PDF: {dir} — не открылась ({ex.Message})"); }
    }

    // ---- Excel ----
    private static IReadOnlyList<string> KizCells(KizExportRow r) =>
        new[] { r.Code, r.Gtin, r.Name, r.Barcode, r.OrderId, r.Sticker, r.PrintedAt, r.Source };

    /// <summary>
    /// Writes into an "xlsx" folder under the data directory; an empty row list writes nothing, and
    /// errors only warn.
    /// </summary>
    private void AutoSaveKizXlsx(string what, List<KizExportRow> rows)
    {
        if (rows.Count == 0) return;
        var path = Path.Combine(AppPaths.DataDir, "xlsx", Stamped("КИЗ " + what, ".xlsx"));
        try
        {
            KizXlsx.Write(path, rows.Select(KizCells));
            Logger.Ok($"Excel ({what}): кодов {rows.Count} → {path}");
        }
        catch (Exception ex) { Logger.Warn($"Excel ({what}) не сохранён: {ex.Message}"); }
    }

    /// <summary>Путь .xlsx из диалога сохранения; null — отменено.</summary>
    private async Task<string?> PickXlsxToSaveAsync(string suggested)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Сохранить КИЗ в Excel",
            SuggestedFileName = suggested,
            DefaultExtension = "xlsx",
            FileTypeChoices = new[] { new FilePickerFileType("Книга Excel") { Patterns = new[] { "*.xlsx" } } }
        });
        // A cancelled dialog and a file without a local path both give null.
        return file?.TryGetLocalPath();
    }

    private async Task ExportLastPrintedKizXlsxAsync()
    {
        if (_lastPrintedKiz.Count == 0) { Logger.Warn("Выгрузка КИЗ: напечатанных кодов ещё нет."); SetStatus("Нечего выгружать."); return; }
        // A copy is taken before the dialog, so codes added while the dialog is open are not
        // written.
        var rows = _lastPrintedKiz.ToList();
        try
        {
            var path = await PickXlsxToSaveAsync(Stamped("КИЗ", ".xlsx"));
            if (path is null) return;
            KizXlsx.Write(path, rows.Select(KizCells));
            Logger.Ok($"КИЗ в Excel: {rows.Count} → {path}");
            SetStatus($"Сохранено кодов: {rows.Count}.");
        }
        catch (Exception ex) { Logger.Err("КИЗ в Excel: " + ex.Message); CrashLog.Write("ExportLastPrintedKizXlsxAsync", ex); }
    }

    private async Task LoadOrderFromXlsxAsync()
    {
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Заказ из таблицы Excel",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Книга Excel") { Patterns = new[] { "*.xlsx" } } }
            });
            // Cancelling, or picking a file with no local path, ends silently.
            var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
            if (path is null) return;
            // The file is read on the thread pool; parsing and matching then run on the UI thread.
            var parsed = OrderTemplate.Parse(await Task.Run(() => XlsxTemplate.Read(path)));
            // Only visible goods are matched; each hit is ticked and given its quantity, while
            // goods not in the file keep their current marks.
            var m = OrderTemplate.Resolve(_settings.Goods.Where(g => !g.Hidden).ToList(), parsed.Items);
            foreach (var (g, qty) in m.Hit) { g.Selected = true; g.Quantity = qty; }
            RefreshOrderGrid();
            Logger.Ok($"Заказ из {Path.GetFileName(path)}: товаров {m.Hit.Count}, КМ {m.Units}.");
            if (parsed.SkippedNoQty > 0) Logger.Warn($"  без количества пропущено строк: {parsed.SkippedNoQty}");
            if (parsed.Duplicates > 0) Logger.Warn($"  повторы кода (взята первая строка): {parsed.Duplicates}");
            if (m.NotFound.Count > 0) Logger.Warn("  нет среди товаров: " + string.Join(", ", m.NotFound));
            if (m.Ambiguous.Count > 0) Logger.Warn("  неоднозначно: " + string.Join("; ", m.Ambiguous));
            // The unmatched count adds not-found and ambiguous codes together.
            SetStatus($"Из таблицы отмечено товаров: {m.Hit.Count}, КМ: {m.Units}" +
                      (m.NotFound.Count + m.Ambiguous.Count > 0 ? $"; не сопоставлено: {m.NotFound.Count + m.Ambiguous.Count}." : "."));
        }
        catch (Exception ex) { Logger.Err("Заказ из .xlsx: " + ex.Message); CrashLog.Write("LoadOrderFromXlsxAsync", ex); }
    }

    // ═══════ Ввод в оборот ═══════

    /// <summary>
    /// Ввод в оборот: состав наборов и обычные товары — документом LP_INTRODUCE_GOODS (подпись,
    /// отправка, опрос статуса); коды наборов уходят на сборку документом AGGREGATION_DOCUMENT — ЧЗ
    /// вводит их сам после агрегации состава. ACCEPTED — документ принят (наборов нет); SETS_SENT —
    /// принят, и агрегация наборов из введённого состава принята; SETS_UNCONFIRMED — наборы есть, а
    /// состав или агрегация не подтверждены; ERROR — документ отклонён или не ушёл; UNCONFIRMED —
    /// статус не дождались.
    /// </summary>
    private async Task<string> IntroduceWithSetsAsync(List<IntroduceGroup> groups, DateTime prodDate,
        Action<string> progress, CancellationToken ct)
    {
        // Top-level set groups are those marked as sets, with no owner set GTIN and at least one
        // code; every other group with codes, including those tied to an owner set, goes into the
        // plain document.
        var sets = groups.Where(g => g.Goods.IsSet && g.OwnerSetGtin.Length == 0 && g.Codes.Count > 0).ToList();
        var plain = groups.Where(g => !sets.Contains(g) && g.Codes.Count > 0).ToList();
        // The client is created on first use and reused afterwards.
        if (_trueApi == null) _trueApi = new TrueApiClient();

        // With no plain groups the first step counts as accepted, so a set-only run skips the
        // introduce document and pairs against an empty pool.
        string outcome = plain.Count > 0 ? await SendIntroduceDocumentAsync(plain, prodDate, progress, ct) : "ACCEPTED";
        if (sets.Count == 0 || outcome == "ERROR") return outcome;
        int setCodes = sets.Sum(g => g.Codes.Count);
        // Any other result, such as UNCONFIRMED, keeps the set codes from being sent.
        if (outcome != "ACCEPTED")
        {
            Logger.Warn($"Наборы: документ состава не подтверждён — {setCodes} КМ наборов на сборку не отправлены.");
            return "SETS_UNCONFIRMED";
        }

        // Агрегация: каждой КМ набора — КМ состава из введённых этим документом.
        var pool = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // The pool collects codes by normalized GTIN from non-set plain groups only; a group whose
        // normalized GTIN is empty contributes nothing.
        foreach (var g in plain.Where(x => !x.Goods.IsSet))
        {
            var gtin = SetDocResolver.Normalize(g.Goods.Gtin);
            if (gtin.Length == 0) continue;
            if (!pool.TryGetValue(gtin, out var bag)) pool[gtin] = bag = new List<string>();
            bag.AddRange(g.Codes);
        }
        int incomplete = 0;
        var units = new List<AggregationUnit>();
        // Sets are grouped by composition string, so all codes of sets with the same composition
        // are paired together against the shared pool.
        foreach (var sg in sets.GroupBy(x => x.Goods.SetComposition, StringComparer.Ordinal))
        {
            var parts = OrderExpander.CompositionWithQty(sg.Key);
            // need is the number of component codes per set; a composition of two A and one B
            // gives 3.
            int need = parts.Sum(p => p.Qty);
            foreach (var pair in SetAggregator.Pair(sg.Key, sg.SelectMany(x => x.Codes).ToList(), pool))
            {
                // A set with an empty composition, or with fewer nested codes than need, counts as
                // incomplete but still gets a unit; any incomplete set stops the whole aggregation
                // below.
                if (need == 0 || pair.Nested.Count < need) incomplete++;
                foreach (var (cg, _) in parts)
                    if (pool.TryGetValue(cg, out var bag)) bag.RemoveAll(pair.Nested.Contains);
                // Both the set code and its nested codes are shortened with CisCode.ShortCi before
                // going into the document.
                units.Add(new AggregationUnit { UnitSerialNumber = CisCode.ShortCi(pair.SetCode), Sntins = pair.Nested.Select(CisCode.ShortCi).ToList() });
            }
        }
        if (incomplete > 0)
        {
            Logger.Warn($"Наборы: у {incomplete} из {setCodes} КМ наборов не хватает введённого состава — сборка не подтверждена.");
            return "SETS_UNCONFIRMED";
        }
        var agg = new AggregationDocument { ParticipantId = _settings.ParticipantInn.Trim(), AggregationUnits = units };
        // The aggregation document goes through the same send path as introduction, with its JSON
        // built by the source-generated AggregationJsonContext.
        var (res, docId, _) = await IntroduceDocument.SendAsync(_trueApi, _settings, "AGGREGATION_DOCUMENT",
            JsonSerializer.Serialize(agg, AggregationJsonContext.Default.AggregationDocument), "Наборы", progress, ct);
        // _lastDocId is updated whenever a document id came back, even if that document was not
        // accepted.
        if (docId.Length > 0) _lastDocId = docId;
        if (res != "ACCEPTED")
        {
            Logger.Warn($"Наборы: документ агрегации не принят — {setCodes} КМ наборов не собраны.");
            return "SETS_UNCONFIRMED";
        }
        // History is written per set group only after acceptance, with status SETS_SENT.
        foreach (var g in sets)
            HistoryStore.Add("INTRODUCE", g.Goods.Gtin, g.Name, g.Codes.Count, g.SuOrderId, null, docId, null, "SETS_SENT");
        Logger.Ok($"Наборы: документ агрегации {docId} принят — {setCodes} КМ наборов собраны ЧЗ и в обороте.");
        progress($"наборы собраны: {setCodes} КМ");
        return "SETS_SENT";
    }

    /// <summary>Документ ввода в оборот по группам: подпись, отправка, опрос статуса.</summary>
    private async Task<string> SendIntroduceDocumentAsync(List<IntroduceGroup> groups, DateTime prodDate,
        Action<string> progress, CancellationToken ct)
    {
        var doc = IntroduceDocument.Build(_settings, groups.Select(g => (g.Goods, g.Codes)), prodDate);
        // The KM total reported is the number of products in the built document.
        int total = doc.Products.Count;
        progress($"документ ввода: {total} КМ");
        var (outcome, docId, _) = await IntroduceDocument.SendAsync(_trueApi!, _settings, doc, progress, ct);
        // History is written per group only on ACCEPTED; other outcomes are returned unchanged for
        // the caller to act on.
        if (outcome == "ACCEPTED")
        {
            foreach (var g in groups)
                HistoryStore.Add("INTRODUCE", g.Goods.Gtin, g.Name, g.Codes.Count, g.SuOrderId, null, docId, null, "INTRODUCED");
            Logger.Ok($"Ввод в оборот: документ {docId} принят — КМ {total} в обороте.");
        }
        return outcome;
    }
}
