/*
 * Backs the archive tab of the main window. It fills the record grid from OrderArchiveStore using
 * text and date filters, shows the selected record's codes with their links to a set, and runs
 * actions on the chosen records. RefreshArchiveList is the common end point: it reloads every
 * record, rebuilds the rows, keeps ticks and the selected row by record Id, and then refreshes the
 * code grid through ShowArchiveCodes. Actions choose records through ArchiveSelectedRows and read
 * codes by record Id. Printing and status checks run inside TryEnterBusy and ExitBusy, and can be
 * stopped through RunToken.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

// Вкладка «Архив»: заказанные коды по записям (фильтры по тексту и дате), коды записи, связь
// состава с набором, копирование, Excel, перепечать/PDF, удаление, проверка статусов в ЧЗ.
public partial class MainWindow : Window
{
    // Строки архива, показанные в ArchGrid.
    private List<ArchiveRow> _archRows = new();

    // ---- сетка ----
    private static void AddTemplateColumn(DataGrid grid, string header, Func<Control> cell, DataGridLength width) =>
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = header, Width = width, CellTemplate = new FuncDataTemplate<object>((_, _) => cell())
        });

    /// <summary>
    /// Columns are cleared first, so a repeated call does not double them. Each grid has one star
    /// column that takes the remaining width. The call ends by filling the list.
    /// </summary>
    private void SetupArchive()
    {
        var star = new DataGridLength(1, DataGridLengthUnitType.Star);
        var g = Dg("ArchGrid");
        g.Columns.Clear();
        AddTemplateColumn(g, "✓", () => BuildOrderTakeCheckBox("Selected"), new DataGridLength(36));
        AddTemplateColumn(g, "Дата", BuildCreatedAtCell, new DataGridLength(110));
        AddTemplateColumn(g, "Заказ", BuildOrderIdCell, new DataGridLength(70));
        AddTemplateColumn(g, "GTIN", () => BuildOrderCellText("Gtin", false), new DataGridLength(115));
        AddTemplateColumn(g, "Товар", BuildProductNameCell, star);
        AddTemplateColumn(g, "Артикул", BuildArticleCell, new DataGridLength(80));
        AddTemplateColumn(g, "КМ", BuildCodesCountCell, new DataGridLength(60));
        AddTemplateColumn(g, "Статус", BuildStatusCell, new DataGridLength(90));
        AddTemplateColumn(g, "Набор", () => BuildOrderCellText("SetNote"), new DataGridLength(60));
        var c = Dg("ArchCodesGrid");
        c.Columns.Clear();
        AddTemplateColumn(c, "✓", () => CreateSelectCell("Selected"), new DataGridLength(36));
        AddTemplateColumn(c, "Код", () => CreateCodeCell("Code"), star);
        RefreshArchiveList();
    }

    /// <summary>
    /// An exact GTIN match is tried first. Otherwise both sides are compared after normalization,
    /// and an empty normalized key returns null instead of matching.
    /// </summary>
    private GoodsItem? GoodsByGtin(string gtin)
    {
        var key = SetDocResolver.Normalize(gtin);
        return _settings.Goods.FirstOrDefault(x => x.Gtin == gtin)
            ?? (key.Length > 0 ? _settings.Goods.FirstOrDefault(x => SetDocResolver.Normalize(x.Gtin) == key) : null);
    }

    /// <summary>
    /// Timestamps that parse with the invariant culture are shown as day.month.year hours:minutes,
    /// and others are shown as stored. A record counts as a set only if it names no set itself, and
    /// either the catalog marks its GTIN as a set or some record names that GTIN in SetOf.
    /// </summary>
    private ArchiveRow ToArchiveRow(OrderArchiveStore.OrderRecord r, HashSet<string> linkedSets)
    {
        // _archCatalog is loaded by RefreshArchiveList before rows are built. A GTIN missing from
        // it leaves the WB fields empty.
        _archCatalog.TryGetValue(r.Gtin, out var cat);
        return new ArchiveRow
        {
            Id = r.Id, BlockId = r.BlockId, OrderId = r.OrderId, Qty = r.Qty, CodesCount = r.Codes.Count,
            Ts = DateTime.TryParse(r.Ts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts) ? ts.ToString("dd.MM.yyyy HH:mm") : r.Ts,
            Gtin = r.Gtin, Name = r.Name, Status = r.Status, SetOf = r.SetOf,
            WbArticle = cat?.WbArticle ?? "", WbNmId = cat?.WbNmId ?? "", WbName = cat?.WbName ?? "",
            IsSet = r.SetOf.Length == 0 && (GoodsByGtin(r.Gtin)?.IsSet == true || linkedSets.Contains(r.Gtin))
        };
    }

    private bool InArchiveDates(string ts)
    {
        // With no bounds, every record passes, even one whose timestamp does not parse. Once a
        // bound is set, such records are dropped.
        if (_archiveFrom is null && _archiveTo is null) return true;
        if (!DateTime.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return false;
        // Only dates are compared, and both ends are inclusive, so from 01.03 to 01.03 keeps every
        // record of that day.
        return (_archiveFrom is null || d.Date >= _archiveFrom.Value.Date) && (_archiveTo is null || d.Date <= _archiveTo.Value.Date);
    }

    private void RefreshArchiveList()
    {
        // Ticks are captured by record Id before rows are rebuilt, so they survive the refresh.
        var ticked = _archRows.Where(r => r.Selected).Select(r => r.Id).ToHashSet();
        var all = OrderArchiveStore.ListAll();
        // The catalog cache is refreshed for the GTINs of all records, not only the shown ones.
        _archCatalog = CatalogStore.ByGtins(all.Select(r => r.Gtin).Where(x => x.Length > 0).Distinct());
        // linked holds every GTIN that some record names as its set.
        var linked = all.Where(r => r.SetOf.Length > 0).Select(r => r.SetOf).ToHashSet(StringComparer.Ordinal);
        var f = _archiveFilter;
        var rows = new List<ArchiveRow>();
        foreach (var r in all)
        {
            if (!InArchiveDates(r.Ts)) continue;
            var row = ToArchiveRow(r, linked);
            // A non-empty filter matches as a case-insensitive substring of the order id, GTIN,
            // name, WB article, WB name or any code of the record.
            if (f.Length > 0 && !new[] { row.OrderId, row.Gtin, row.Name, row.WbArticle, row.WbName }.Concat(r.Codes)
                    .Any(x => x.Contains(f, StringComparison.OrdinalIgnoreCase))) continue;
            row.Selected = ticked.Contains(r.Id);
            rows.Add(row);
        }
        var grid = Dg("ArchGrid");
        // The selected row is remembered by Id and restored on the new row objects. If that Id is
        // not among the new rows, nothing is selected.
        int keep = (grid.SelectedItem as ArchiveRow)?.Id ?? 0;
        _archRows = rows;
        grid.ItemsSource = rows;
        grid.SelectedItem = rows.FirstOrDefault(r => r.Id == keep);
        // The total appears only when filters hide records: 5 shown of 12 gives a count of 5
        // followed by the total of 12. The code count covers shown rows only.
        Tb("TxtArchInfo").Text = $"Записей: {rows.Count}" + (rows.Count != all.Count ? $" из {all.Count}" : "") +
                                 $", кодов: {rows.Sum(r => r.CodesCount)}";
        // The code grid is refreshed because the selected row may have changed with the new list.
        ShowArchiveCodes();
    }

    private void ShowArchiveCodes()
    {
        // Links are rebuilt on every call. The map goes from a composition code to its set code
        // and set GTIN.
        _archSetLinks = new Dictionary<string, ArchiveSetLink.Link>(StringComparer.Ordinal);
        var row = Dg("ArchGrid").SelectedItem as ArchiveRow;
        _archCodeRows = row is null ? new() : TakenCodesFor(row.Id).Select(c => new ArchiveCodeRow { Code = c }).ToList();
        Dg("ArchCodesGrid").ItemsSource = _archCodeRows;
        if (row is null) { Tb("TxtArchCodesInfo").Text = ""; return; }
        // Связки набора из базы: КМ состава → КМ набора (тем же подбором, что при печати).
        var setGtin = row.SetOf.Length > 0 ? row.SetOf : row.IsSet ? row.Gtin : "";
        // A composition record uses the GTIN from its SetOf, and a set record uses its own GTIN.
        // Other records get no links.
        if (setGtin.Length > 0)
        {
            var all = OrderArchiveStore.ListAll();
            var pool = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // The pool gathers the codes of every record linked to this set, grouped by normalized
            // GTIN. Records whose GTIN normalizes to empty are skipped.
            foreach (var r in all.Where(r => r.SetOf == setGtin))
            {
                var key = SetDocResolver.Normalize(r.Gtin);
                if (key.Length == 0) continue;
                if (!pool.TryGetValue(key, out var bag)) pool[key] = bag = new List<string>();
                bag.AddRange(r.Codes);
            }
            // The composition comes from the catalog item of the set. When that is missing or
            // empty, the pooled GTINs joined by commas are used instead.
            var comp = GoodsByGtin(setGtin)?.SetComposition ?? "";
            if (comp.Length == 0) comp = string.Join(",", pool.Keys);
            // Set codes are the codes of records with the set GTIN that are not themselves linked
            // to a set.
            var setCodes = all.Where(r => r.Gtin == setGtin && r.SetOf.Length == 0).SelectMany(r => r.Codes).ToList();
            // Each pair gives one set code and its nested codes, and every nested code is mapped
            // to that set code.
            foreach (var pair in SetAggregator.Pair(comp, setCodes, pool))
                foreach (var n in pair.Nested)
                    _archSetLinks[n] = new ArchiveSetLink.Link(pair.SetCode, setGtin);
        }
        // For a set row, the count is how many of its codes appear as a set code in some link. For
        // a composition row, it is how many of its codes are linked. A set record with 10 codes, 4
        // of them paired, shows 4.
        int inSets = row.IsSet ? _archSetLinks.Values.Select(l => l.SetCode).Intersect(_archCodeRows.Select(c => c.Code)).Count()
                               : _archCodeRows.Count(c => _archSetLinks.ContainsKey(c.Code));
        Tb("TxtArchCodesInfo").Text = $"Запись {row.Id}: кодов {_archCodeRows.Count}" +
            (setGtin.Length > 0 ? $"; в связке с набором {setGtin}: {inSets}" : "");
    }

    // ---- отбор ----
    private List<ArchiveRow> ArchiveSelectedRows()
    {
        // Ticked rows win. The grid's selection is used only when nothing is ticked, so a
        // highlighted row is ignored while any row is ticked.
        var ticked = _archRows.Where(r => r.Selected).ToList();
        return ticked.Count > 0 ? ticked : Dg("ArchGrid").SelectedItems.OfType<ArchiveRow>().ToList();
    }

    /// <summary>Отмеченные записи и записи состава, связанные с отмеченными наборами.</summary>
    private List<ArchiveRow> ArchiveRowsWithSets(List<ArchiveRow> rows)
    {
        var result = rows.ToList();
        // Only rows marked as sets pull in composition. Without them, a copy of the input list is
        // returned.
        var sets = rows.Where(r => r.IsSet).Select(r => r.Gtin).ToHashSet(StringComparer.Ordinal);
        if (sets.Count == 0) return result;
        var ids = rows.Select(r => r.Id).ToHashSet();
        var all = OrderArchiveStore.ListAll();
        var linked = all.Where(r => r.SetOf.Length > 0).Select(r => r.SetOf).ToHashSet(StringComparer.Ordinal);
        // Composition records already among the chosen rows are skipped by Id, so none is added
        // twice.
        var comp = all.Where(r => sets.Contains(r.SetOf) && !ids.Contains(r.Id)).Select(r => ToArchiveRow(r, linked)).ToList();
        if (comp.Count > 0) Logger.Info($"Архив: к наборам добавлен их состав — записей {comp.Count}.");
        // Composition rows are placed before the chosen rows.
        result.InsertRange(0, comp);
        return result;
    }

    /// <summary>Товар для ввода записи; null — набор, с которым в архиве не связан состав.</summary>
    private GoodsItem? ArchiveIntroGoodsFor(string gtin, string name)
    {
        // A catalog set with no linked composition gives null. An unknown GTIN gets a new item
        // with the archive name, marked as a set only when linked. A linked catalog item not
        // marked as a set is cloned before IsSet changes, so the catalog entry is left as it was.
        var g = GoodsByGtin(gtin);
        bool linked = OrderArchiveStore.ListAll().Any(r => r.SetOf == gtin);
        if (g?.IsSet == true && !linked) return null;
        if (g is null) return new GoodsItem { Gtin = gtin, Name = name, IsSet = linked };
        if (linked && !g.IsSet) { g = g.Clone(); g.IsSet = true; }
        return g;
    }

    /// <summary>
    /// Codes are read from the store by Id on each call, not kept on the row. An unknown Id gives
    /// an empty list.
    /// </summary>
    private List<string> TakenCodesFor(int archiveId) => OrderArchiveStore.GetById(archiveId)?.Codes ?? new List<string>();

    // ---- фильтры ----
    private void ApplyArchiveFilter()
    {
        var text = (Txt("TxtArchiveFind").Text ?? "").Trim();
        // Text shorter than MinArchiveFindLen keeps the current filter and only shows a hint.
        // Empty text clears the filter.
        if (text.Length > 0 && text.Length < MinArchiveFindLen)
        {
            SetStatus($"Поиск в архиве: введите не меньше {MinArchiveFindLen} символов.");
            return;
        }
        _archiveFilter = text;
        RefreshArchiveList();
    }

    private void ResetArchiveFilter()
    {
        Txt("TxtArchiveFind").Text = "";
        _archiveFilter = "";
        // The flag stops the date handler while both pickers are cleared, so the list is refreshed
        // once at the end.
        _settingArchiveDates = true;
        Ctl<CalendarDatePicker>("DpArchiveFrom").SelectedDate = null;
        Ctl<CalendarDatePicker>("DpArchiveTo").SelectedDate = null;
        _settingArchiveDates = false;
        _archiveFrom = _archiveTo = null;
        RefreshArchiveList();
    }

    private void UpdateArchiveFindButton()
    {
        int n = (Txt("TxtArchiveFind").Text ?? "").Trim().Length;
        // Follows the rule in ApplyArchiveFilter: the button is enabled for empty text or for text
        // of at least the minimum length.
        Btn("BtnArchiveFind").IsEnabled = n == 0 || n >= MinArchiveFindLen;
    }

    private void SetupArchiveDateFilter()
    {
        var from = Ctl<CalendarDatePicker>("DpArchiveFrom");
        var to = Ctl<CalendarDatePicker>("DpArchiveTo");
        void Changed()
        {
            // Changes made by code while the flag is set are ignored here.
            if (_settingArchiveDates) return;
            _archiveFrom = from.SelectedDate?.Date;
            _archiveTo = to.SelectedDate?.Date;
            // «с» позже «по» — «по» подтягивается к «с».
            if (_archiveFrom > _archiveTo)
            {
                // A comparison of nullable dates is false when either one is null, so this runs
                // only when both bounds are set. The flag keeps the assignment below from
                // re-entering Changed.
                _settingArchiveDates = true;
                to.SelectedDate = _archiveTo = _archiveFrom;
                _settingArchiveDates = false;
            }
            RefreshArchiveList();
        }
        from.SelectedDateChanged += delegate { Changed(); };
        to.SelectedDateChanged += delegate { Changed(); };
    }

    // ---- действия ----
    private async void CopyArchiveCodes()
    {
        // Ticked codes in the code grid win. Otherwise all codes of the chosen records are copied,
        // one per line.
        var codes = _archCodeRows.Where(c => c.Selected).Select(c => c.Code).ToList();
        if (codes.Count == 0) codes = ArchiveSelectedRows().SelectMany(r => TakenCodesFor(r.Id)).ToList();
        // Nothing is copied when there are no codes or no clipboard is available.
        if (codes.Count == 0 || Clipboard is null) { SetStatus("Нет кодов для копирования."); return; }
        try
        {
            await Clipboard.SetTextAsync(string.Join(Environment.NewLine, codes));
            Logger.Info($"Архив: скопировано кодов {codes.Count}.");
            SetStatus($"Скопировано кодов: {codes.Count}.");
        }
        catch (Exception ex) { CrashLog.Write("CopyArchiveCodes", ex); }
    }

    private async Task ExportArchiveKizXlsxAsync()
    {
        var rows = ArchiveSelectedRows();
        if (rows.Count == 0) { Logger.Warn("Архив: отметьте записи для выгрузки в Excel."); return; }
        // Each code becomes one export row carrying its record's GTIN, name, order id and
        // timestamp, plus a label barcode looked up by GTIN.
        var kiz = rows.SelectMany(r => TakenCodesFor(r.Id).Select(c =>
            new KizExportRow(c, r.Gtin, r.Name, LabelBarcodeFor(r.Gtin, ""), r.OrderId, "", r.Ts, "Архив"))).ToList();
        try
        {
            // A null path ends the export without writing anything.
            var path = await PickXlsxToSaveAsync(Stamped("Архив КИЗ", ".xlsx"));
            if (path is null) return;
            KizXlsx.Write(path, kiz.Select(KizCells));
            Logger.Ok($"Архив → Excel: записей {rows.Count}, кодов {kiz.Count} → {path}");
        }
        catch (Exception ex) { Logger.Err("Архив → Excel: " + ex.Message); CrashLog.Write("ExportArchiveKizXlsxAsync", ex); }
    }

    private async Task DeleteArchiveEntryAsync()
    {
        var rows = ArchiveSelectedRows();
        if (rows.Count == 0) { Logger.Warn("Архив: отметьте записи для удаления."); return; }
        try
        {
            // Nothing is deleted unless the dialog returns true.
            if (!await ConfirmDialog.Ask(this, "Удаление из архива",
                    $"Удалить из архива записей: {rows.Count} (кодов {rows.Sum(r => r.CodesCount)})? " +
                    "В Честном знаке коды останутся, из архива программы они исчезнут.", "Удалить")) return;
            // Records are deleted one at a time. An exception part-way leaves the earlier ones
            // deleted and skips the refresh.
            foreach (var r in rows) OrderArchiveStore.Delete(r.Id);
            Logger.Info($"Архив: удалено записей {rows.Count}.");
            RefreshArchiveList();
        }
        catch (Exception ex) { Logger.Err("Архив: удаление — " + ex.Message); CrashLog.Write("DeleteArchiveEntryAsync", ex); }
    }

    private async Task LinkArchiveSetAsync()
    {
        var rows = ArchiveSelectedRows();
        if (rows.Count == 0) { Logger.Warn("Архив: отметьте набор и записи его состава, затем «Набор»."); return; }
        // Rows are split into set rows and the rest, and the rest are treated as composition.
        var setRows = rows.Where(r => r.IsSet).ToList();
        var comp = rows.Except(setRows).ToList();
        var setGtins = setRows.Select(r => r.Gtin).Distinct().ToList();
        try
        {
            // With no set among the chosen rows, the action instead removes existing set links
            // from the rows that have one, after confirmation.
            if (setGtins.Count == 0)
            {
                var linked = comp.Where(r => r.SetOf.Length > 0).ToList();
                if (linked.Count == 0) { Logger.Warn("Архив: среди отмеченных нет набора — отметьте набор вместе с его составом."); return; }
                if (!await ConfirmDialog.Ask(this, "Набор", $"Снять связь с набором у записей: {linked.Count}?", "Снять связь")) return;
                OrderArchiveStore.ClearSetOf(linked.Select(r => r.Id));
                Logger.Info($"Архив: связь с набором снята у записей {linked.Count}.");
            }
            else if (setGtins.Count > 1) { Logger.Warn("Архив: отмечено несколько наборов (" + string.Join(", ", setGtins) + ") — свяжите по одному."); return; }
            else if (comp.Count == 0) { Logger.Warn("Архив: отметьте вместе с набором записи его состава."); return; }
            else
            {
                // Every chosen non-set row is linked to the single set GTIN.
                foreach (var r in comp) OrderArchiveStore.SetSetOf(r.Id, setGtins[0]);
                Logger.Ok($"Архив: записей состава {comp.Count} связано с набором {setGtins[0]}.");
            }
            RefreshArchiveList();
        }
        catch (Exception ex) { Logger.Err("Архив: набор — " + ex.Message); CrashLog.Write("LinkArchiveSetAsync", ex); }
    }

    private async Task PrintFromArchiveAsync(bool regeneratePdf)
    {
        var rows = ArchiveSelectedRows();
        // Ticked codes in the code grid are printed when there are any. Otherwise all codes of the
        // chosen records are printed.
        var codes = _archCodeRows.Where(c => c.Selected).Select(c => c.Code).ToList();
        if (codes.Count == 0) codes = rows.SelectMany(r => TakenCodesFor(r.Id)).ToList();
        if (codes.Count == 0) { Logger.Warn("Архив: отметьте записи (или коды) для печати."); return; }
        List<LabelPdfService.LabelPage> pages;
        try
        {
            // Settings are stored from the form before pages are built. WB card data is read once
            // for all pages, and pages are numbered from 1 in code order.
            StoreSettingsFromUi();
            var cards = WbCardStore.All();
            pages = codes.Select((c, i) => LabelPageFor(c, i + 1, cards)).ToList();
        }
        catch (Exception ex) { Logger.Err("Архив: ярлыки — " + ex.Message); CrashLog.Write("PrintFromArchiveAsync", ex); return; }
        // The PDF branch needs no printer and does not enter the busy state.
        if (regeneratePdf)
        {
            var path = await SavePdfBatchAsync(pages, "Архив");
            if (path != null) SetStatus($"PDF из архива: ярлыков {pages.Count} — {path}");
            return;
        }
        if (string.IsNullOrWhiteSpace(_settings.PrinterName)) { Logger.Warn("Принтер не выбран — настройте на вкладке «Настройки»."); SetStatus("Принтер не выбран."); return; }
        // Printing starts only if the busy state can be taken. ExitBusy in finally releases it.
        if (!TryEnterBusy("печать из архива")) return;
        var ct = RunToken();
        var printer = _settings.PrinterName;
        var L = BuildLayout();
        int done = 0;
        try
        {
            // Printing runs off the UI thread. Cancellation is checked before each label, so a
            // stop takes effect between labels, and done counts the labels already sent.
            await Task.Run(() =>
            {
                foreach (var p in pages)
                {
                    ct.ThrowIfCancellationRequested();
                    LabelPrintService.PrintLabel(printer, p.Code, p.Name, p.Index, p.Extra, L, p.Barcode, p.Article, p.Color, p.Size, p.Note);
                    done++;
                }
            }, ct);
            Logger.Ok($"Архив: перепечатано ярлыков {done}.");
        }
        catch (OperationCanceledException) { Logger.Warn($"Архив: печать остановлена (успели {done})."); }
        catch (Exception ex) { Logger.Err($"Архив: печать — {ex.Message} (успели {done})"); CrashLog.Write("PrintFromArchiveAsync", ex); }
        finally
        {
            // The last-printed list is replaced only when at least one label went out, and then
            // holds exactly the printed pages. A single history entry records the count.
            if (done > 0) _lastPrintedKiz.Clear();
            foreach (var p in pages.Take(done))
                _lastPrintedKiz.Add(new KizExportRow(p.Code, CisCode.Gtin(p.Code), p.Name, p.Barcode, "", "",
                    DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), "Архив → печать"));
            if (done > 0) HistoryStore.Add("PRINT", "", "архив", done, null, null, null, null, "PRINTED", "перепечать из архива");
            ExitBusy();
        }
    }

    /// <summary>Статусы кодов записей (отмеченных, иначе показанных) из ЧЗ — в архив.</summary>
    private async Task TidyArchiveAsync()
    {
        var rows = ArchiveSelectedRows();
        // With nothing chosen, every shown row is checked.
        if (rows.Count == 0) rows = _archRows.ToList();
        var ownerByCi = new Dictionary<string, string>(StringComparer.Ordinal);
        // Records without an order id are skipped. TryAdd keeps the first order id found for each
        // short code.
        foreach (var r in rows.Where(r => r.OrderId.Length > 0))
            foreach (var c in TakenCodesFor(r.Id))
            {
                var k = CisCode.ShortCi(c);
                if (k.Length > 0) ownerByCi.TryAdd(k, r.OrderId);
            }
        if (ownerByCi.Count == 0) { Logger.Warn("Архив: нет кодов для проверки статусов."); return; }
        StoreSettingsFromUi();
        if (!TryEnterBusy("проверка статусов архива")) return;
        try
        {
            _trueApi ??= new TrueApiClient();
            ArchStatus($"Статусы ЧЗ: кодов {ownerByCi.Count}…");
            // Statuses are read in one call, with progress text sent to the archive status line.
            var map = await CirculationService.ReadStatusesAsync(_trueApi, _settings, ownerByCi.Keys.ToList(),
                t => ArchStatus("Статусы ЧЗ: " + t), RunToken());
            // Only codes with a non-empty status are written back, in upper case. The rest are
            // counted as unknown.
            var statusByCi = map.Where(p => !string.IsNullOrEmpty(p.Value?.Status))
                .ToDictionary(p => p.Key, p => p.Value!.Status!.ToUpperInvariant(), StringComparer.Ordinal);
            CirculationService.WriteArchiveStatusesFromZendetro(statusByCi, ownerByCi);
            // The summary lists each status in name order with its number of codes.
            var summary = string.Join(", ", statusByCi.Values.GroupBy(s => s).OrderBy(g => g.Key).Select(g => $"{g.Key} {g.Count()}"));
            int unknown = map.Count - statusByCi.Count;
            Logger.Ok($"Архив: статусы обновлены — записей {rows.Count}, кодов {map.Count}: {summary}" +
                      (unknown > 0 ? $"; ЧЗ не знает кодов: {unknown}" : ""));
            ArchStatus($"Статусы обновлены: {summary}" + (unknown > 0 ? $"; неизвестных {unknown}" : ""));
            // The list is reloaded so the grid shows the newly written statuses.
            RefreshArchiveList();
        }
        catch (OperationCanceledException) { Logger.Warn("Архив: проверка статусов остановлена."); ArchStatus("Остановлено."); }
        catch (Exception ex) { Logger.Err("Архив: проверка статусов — " + ex.Message); ArchStatus("Ошибка — см. журнал."); }
        finally { ExitBusy(); }
    }
}
