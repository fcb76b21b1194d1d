/*
 * Handles the FBS section of the main window: it rebuilds the reconciliation grid of WB assembly
 * tasks and filters it by search text. Each refresh enriches the rows from the link, sticker,
 * supply and catalog stores, sorts them, narrows them by the chosen supply and the search text,
 * and rebinds the grid. One search string, _fbsFilter, is shared by every view, and _fbsView
 * selects which grid gets redrawn. Building batches takes the marked or visible tasks, then checks
 * documents. The supply audit compares our task ids with WB's supply contents; if the operator
 * cancels, the tasks are re-synced and the mismatched rows are highlighted in yellow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalviVik.Api;
using GalviVik.Services;

namespace GalviVik;

/// <summary>
/// Раздел FBS: задания из кабинета WB, поиск по ним, подбор в партии и сверка сборок с WB.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Перерисовать таблицу сверки, сохранив позицию прокрутки.
    /// </summary>
    private void RefreshFbsGrid(bool keepScroll = false)
    {
        // The scroll offset is read before ItemsSource is replaced, because rebinding the grid
        // loses the position; it stays 0 unless keepScroll is set.
        double scroll = 0;
        if (keepScroll)
        {
            // The grid's inner ScrollViewer is found through the visual tree; if none exists yet,
            // the offset stays 0 and no restore is scheduled.
            ScrollViewer? sv = Dg("FbsGrid").GetVisualDescendants()
                .OfType<ScrollViewer>().FirstOrDefault();
            scroll = sv?.Offset.Y ?? 0;
        }

        // Links are keyed by the order id as a string, so the lookups below call
        // OrderId.ToString().
        var links = FbsLinkStore.ByOrderId();
        StickerStore.All();
        foreach (FbsCheck c in _fbsChecks)
        {
            // Attention is recomputed from _fbsAttention on every refresh, so rows follow the
            // current highlight set.
            c.Attention = _fbsAttention.Contains(c.OrderId);
            if (links.TryGetValue(c.OrderId.ToString(), out FbsLink l))
            {
                c.LinkStatus = l.Status;
                // The link's own sticker wins; an empty one falls back to the sticker store entry
                // for the same order id.
                c.LinkSticker = l.Sticker.Length > 0 ? l.Sticker : StickerStore.Get(c.OrderId.ToString());
            }
            else
            {
                // Rows without a link have their status cleared, so a status from an earlier
                // refresh does not remain.
                c.LinkStatus = "";
                c.LinkSticker = StickerStore.Get(c.OrderId.ToString());
            }
        }
        FillSupplyNames();
        FillFbsWbNames();

        HookHeadRows(_fbsChecks);
        // Ready rows come first because true sorts above false in descending order, and ties go by
        // ascending order id: ready 7, ready 3 and not-ready 1 give 3, 7, 1.
        _fbsList = _fbsChecks
            .OrderByDescending(c => c.Ready)
            .ThenBy(c => c.OrderId)
            .ToList();
        ApplySupplyFilter();
        // The restore is posted at Background priority so it runs after the grid has laid out the
        // new rows; a zero offset is skipped because the top is already the default.
        if (keepScroll && scroll > 0)
            Dispatcher.UIThread.Post(() =>
            {
                ScrollViewer? sv = Dg("FbsGrid").GetVisualDescendants()
                    .OfType<ScrollViewer>().FirstOrDefault();
                if (sv != null) sv.Offset = new Avalonia.Vector(sv.Offset.X, scroll);
            }, DispatcherPriority.Background);
        ShowZendetroBalance();
    }

    /// <summary>Имена сборок WB в строки заданий по id сборки.</summary>
    private void FillSupplyNames()
    {
        // A duplicate supply Id in _fbsSupplies would make ToDictionary throw; a supply with an
        // empty name is shown by its id.
        var supNames = _fbsSupplies.ToDictionary(s => s.Id,
            s => s.Name.Length > 0 ? s.Name : s.Id, StringComparer.Ordinal);
        foreach (FbsCheck c in _fbsChecks)
            c.SupplyName = c.SupplyId.Length == 0 ? ""
                : supNames.TryGetValue(c.SupplyId, out string n) ? n : c.SupplyId;
    }

    /// <summary>
    /// Артикул, название, nmId и размер WB в строки заданий по GTIN из каталога.
    /// </summary>
    private void FillFbsWbNames()
    {
        // Both the reconciliation rows and the new orders are filled in one pass with a single
        // catalog query.
        List<FbsCheck> all = _fbsChecks.Concat(_fbsNew).ToList();
        // Only distinct, non-empty GTINs are queried, so rows with no GTIN are skipped by the
        // TryGetValue below.
        var cat = CatalogStore.ByGtins(all.Select(c => c.Gtin).Where(g => g.Length > 0).Distinct());
        foreach (FbsCheck c in all)
        {
            if (!cat.TryGetValue(c.Gtin, out CatalogStore.CatalogRow row))
                continue;
            // Catalog values overwrite a row only when they are non-empty, so existing data is
            // never blanked.
            if (row.WbArticle.Length > 0) c.WbArticle = row.WbArticle;
            if (row.WbName.Length > 0) c.WbName = row.WbName;
            if (row.WbNmId.Length > 0) c.WbNmId = row.WbNmId;
            // The size is looked up by the label barcode, else the task's first barcode, else an
            // empty string; if the card gives no size, the catalog row's own barcode is tried, and
            // a size is written only when one is found.
            string bc = c.LabelBarcode;
            if (bc.Length == 0) bc = c.Barcodes.FirstOrDefault() ?? "";
            string sz = row.Card?.SizeFor(bc) ?? "";
            if (sz.Length == 0 && row.Barcode.Length > 0)
                sz = row.Card?.SizeFor(row.Barcode) ?? "";
            if (sz.Length > 0)
                c.WbSize = sz;
        }
    }

    /// <summary>Вердикт строки: true — готова, false — нет, null — состояние неизвестно.</summary>
    private static bool? RowVerdict(FbsCheck? c)
        => c == null ? null : c.State switch
        {
            CheckState.Ready => true,
            CheckState.AlreadyMarked => true,   // КИЗ уже есть
            CheckState.Unknown => null,
            _ => false,
        };

    /// <summary>Есть ли подстрока фильтра среди значений задания (пусто — есть).</summary>
    private bool FbsHit(params string?[] values)
    {
        // An empty filter matches everything, so a cleared search shows all rows.
        if (_fbsFilter.Length == 0)
            return true;
        foreach (string? v in values)
            if (!string.IsNullOrEmpty(v) && v!.Contains(_fbsFilter, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// SKU and barcode lists are joined with spaces, so the search can hit any single entry; a
    /// filter containing a space can also match across two neighbouring entries.
    /// </summary>
    private bool MatchesFbsCheck(FbsCheck c) => FbsHit(
        c.OrderId.ToString(), c.Article, c.WbArticle, c.WbNmId, c.WbName, c.WbSize,
        c.Name, c.Gtin, c.LabelBarcode, c.StateRu, c.LinkStateRu, c.SupplyName,
        c.GtinSource, c.Kiz, c.KizStateRu, c.LinkSticker,
        string.Join(" ", c.Skus), string.Join(" ", c.Barcodes));

    /// <summary>
    /// A group without Goods contributes empty strings for the WB fields, so a null Goods never
    /// throws.
    /// </summary>
    private bool MatchesFbsGroup(FbsGroup g) => FbsHit(
        g.Gtin, g.Name, g.Articles, g.OrderIds, g.KizInfo, g.DocState,
        g.Goods?.WbArticle ?? "", g.Goods?.WbNmId ?? "", g.Goods?.WbName ?? "", g.WbSize);

    private bool MatchesPrinted(PrintedRow r) => FbsHit(
        r.OrderId, r.Gtin, r.Name, r.WbNmId, r.WbName, r.WbSize, r.Barcode,
        r.Kiz, r.KizShort, r.Sticker, r.PrintedAt);

    /// <summary>
    /// A printed group is shown if its own fields match or if any of its units matches on its own.
    /// </summary>
    private bool MatchesPrintedGroup(PrintedGroup g) =>
        FbsHit(g.Gtin, g.Name, g.Article, g.WbNmId, g.WbName, g.WbSize, g.OrderIds)
        || g.Units.Any(MatchesPrinted);

    /// <summary>Перерисовать текущий вид под фильтр (без повторной сверки).</summary>
    private void RefreshCurrentFbsView()
    {
        // Any view name not listed, including "tasks", falls through to ApplySupplyFilter.
        switch (_fbsView)
        {
            case "new": RefreshFbsNewGrid(); break;
            case "groups": RefreshFbsGroupsGrid(); break;
            case "printed": RefreshFbsPrintedGrid(); break;
            case "kiz": RefreshFbsKizGrid(); break;
            case "pairs": RefreshFbsPairsGrid(); break;
            default: ApplySupplyFilter(); break;
        }
    }

    private void ApplyFbsFilter()
    {
        // The text is trimmed, so input made only of spaces counts as empty and clears the search.
        string text = (Txt("TxtFbsFind").Text ?? "").Trim();
        if (text.Length == 0)
        {
            _fbsFilter = "";
            RefreshCurrentFbsView();
            Logger.Info("Поиск FBS снят — показаны все строки.");
            return;
        }
        // Text that is too short only logs a warning; the previous filter and the current rows
        // stay unchanged.
        if (text.Length < MinFbsFindLen)
        {
            Logger.Warn($"Поиск FBS: нужно не меньше {MinFbsFindLen} символов (введено {text.Length}).");
            return;
        }
        _fbsFilter = text;
        RefreshCurrentFbsView();
        Logger.Ok($"Поиск FBS «{text}»: строк {FbsVisibleRowCount()}.");
    }

    private void ResetFbsFilter()
    {
        _fbsFilter = "";
        // The text box is cleared too, so a later ApplyFbsFilter does not bring the old search
        // back.
        Txt("TxtFbsFind").Text = "";
        RefreshCurrentFbsView();
        Logger.Info("Поиск FBS сброшен — показаны все строки.");
    }

    /// <summary>
    /// The kiz and pairs counts are taken from the grids' bound lists, so they show whatever those
    /// refresh methods last bound; the printed view counts groups, not units.
    /// </summary>
    private int FbsVisibleRowCount() => _fbsView switch
    {
        "new" => _fbsNew.Count(MatchesFbsCheck),
        "groups" => _fbsGroups.Count(MatchesFbsGroup),
        "printed" => _fbsPrintedGroups.Count(MatchesPrintedGroup),
        "kiz" => (Dg("FbsKizGrid").ItemsSource as List<FbsCheck>)?.Count ?? 0,
        "pairs" => (Dg("FbsPairsGrid").ItemsSource as List<GtinPair>)?.Count ?? 0,
        _ => _fbsList.Count(MatchesFbsCheck),
    };

    /// <summary>
    /// Строки вкладки «Задания»: на ней — только выбранная сборка WB (если выбрана),
    /// затем фильтр поиска.
    /// </summary>
    private void ApplySupplyFilter()
    {
        List<FbsCheck> rows = _fbsList;
        // The supply pick narrows rows only in the "tasks" view, even though other views also
        // reach this method through the default case.
        if (_fbsView == "tasks" && _fbsSupplyPick.Length > 0)
            rows = rows.Where(c => string.Equals(c.SupplyId, _fbsSupplyPick,
                StringComparison.Ordinal)).ToList();
        if (_fbsFilter.Length > 0)
            rows = rows.Where(MatchesFbsCheck).ToList();

        // Setting ItemsSource to null first forces a full rebind, because with no filter the same
        // _fbsList instance may be bound again.
        Dg("FbsGrid").ItemsSource = null;
        Dg("FbsGrid").ItemsSource = rows;
        HookZebra("FbsGrid");
        UpdateSupplyActiveText();
        RefreshStatusPanel();
        RefreshHeadChecks();
    }

    /// <summary>Таблица новых заказов — те же колонки сверки.</summary>
    private void RefreshFbsNewGrid()
    {
        FillFbsWbNames();
        // With no filter, the _fbsNew list itself is bound rather than a copy.
        List<FbsCheck> rows = _fbsFilter.Length == 0 ? _fbsNew
            : _fbsNew.Where(MatchesFbsCheck).ToList();
        Dg("FbsNewGrid").ItemsSource = null;
        Dg("FbsNewGrid").ItemsSource = rows;
        HookZebra("FbsNewGrid");
        HookHeadRows(_fbsNew);
        RefreshHeadChecks();
        UpdateFbsNewInfo();
    }

    /// <summary>Свежие заказы — счётчик на панели, пусто тоже сказать нужно.</summary>
    private void UpdateFbsNewInfo()
    {
        // The note is written only while the "new" view is active, so other views' panels are not
        // overwritten.
        if (_fbsView != "new")
            return;
        FbsNote("new", _fbsNew.Count == 0
            ? "новых заказов нет: либо заказов не было, либо все уже переведены в сборку"
            : $"новых заказов {_fbsNew.Count} — в работу по КМ не идут: КИЗ прикрепляется только к статусу «на сборке»");
    }

    /// <summary>
    /// Сводка сверки на панели: связки ШК↔GTIN, задания с готовым КИЗ и отмеченные.
    /// </summary>
    private void UpdateFbsInfo()
    {
        int known = GtinPairStore.Count();
        // Before the first reconciliation only the pair count is reported, since none of the
        // summary figures exist yet.
        if (_fbsChecks.Count == 0)
        {
            FbsNote("info", $"связок ШК↔GTIN в базе: {known} · сверка не запускалась");
            return;
        }

        int withKiz = _fbsChecks.Count(c => c.HasKiz);
        // В «Заданиях» и «Новых» отмечают заказы, в остальных видах — партии.
        int selected = _fbsView switch
        {
            "tasks" => _fbsChecks.Count(c => c.Selected),
            "new" => _fbsNew.Count(c => c.Selected),
            _ => _fbsGroups.Where(g => g.Selected).Sum(g => g.Count),
        };
        // The KIZ and marked parts are added only when non-zero, which keeps the note short.
        FbsNote("info", $"связок ШК↔GTIN: {known} · {FbsReconciler.Summarize(_fbsChecks)}"
                        + (withKiz > 0 ? $" · с готовым КИЗ {withKiz}" : "")
                        + (selected > 0 ? $" · отмечено {selected}" : ""));
    }

    /// <summary>
    /// Партии из отмеченных (или всех видимых) заданий, затем проверка документов по ним.
    /// </summary>
    private async Task FbsBuildGroupsAsync()
    {
        try
        {
            List<FbsCheck> visible = VisibleFbsChecks();
            List<FbsCheck> scope = FbsGroups.SelectForPrep(visible);
            // The log reports either the marked subset or all visible tasks, comparing scope
            // against the visible count.
            if (scope.Count > 0 && scope.Count < visible.Count)
                Logger.Info($"Подготовка партий: отмечено заданий {scope.Count} из {visible.Count} — беру отмеченные.");
            else if (visible.Count > 0)
                Logger.Info($"Подготовка партий: отметок нет — беру все видимые задания ({visible.Count}).");

            // The not-loaded case is checked before the empty scope, so it gets its own hint about
            // the connection and the token.
            if (_fbsChecks.Count == 0)
            {
                Logger.Warn("Задания ещё не загружены — сверка с WB идёт при входе в раздел. "
                               + "Если строк долго нет, проверьте соединение и токен WB.");
                FbsNote("groups", "задания ещё не загружены — сверка с WB идёт");
                return;
            }
            if (scope.Count == 0)
            {
                Logger.Warn($"В выбранной сборке готовых заданий нет (в кабинете всего {_fbsChecks.Count}) — "
                               + "нажмите по сборке ещё раз, чтобы показать все.");
                return;
            }
            // noGtin is reported back by Build and added to the success log; the build time is
            // stored next to the groups.
            _fbsGroups = FbsGroups.Build(scope, out int noGtin);
            _fbsGroupsBuiltAt = DateTime.Now;
            RefreshFbsGroupsGrid();
            if (_fbsSupplyPick.Length > 0)
                Logger.Info($"Партии собраны по выбранной сборке: заданий {scope.Count} из {_fbsChecks.Count}.");
            // The view switches to groups even when no batch was built, so the empty result is
            // visible.
            FbsSetView("groups");
            if (_fbsGroups.Count == 0)
            {
                Logger.Warn("Готовых заданий нет — смотрите колонку «Почему» в таблице сверки.");
                return;
            }

            Logger.Ok($"Партии собраны: {FbsGroups.Summarize(_fbsGroups)}"
                      + (noGtin > 0 ? $"; без GTIN осталось {noGtin}" : ""));
            UpdateFbsGroupsInfo();

            if (_settings.ManualOnly)
            {
                // CountToOrder summed over all groups is the number of tasks still without a code;
                // in manual-only mode they must be entered as ready marks.
                int missing = _fbsGroups.Sum(g => g.CountToOrder);
                if (missing > 0)
                {
                    Logger.Warn($"Только ручной режим: у {missing} заданий нет кода — заказ КМ запрещён, "
                        + "их надо ввести готовыми марками (вкладка «КИЗ»). Остальные прогон обработает.");
                    SetFbsMessage($"Только ручной режим: заказ КМ запрещён. Ещё не привязан КИЗ у {missing} заданий — "
                        + "введите готовые марки на вкладке «КИЗ», и «Связать» привяжет всё, у чего код есть.");
                }
                else
                {
                    SetFbsMessage("Только ручной режим: заказ КМ запрещён. Коды есть у всех — можно жать «Связать».");
                }
            }

            // Documents are checked only after groups exist and the summary has been shown.
            await CheckGroupDocsAsync(_fbsGroups);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and written to the crash log, not rethrown, so callers always
            // see the task complete.
            Logger.Err("Сборка партий: " + ex.Message);
            CrashLog.Write("FbsBuildGroups", ex);
        }
    }

    /// <summary>
    /// Сверка состава сборки с WB. true — можно продолжать по нашей таблице: сборка
    /// совпала, токена нет, сборку не опознали или оператор настоял. false — стоп,
    /// сборка разъехалась с кабинетом WB.
    /// </summary>
    private async Task<bool> AuditSuppliesAsync(IReadOnlyList<string> supplyIds)
    {
        // An empty token returns true, so a missing token never blocks the flow.
        string token = FbsPipeline.ResolveWbToken(_settings).Token;
        if (token.Length == 0)
        {
            Logger.Warn("Сверка сборки: токен WB не задан — состав сборки не проверен.");
            FbsNote("groups", "состав сборки не сверен с WB — нет токена");
            return true;                 // без токена сверки нет — не запираем поток
        }
        if (supplyIds == null || supplyIds.Count == 0)
        {
            Logger.Info("Сверка сборки: у отмеченных заданий нет сборки — сверять нечего.");
            FbsNote("groups", "сборка у отмеченных заданий не определена — сверка пропущена");
            return true;               // в группе нет заданий с настоящей сборкой WB
        }

        // The cached supply list is used when there is one; otherwise the list is fetched from WB.
        List<FbsSupply> supplies = _fbsSupplies.Count > 0
            ? _fbsSupplies.ToList()
            : (await WbFbs.GetSuppliesAsync(token)).ToList();
        var wanted = new HashSet<string>(supplyIds, StringComparer.Ordinal);
        List<FbsSupply> targets = supplies.Where(s => wanted.Contains(s.Id)).ToList();
        if (targets.Count == 0)
        {
            Logger.Warn($"Сверка сборки: сборок {supplyIds.Count} в списке WB не найдено — сверка не выполнена.");
            FbsNote("groups", "сборка отмеченных заданий не найдена в списке WB — сверка пропущена");
            return true;
        }

        // Состав каждой WB-сборки (их может быть несколько), объединяем.
        var wbIds = new HashSet<long>();
        // WB contents of all matching supplies are merged; if any one fetch fails, the whole audit
        // returns true unchecked.
        foreach (FbsSupply s in targets)
        {
            try
            {
                foreach (long id in await WbFbs.GetSupplyOrderIdsAsync(token, s.Id))
                    wbIds.Add(id);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Сверка сборки «{new FbsSupplyRow(s).Title}»: состав не получен ({ex.Message}).");
                FbsNote("groups", "состав сборки не получен от WB — сверка не выполнена");
                return true;           // не смогли узнать — не запираем поток зря
            }
        }

        SetStatus("WB: сверяю состав сборки…");
        // Our side covers only tasks whose supply is in supplyIds, so unrelated tasks add no false
        // differences.
        List<long> ourIds = FbsSupplyAudit.OurIdsOf(_fbsChecks, supplyIds);
        Dictionary<long, (string, string)>? statuses = null;
        try
        {
            // If statuses fail, statuses stays null and the comparison still runs without them.
            statuses = await WbFbs.GetStatusesAsync(token, ourIds);
        }
        catch (Exception ex)
        {
            Logger.Warn("Сверка сборки: статусы не получены — " + ex.Message);
        }

        // The label shows the supply's title when there is one id, or the number of found supplies
        // when there are several.
        string which = supplyIds.Count == 1 ? new FbsSupplyRow(targets[0]).Title : $"сборки: {targets.Count}";
        SupplyAuditResult res = FbsSupplyAudit.Compare(supplyIds[0], which, ourIds, wbIds, statuses);
        if (res.Ok)
        {
            Logger.Ok($"Сборка сверена с WB: «{which}» — заданий {res.OurCount}, расхождений нет.");
            SetStatus($"Сборка сверена с WB: {res.OurCount} заданий, расхождений нет.");
            return true;
        }

        Logger.Warn($"Сборка разошлась с WB: «{which}» — у нас {res.OurCount}, в WB {res.WbCount}, "
            + $"расхождений {res.DiffCount} (нет в WB {res.MissingInWb.Count}, "
            + $"добавлено {res.ExtraInWb.Count}, не на сборке {res.NotOnAssembly.Count}).");
        // The first button continues and returns true; cancelling leads to the
        // highlight-and-return path.
        if (!await ConfirmDialog.Ask(this, "Сборка разошлась с кабинетом WB",
                FbsSupplyAudit.Describe(res, 15),
                "Продолжить по нашей таблице", "Отмена (обновить)"))
        {
            // Оператор отменил: возврат во вкладку «Задания» с жёлтой подсветкой
            // заданий из расхождения.
            List<long> attention = res.MissingInWb.Concat(res.NotOnAssembly).Distinct().ToList();
            await AttentionToTasksAsync(attention);
            return false;
        }

        Logger.Warn("Сборка: оператор продолжил по нашей таблице несмотря на расхождение с WB.");
        FbsNote("groups", $"продолжено по нашей сборке, расхождений с WB {res.DiffCount}");
        return true;
    }

    /// <summary>
    /// Отмена сборки партий по требованию оператора: свежая сверка, жёлтая подсветка
    /// заданий из расхождения и возврат во вкладку «Задания».
    /// </summary>
    private async Task AttentionToTasksAsync(IReadOnlyList<long> orderIds)
    {
        // Old highlights are cleared before the re-sync, so rows are not left yellow from an
        // earlier audit.
        SetFbsAttention(Array.Empty<long>());
        // A failed sync is only logged, and highlighting goes on against the table as it stands.
        try { await FbsSyncAsync(true); }
        catch (Exception ex) { Logger.Warn("Возврат в «Задания»: сверка не удалась — " + ex.Message); }
        // A null list becomes an empty set, so nothing is highlighted.
        var set = new HashSet<long>(orderIds ?? Array.Empty<long>());
        SetFbsAttention(set);
        int found = _fbsChecks.Count(c => c.Attention);

        RefreshFbsGrid(false);
        FbsSetView("tasks");
        // lost counts ids with no row in our table: 5 ids with 3 found gives 2.
        int lost = set.Count - found;
        Logger.Warn("Возврат в «Задания»: подсвечено жёлтым " + found + " строк"
                    + (lost > 0 ? $"; {lost} из расхождения в нашей таблице не нашлись" : "") + ".");
        // The status text covers three cases: rows were highlighted, the table is empty because
        // loading failed, or the mismatch lies only on WB's side.
        if (found > 0)
            SetStatus($"Сборка не совпала: жёлтым отмечено {found} заданий — на них и смотрите.");
        else if (_fbsChecks.Count == 0)
            SetStatus("Задания не прочитались с WB — таблица осталась прежней. Нажмите «Обновить».");
        else
            SetStatus("Сборка не совпала, но этих заданий в нашей таблице нет — расхождение в стороне WB.");
    }
}
