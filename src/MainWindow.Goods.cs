/*
 * Keeps the goods reference list in _settings.Goods and shows it in the goods grid and a details
 * panel. It lets the user hide or show rows, write a permit document to the selected rows and
 * clear the whole store. It also merges data from three sources: the TrueApi GTIN list and product
 * info, NkClient cards, and WB cards. Changed rows are persisted through CatalogStore.SaveGoods,
 * and most changes end with GoodsChanged so that the goods and order grids are rebuilt. Items from
 * different sources are matched by GTIN normalized through Gtin14, or by barcode for WB cards.
 * Each network load is guarded by a busy flag and disables its button until its finally block
 * runs.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

// «Товары»: справочник GTIN — загрузка из ЧЗ/НК и карточек WB, скрытие, документы, очистка.
public partial class MainWindow : Window
{
    /// <summary>
    /// Set while LoadGtinsFromZendetroAsync runs, so a second click during its awaits returns at
    /// once; it is cleared in that method's finally block.
    /// </summary>
    private bool _goodsLoadBusy;

    private void SetupGoodsTab()
    {
        // The first column of GoodsGrid must be a template column for its cells to get the hide
        // toggle; any other first column is left untouched.
        if (Dg("GoodsGrid").Columns.FirstOrDefault() is DataGridTemplateColumn mark)
            mark.CellTemplate = new FuncDataTemplate<GoodsItem>((_, _) => BuildHideToggle());
        Btn("BtnGoodsDocSave").Click += delegate { GoodsSaveDoc(); };
    }

    private void RefreshGoodsGrid()
    {
        var grid = Dg("GoodsGrid");
        // Clearing ItemsSource first makes the grid drop its old rows; the new source is a ToList
        // snapshot, so later additions to _settings.Goods appear only after the next refresh.
        grid.ItemsSource = null;
        grid.ItemsSource = _settings.Goods.ToList();
        Tb("TxtGoodsInfo").Text = $"Товаров: {_settings.Goods.Count}, скрыто: {_settings.Goods.Count(g => g.Hidden)}, со связью WB: {_settings.Goods.Count(g => g.HasWbLink)}";
    }

    /// <summary>Товары справочника изменились: оба списка заново.</summary>
    private void GoodsChanged()
    {
        RefreshGoodsGrid();
        RefreshOrderGrid();
    }

    private void GoodsUpdate()
    {
        // Отметки этой сессии (выбор в заказе, черновик избранного, цвет/размер WB) переносятся по GTIN.
        var old = new Dictionary<string, GoodsItem>(StringComparer.Ordinal);
        // TryAdd keeps the first item when two stored items share a GTIN, so duplicates take their
        // session marks from that first one.
        foreach (var g in _settings.Goods) old.TryAdd(g.Gtin, g);
        // The list reloaded from the store replaces the current one; only the four session-only
        // fields are copied over, and everything else, including Hidden and documents, comes from
        // the store.
        var fresh = CatalogStore.LoadGoods();
        foreach (var g in fresh)
            if (old.TryGetValue(g.Gtin, out var o))
                (g.Selected, g.FavoriteDraft, g.WbColor, g.WbSize) = (o.Selected, o.FavoriteDraft, o.WbColor, o.WbSize);
        _settings.Goods = fresh;
        GoodsChanged();
        Logger.Info($"Справочник перечитан: товаров {fresh.Count}.");
    }

    private List<GoodsItem> SelectedGoods()
    {
        var grid = Dg("GoodsGrid");
        var rows = grid.SelectedItems.OfType<GoodsItem>().ToList();
        // When the grid reports no multi-selection but has a current item, that item alone is
        // used; the result may still be empty.
        if (rows.Count == 0 && grid.SelectedItem is GoodsItem one) rows.Add(one);
        return rows;
    }

    private void GoodsSetHidden(bool hide) => SetHidden(SelectedGoods(), hide, "выбранных");

    private void GoodsSetHiddenMarked(bool hide)
    {
        var marked = _settings.Goods.Where(g => g.Marked).ToList();
        SetHidden(marked, hide, "отмеченных");
        // The marks are cleared after SetHidden has already refreshed the grids, so the extra
        // refresh below is what removes them from view; with no marked rows SetHidden only warns
        // and nothing is refreshed.
        foreach (var g in marked) g.Marked = false;
        if (marked.Count > 0) RefreshGoodsGrid();
    }

    private void SetHidden(List<GoodsItem> rows, bool hide, string which)
    {
        // An empty list only logs a warning; nothing is saved or refreshed.
        if (rows.Count == 0) { Logger.Warn($"Нет {which} товаров."); return; }
        foreach (var g in rows) g.Hidden = hide;
        CatalogStore.SaveGoods(rows);
        GoodsChanged();
        Logger.Info($"{(hide ? "Скрыто" : "Показано")} {which} товаров: {rows.Count}.");
    }

    private void GoodsSelectionChanged()
    {
        var rows = SelectedGoods();
        var g = rows.FirstOrDefault();
        // With no selection the combo is cleared; an item whose DocType code is not in DocTypes
        // shows the first entry instead.
        Cmb("CmbGGoodsDocType").SelectedItem = g == null ? null : DocTypes.FirstOrDefault(d => d.Code == g.DocType) ?? DocTypes[0];
        Txt("TxtGGoodsDocNumber").Text = g?.DocNumber ?? "";
        Txt("TxtGGoodsDocDate").Text = g?.DocDate ?? "";
        // Empty parts are filtered out, so a missing TN VED code, barcodes, WB link or set kind
        // leaves no blank line; with three rows selected the first line adds a note about two
        // more.
        Tb("TxtGGoodsDetails").Text = g == null ? "" : string.Join(Environment.NewLine, new[]
        {
            $"GTIN {g.Gtin}" + (rows.Count > 1 ? $" (и ещё {rows.Count - 1} — документ запишется всем выбранным)" : ""),
            g.Name,
            g.Tnved.Length > 0 ? "ТН ВЭД " + g.Tnved : "",
            g.Barcodes.Count > 0 ? "ШК: " + g.BarcodesText : "",
            g.HasWbLink ? $"WB: {g.WbArticle}, nmId {g.WbNmId}, {g.WbName}" : "",
            g.SetKindRu.Length > 0 ? $"{g.SetKindRu}: " + (g.HasSetComposition ? g.SetComposition : "состав не известен") : "",
        }.Where(x => x.Length > 0));
    }

    /// <summary>Разрешительный документ из редакторов — всем выбранным товарам.</summary>
    private void GoodsSaveDoc()
    {
        var rows = SelectedGoods();
        if (rows.Count == 0) { Logger.Warn("Выберите товар в справочнике."); return; }
        // If nothing is picked in the combo, the first DocTypes code is used.
        var type = (Cmb("CmbGGoodsDocType").SelectedItem as DocTypeOption)?.Code ?? DocTypes[0].Code;
        var number = (Txt("TxtGGoodsDocNumber").Text ?? "").Trim();
        if (number.Length == 0) { Logger.Warn("Укажите номер разрешительного документа."); return; }
        var dateText = (Txt("TxtGGoodsDocDate").Text ?? "").Trim();
        // Only these two exact formats are accepted under the invariant culture; anything else
        // stops the save before any row changes.
        if (!DateTime.TryParseExact(dateText, new[] { "yyyy-MM-dd", "dd.MM.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            Logger.Warn($"Дата документа «{dateText}» не понята — нужна гггг-мм-дд или дд.мм.гггг.");
            return;
        }
        // The date is always stored as yyyy-MM-dd, and the editor is rewritten with that form, so
        // a dd.MM.yyyy entry is shown converted.
        var date = d.ToString("yyyy-MM-dd");
        foreach (var g in rows) { g.DocType = type; g.DocNumber = number; g.DocDate = date; }
        // Only the selected rows are saved; the grids are not refreshed here.
        CatalogStore.SaveGoods(rows);
        Txt("TxtGGoodsDocDate").Text = date;
        Logger.Ok($"Документ {number} от {date} записан товарам: {rows.Count}.");
    }

    private async Task GoodsClearDbAsync()
    {
        // The count is taken before the dialog so that the prompt and the log report the same
        // number.
        int n = _settings.Goods.Count;
        try
        {
            if (!await ConfirmDialog.Ask(this, "Очистить справочник",
                    $"Удалить все товары ({n}) из справочника? Их можно будет снова загрузить из ЧЗ/НК и с WB; " +
                    "отмеченное избранное, скрытие и документы пропадут.", "Очистить", "Отмена")) return;
            // The store is cleared before the in-memory list; if ClearGoods throws, the list and
            // grids stay as they were and the error is logged.
            CatalogStore.ClearGoods();
            _settings.Goods = new List<GoodsItem>();
            GoodsChanged();
            Logger.Warn($"Справочник очищен: удалено товаров {n}.");
        }
        catch (Exception ex) { Logger.Err("Очистка справочника: " + ex.Message); CrashLog.Write("GoodsClearDbAsync", ex); }
    }

    private async Task LoadGtinsFromZendetroAsync()
    {
        // The busy check comes before the certificate check, so a repeated click never re-runs
        // CertProblem.
        if (_goodsLoadBusy) { Logger.Info("Загрузка из ЧЗ уже идёт."); return; }
        if (CertProblem() is { } problem) { Logger.Err("Загрузка из ЧЗ: " + problem + "."); return; }
        _goodsLoadBusy = true;
        var btn = Btn("BtnGoodsFromZendetro");
        btn.IsEnabled = false;
        // Both clients are created on first use and kept; NkClient is built over the same TrueApi
        // client.
        _trueApi ??= new TrueApiClient();
        _nk ??= new NkClient(_trueApi);
        // No cancellation token is used, so the stop buttons do not interrupt this load.
        var ct = CancellationToken.None;
        try
        {
            SetStatus("ЧЗ: читаю список GTIN…");
            const int page = 1000;
            var list = new List<GtinListItem>();
            // The offset advances by the number of returned results, including blank-GTIN entries
            // that are then dropped. With Total 2500, pages of 1000, 1000 and 500 arrive, and the
            // short third page ends the loop; an empty page also ends it.
            for (int offset = 0; ; )
            {
                var r = await _trueApi.GtinListAsync(_settings, page, offset, ct);
                offset += r.Results.Count;
                list.AddRange(r.Results.Where(x => !string.IsNullOrWhiteSpace(x.Gtin)));
                if (r.Results.Count < page || offset >= r.Total) break;
            }
            var byGtin = new Dictionary<string, GoodsItem>(StringComparer.Ordinal);
            // Existing items are keyed by Gtin14, so stored and incoming GTINs are compared in the
            // same normalized form.
            foreach (var g in _settings.Goods) byGtin.TryAdd(Gtin14(g.Gtin), g);
            var changed = new List<GoodsItem>();
            int added = 0, sets = 0;
            // Product info is requested in batches of 100 GTINs.
            foreach (var chunk in list.Chunk(100))
            {
                SetStatus($"ЧЗ: сведения о товарах {changed.Count}/{list.Count}…");
                var info = await _trueApi.ProductInfoAsync(_settings, chunk.Select(x => x.Gtin!).ToList(), ct);
                // Info results are keyed by Gtin14; if one GTIN appears more than once, the first
                // result is used.
                var infoBy = info.Results.Where(x => x.Gtin != null).GroupBy(x => Gtin14(x.Gtin)).ToDictionary(x => x.Key, x => x.First());
                foreach (var it in chunk)
                {
                    var key = Gtin14(it.Gtin);
                    if (!byGtin.TryGetValue(key, out var g))
                    {
                        // New items go into _settings.Goods at once, but SaveGoods runs only after
                        // all batches, so an exception before it leaves them in memory only.
                        g = new GoodsItem { Gtin = key };
                        byGtin[key] = g;
                        _settings.Goods.Add(g);
                        added++;
                    }
                    // Captured before any document is filled in below, so it records whether the
                    // item lacked a document when this load began.
                    bool noDocYet = g.DocNumber.Length == 0;
                    g.IsSet = it.IsSet;
                    g.IsKit = it.IsKit;
                    if (infoBy.TryGetValue(key, out var p))
                    {
                        // Name is preferred over FullName, and blank values never overwrite
                        // existing name or TN VED data; OwnerInn is filled only when it is still
                        // empty.
                        var name = (p.Name ?? p.FullName ?? "").Trim();
                        if (name.Length > 0) g.Name = name;
                        var tnved = (p.TnVedCode10 ?? p.TnVedCode ?? "").Trim();
                        if (tnved.Length > 0) g.Tnved = tnved;
                        if (g.OwnerInn.Length == 0 && (p.Inn ?? "").Length > 0) g.OwnerInn = p.Inn!;
                    }
                    // Состав набора/комплекта и дату документа знает только НК.
                    if (g.IsSet || g.IsKit || noDocYet)
                    {
                        // One NK request per GTIN that is a set or kit or had no document; these
                        // requests run one after another inside the batch loop.
                        var card = await _nk.GetCardAsync(_settings, key, ct);
                        if (card != null)
                        {
                            if (card.SetComposition.Length > 0) { g.SetComposition = card.SetComposition; sets++; }
                            // A card's document is used only when the item still has none, and the
                            // item keeps its own doc type if the card gives none.
                            if (g.DocNumber.Length == 0 && card.DocNumber.Length > 0)
                                (g.DocType, g.DocNumber, g.DocDate) = (card.DocType.Length > 0 ? card.DocType : g.DocType, card.DocNumber, card.DocDate);
                            if (g.Name.Length == 0) g.Name = card.Name;
                        }
                    }
                    // НК документа не дал — номер декларации из сведений ЧЗ (дату — проверить вручную).
                    if (g.DocNumber.Length == 0 && infoBy.TryGetValue(key, out var pd) && (pd.ConformityDeclaration ?? "").Trim().Length > 0)
                        (g.DocType, g.DocNumber) = ("CONFORMITY_DECLARATION", pd.ConformityDeclaration!.Trim());
                    // Every listed GTIN, new or existing, counts as changed, so the log's updated
                    // count is changed minus added.
                    changed.Add(g);
                }
            }
            CatalogStore.SaveGoods(changed);
            Logger.Ok($"ЧЗ: GTIN {list.Count} — новых {added}, обновлено {changed.Count - added}; наборов/комплектов с составом из НК: {sets}.");
            SetStatus($"Справочник: из ЧЗ загружено GTIN {list.Count}.");
        }
        catch (Exception ex)
        {
            Logger.Err("Загрузка из ЧЗ: " + ex.Message);
            SetStatus("Загрузка из ЧЗ не удалась.");
            CrashLog.Write("LoadGtinsFromZendetroAsync", ex);
        }
        finally
        {
            // Runs after success or failure, so the button comes back and any items merged before
            // an error still show in the grids.
            _goodsLoadBusy = false;
            btn.IsEnabled = true;
            GoodsChanged();
        }
    }

    private static string Gtin14(string? gtin)
    {
        // Returns the normalized GTIN when Normalize gives a non-empty result, otherwise the
        // trimmed input; null becomes an empty string.
        var n = SetDocResolver.Normalize(gtin);
        return n.Length > 0 ? n : (gtin ?? "").Trim();
    }

    private async Task LoadWbCardsAsync(bool interactive)
    {
        // Background calls (interactive false) return silently when a load is already running or
        // no token is set.
        if (_wbLoadBusy) { if (interactive) Logger.Info("Загрузка карточек WB уже идёт."); return; }
        var (token, source) = FbsPipeline.ResolveWbToken(_settings);
        if (token.Length == 0) { if (interactive) Logger.Warn("Токен WB не задан — карточки взять неоткуда."); return; }
        _wbLoadBusy = true;
        var btn = Btn("BtnGoodsLoadWb");
        btn.IsEnabled = false;
        try
        {
            SetStatus("WB: читаю карточки…");
            var cards = await WbFbs.GetCardsAsync(token);
            // All fetched cards are stored before matching, whether or not any goods match them.
            WbCardStore.Save(cards);
            var byBarcode = new Dictionary<string, (WbCard Card, string Size)>(StringComparer.Ordinal);
            // Maps each size's trimmed barcode to its card and size; when cards share a barcode,
            // the first card keeps it.
            foreach (var c in cards)
                foreach (var (sku, size) in c.Sizes)
                    byBarcode.TryAdd(sku.Trim(), (c, size));
            var changed = new List<GoodsItem>();
            foreach (var g in _settings.Goods)
            {
                // ШК товара, иначе EAN-13 из его GTIN (GTIN-14 = «0» + EAN-13).
                var gtin = Gtin14(g.Gtin);
                // Candidates are tried in order: the item's own barcodes, then the GTIN with one
                // leading zero removed, then the full GTIN. A GTIN without a leading zero is
                // simply tried twice.
                var candidates = g.Barcodes.Select(b => b.Trim()).Append(gtin.StartsWith('0') ? gtin[1..] : gtin).Append(gtin);
                // The first candidate found in the map decides the card; items with no match keep
                // their previous WB fields.
                var hit = candidates.FirstOrDefault(byBarcode.ContainsKey);
                if (hit == null) continue;
                var (card, sz) = byBarcode[hit];
                (g.WbArticle, g.WbNmId, g.WbName, g.WbColor, g.WbSize) = (card.Article, card.NmId, card.Title, card.Color, sz);
                // The matched barcode is added to the item, so its own barcodes contain it on the
                // next load.
                if (!g.Barcodes.Contains(hit)) g.Barcodes.Add(hit);
                changed.Add(g);
            }
            // Only matched items are saved.
            CatalogStore.SaveGoods(changed);
            Logger.Ok($"WB (токен из «{source}»): карточек {cards.Count}, связано товаров {changed.Count} из {_settings.Goods.Count}.");
            SetStatus($"WB: связано товаров {changed.Count}.");
        }
        catch (Exception ex)
        {
            Logger.Err("Загрузка карточек WB: " + ex.Message);
            SetStatus("Загрузка карточек WB не удалась.");
            CrashLog.Write("LoadWbCardsAsync", ex);
        }
        finally
        {
            _wbLoadBusy = false;
            btn.IsEnabled = true;
            GoodsChanged();
        }
    }
}
