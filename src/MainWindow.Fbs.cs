/*
 * Runs the FBS tab, which has six views, each a grid with its own switch button. The tab syncs WB
 * assembly orders, new orders and supplies and reconciles them against the goods list into
 * `_fbsChecks` and `_fbsNew`. It also builds batches and checks their permit documents, and shows
 * the printed history with reprint, the KIZ entries and the barcode↔GTIN pairs. The views share
 * `_fbsView`, `_fbsFilter`, `_fbsSupplyPick` and the lists filled by `FbsSyncAsync`. The full
 * cycle needs a loaded task list: it rebuilds the batches, audits the supplies, then runs
 * `FbsCycle.RunAsync` while a timer and progress reports update the banner. Afterwards it re-syncs
 * until WB shows the new codes.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

// Раздел FBS: кнопки и виды, сверка с WB, сборки (поставки), партии с проверкой документов,
// напечатанное и перепечатка, КИЗ и пары ШК↔GTIN, полный цикл с баннером.
public partial class MainWindow : Window
{
    /// <summary>
    /// Label passed to `TryEnterBusy`; comparing `_busyWhat` with it tells other code that the full
    /// cycle is what keeps the window busy.
    /// </summary>
    private const string FbsCycleWhat = "полный цикл FBS";

    /// <summary>Виды раздела: имя вида → таблица и кнопка.</summary>
    private static readonly (string View, string Grid, string Button)[] FbsViews =
    {
        ("tasks", "FbsGrid", "BtnFbsViewTasks"), ("new", "FbsNewGrid", "BtnFbsViewNew"),
        ("groups", "FbsGroupsGrid", "BtnFbsViewGroups"), ("printed", "FbsPrintedGrid", "BtnFbsViewPrinted"),
        ("kiz", "FbsKizGrid", "BtnFbsViewKiz"), ("pairs", "FbsPairsGrid", "BtnFbsViewPairs"),
    };

    /// <summary>Партии, у которых раскрыта легенда с единицами по номерам.</summary>
    private readonly HashSet<FbsGroup> _fbsGroupsExpanded = new();

    private bool _fbsSupplyFilling; // список сборок заполняется из кода — выбор не трогаем

    /// <summary>Строки легенды партии для привязки «LegendRows».</summary>
    internal sealed record FbsLegendSource(List<FbsLegendRow> LegendRows);

    // ============================== кнопки и таймеры ==============================

    private void SetupFbsTab()
    {
        foreach (var v in FbsViews)
        {
            string view = v.View;
            // Each view button switches the view and catches its own errors. Only the task views
            // also trigger a sync that is not forced.
            Btn(v.Button).Click += async delegate
            {
                try
                {
                    FbsSetView(view);
                    // Виды с заданиями WB подтягивают свежую сверку, но не чаще FbsViewSyncCooldown.
                    if (view is "tasks" or "new")
                        await FbsSyncAsync(false);
                }
                catch (Exception ex) { Logger.Err("FBS: вид — " + ex.Message); CrashLog.Write("FbsSetView", ex); }
            };
        }

        Btn("BtnFbsFind").Click += delegate { ApplyFbsFilter(); };
        Btn("BtnFbsReset").Click += delegate { ResetFbsFilter(); };
        // Enter in the search box runs the filter and marks the key handled so it goes no further.
        Txt("TxtFbsFind").KeyDown += delegate (object? _, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Return)
            {
                e.Handled = true;
                ApplyFbsFilter();
            }
        };
        // The sync button forces a sync, bypassing the cooldown and the in-cycle skip.
        Btn("BtnFbsSync").Click += async delegate { await FbsSyncAsync(true); };
        Btn("BtnFbsPrepare").Click += async delegate { await FbsBuildGroupsAsync(); };
        Btn("BtnFbsAudit").Click += async delegate { await FbsAuditClickAsync(); };
        Btn("BtnFbsReprint").Click += delegate { ReprintFbsMarked(); };
        Btn("BtnFbsRunCycle").Click += async delegate { await RunFbsCycleAsync(); };

        // Полоса сборок: выбор сборки сужает «Задания», «Новая поставка» — диалог создания в WB.
        ComboBox supply = Cmb("CmbFbsSupply");
        // Each supply in the drop-down is rendered through `SupplyPickText`; a null item renders
        // as an empty line.
        supply.ItemTemplate = new FuncDataTemplate<FbsSupplyRow>((r, _) => new TextBlock
        {
            Text = r == null ? "" : SupplyPickText(r),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        supply.SelectionChanged += delegate
        {
            // Ignores selections made while the list is being filled from code, and reselection of
            // the current pick.
            if (_fbsSupplyFilling || supply.SelectedItem is not FbsSupplyRow r) return;
            if (string.Equals(r.Id, _fbsSupplyPick, StringComparison.Ordinal)) return;
            _fbsSupplyPick = r.Id;
            Logger.Info(r.Id.Length == 0 ? "FBS: показаны задания всех сборок."
                : $"FBS: выбрана сборка «{r.Title}» — заданий {r.OrdersText}.");
            // Switching to the tasks view already applies the supply filter in `FbsSetView`, so
            // the filter is applied directly only when that view is already shown.
            if (_fbsView != "tasks") FbsSetView("tasks");
            else ApplySupplyFilter();
        };
        Btn("BtnFbsCreateSupply").Click += async delegate { await CreateFbsSupplyAsync(); };

        // Галки в шапках: отметить все видимые строки или снять отметки.
        foreach (string grid in HeadGrids)
            if (HeadCheck(grid) is { } head)
                head.Click += delegate { SetHeadRows(grid); };

        SetupFbsGroupsGrid();
        SetupFbsPrintedGrid();

        // Баннер полного цикла обновляется раз в CisPollSeconds, пока цикл идёт (таймер стоит вне цикла).
        _fbsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(CisPollSeconds) };
        // While the timer runs, each tick refreshes the banner and the counters even when no new
        // report arrived, so the elapsed seconds keep growing.
        _fbsTimer.Tick += delegate
        {
            _fbsTick++;
            ShowFbsLive();
            RefreshStatusPanel();
        };

        // Starts idle on the tasks view.
        SetFbsMessage(FbsMsgIdle);
        FbsSetView("tasks");
        UpdateFbsInfo();
    }

    private void SetupFbsGroupsGrid()
    {
        DataGrid grid = Dg("FbsGroupsGrid");
        // Легенда партии: единицы по номерам. Строки берутся при показе строки партии.
        grid.RowDetailsTemplate = new FuncDataTemplate<FbsGroup>((_, _) =>
        {
            // The legend rows are computed when the row's data context is set, so a recycled row
            // shows the rows of its new batch. Anything that is not a batch clears the legend.
            Control legend = CreateFbsLegendPanel();
            var host = new Border { Child = legend };
            host.DataContextChanged += delegate
            {
                legend.DataContext = host.DataContext is FbsGroup g ? new FbsLegendSource(FbsLegendRowsFor(g)) : null;
            };
            return host;
        });
        // The set records hooked grids, so `LoadingRow` is subscribed only once even if setup runs
        // again. Rows are recycled, so each loaded row takes its open state from
        // `_fbsGroupsExpanded`.
        if (_groupsExpandHooked.Add("FbsGroupsGrid"))
            grid.LoadingRow += delegate (object? _, DataGridRowEventArgs e)
            {
                e.Row.AreDetailsVisible = e.Row.DataContext is FbsGroup g && _fbsGroupsExpanded.Contains(g);
            };
    }

    private void SetupFbsPrintedGrid()
    {
        DataGrid grid = Dg("FbsPrintedGrid");
        // Columns are added in code in this order: the mark-all box, the expand button, the
        // product name, then five bound read-only text columns.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "✓", Width = new DataGridLength(36),
            CellTemplate = new FuncDataTemplate<PrintedGroup>((_, _) => BuildFbsPrintedMarkAll()),
        });
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "", Width = new DataGridLength(40),
            CellTemplate = new FuncDataTemplate<PrintedGroup>((_, _) => BuildFbsPrintedExpandButton()),
        });
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Товар", Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            CellTemplate = new FuncDataTemplate<PrintedGroup>((_, _) => BuildFbsPrintedNameCell()),
        });
        foreach (var (head, path, width) in new[] { ("GTIN", "Gtin", 130), ("Размер", "WbSize", 70), ("Единиц", "CountText", 70),
                     ("Задания", "OrderIds", 200), ("Напечатано", "LastPrintedAt", 130) })
            grid.Columns.Add(new DataGridTextColumn { Header = head, Binding = new Binding(path), IsReadOnly = true, Width = new DataGridLength(width) });
        // Each product row's details list its units; the details are shown only when the group's
        // `Expanded` is true.
        grid.RowDetailsTemplate = new FuncDataTemplate<PrintedGroup>((_, _) => BuildFbsPrintedUnits());
        if (_printedExpandHooked.Add("FbsPrintedGrid"))
            grid.LoadingRow += delegate (object? _, DataGridRowEventArgs e)
            {
                e.Row.AreDetailsVisible = e.Row.DataContext is PrintedGroup g && g.Expanded;
            };
    }

    /// <summary>Единицы напечатанного товара: шапка и строки по номерам.</summary>
    private static Control BuildFbsPrintedUnits()
    {
        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(10, 4, 10, 6) };
        // These widths match the legend row view. Titles go into columns 1–5, and column 0 stays
        // empty.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("36,54,120,220,150,*") };
        string[] titles = { "№", "GTIN", "КИЗ", "Напечатан", "Статус" };
        for (int i = 0; i < titles.Length; i++)
        {
            var t = new TextBlock { Text = titles[i], FontSize = 11, FontWeight = FontWeight.SemiBold, Opacity = 0.7 };
            Grid.SetColumn(t, i + 1);
            header.Children.Add(t);
        }
        panel.Children.Add(header);
        var units = new ItemsControl { ItemTemplate = new FuncDataTemplate<PrintedRow>((_, _) => BuildFbsPrintedUnitRow()) };
        // The unit list binds to `Units` of the row's data context, the `PrintedGroup`.
        units.Bind(ItemsControl.ItemsSourceProperty, new Binding("Units"));
        panel.Children.Add(units);
        return new Border
        {
            Background = Brush.Parse("#F4F7FB"),
            BorderBrush = Brush.Parse("#CFD8E3"),
            BorderThickness = new Thickness(0, 1, 0, 1),
            Child = panel,
        };
    }

    // ============================== виды ==============================

    private void FbsSetView(string view)
    {
        // An unknown view name falls back to "tasks".
        if (!FbsViews.Any(v => v.View == view))
            view = "tasks";
        _fbsView = view;
        foreach (var v in FbsViews)
        {
            bool on = v.View == view;
            Dg(v.Grid).IsVisible = on;
            Btn(v.Button).FontWeight = on ? FontWeight.Bold : FontWeight.Normal;
        }

        switch (view)
        {
            case "new":
                RefreshFbsNewGrid();
                // The loading note is shown only while the new-orders load started by the sync is
                // still running.
                if (_fbsNewLoading)
                    FbsNote("new", "загружаю новые заказы из WB…");
                break;
            case "groups":
                RefreshFbsGroupsGrid();
                UpdateFbsGroupsInfo();
                break;
            case "printed":
                LoadFbsPrinted();
                RefreshFbsPrintedGrid();
                break;
            case "kiz":
                RefreshFbsKizGrid();
                break;
            case "pairs":
                RefreshFbsPairsGrid();
                // Пары из отчёта WB о КИЗ подгружаются один раз — при первом входе в вид.
                if (!_pairsAutoLoaded)
                {
                    _pairsAutoLoaded = true;
                    // The WB load runs without being awaited; the pairs grid is refreshed again
                    // when it finishes.
                    _ = LoadFbsPairsFromWbAsync();
                }
                break;
            default:
                // The tasks view only needs the supply filter applied again.
                ApplySupplyFilter();
                break;
        }
        UpdateFbsInfo();
        ShowFbsNotes();
    }

    /// <summary>Строки «Заданий» на экране: выбранная сборка, затем поиск.</summary>
    private List<FbsCheck> VisibleFbsChecks()
    {
        // Tasks come from `_fbsList`, filtered first by an exact match on the picked supply id,
        // then by the search text.
        IEnumerable<FbsCheck> rows = _fbsList;
        if (_fbsSupplyPick.Length > 0)
            rows = rows.Where(c => string.Equals(c.SupplyId, _fbsSupplyPick, StringComparison.Ordinal));
        if (_fbsFilter.Length > 0)
            rows = rows.Where(MatchesFbsCheck);
        return rows.ToList();
    }

    private void RefreshFbsGroupsGrid()
    {
        // Drops open-state entries for batches no longer in `_fbsGroups`.
        _fbsGroupsExpanded.IntersectWith(_fbsGroups);
        // With no search text, the batch list itself is shown without copying.
        List<FbsGroup> rows = _fbsFilter.Length == 0 ? _fbsGroups : _fbsGroups.Where(MatchesFbsGroup).ToList();
        DataGrid grid = Dg("FbsGroupsGrid");
        grid.ItemsSource = null;
        grid.ItemsSource = rows;
        HookZebra("FbsGroupsGrid");
        // Every batch is hooked, including rows hidden by the search, so a mark on any of them
        // updates the header box.
        HookHeadItems(_fbsGroups, _fbsGroups);
        RefreshHeadChecks();
    }

    private void RefreshFbsPrintedGrid()
    {
        List<PrintedGroup> rows = _fbsFilter.Length == 0 ? _fbsPrintedGroups
            : _fbsPrintedGroups.Where(MatchesPrintedGroup).ToList();
        DataGrid grid = Dg("FbsPrintedGrid");
        grid.ItemsSource = null;
        grid.ItemsSource = rows;
        HookZebra("FbsPrintedGrid");
        // Example: 12 units in 3 products, with 1 product matching the search, gives "напечатано
        // за N дн.: единиц 12, товаров 3 · по поиску 1 — …".
        FbsNote("printed", _fbsPrinted.Count == 0
            ? $"за {PrintedKeepDays} дн. напечатанного нет"
            : $"напечатано за {PrintedKeepDays} дн.: единиц {_fbsPrinted.Count}, товаров {_fbsPrintedGroups.Count}"
              + (rows.Count < _fbsPrintedGroups.Count ? $" · по поиску {rows.Count}" : "")
              + " — отметьте единицы и нажмите «Перепечатать»");
    }

    /// <summary>
    /// Напечатанное за PrintedKeepDays: привязки со статусом «printed», по товару (GTIN);
    /// № единицы — порядок печати внутри товара. Отметки и раскрытие переживают перечитывание.
    /// </summary>
    private void LoadFbsPrinted()
    {
        // The cutoff uses local time, `PrintedKeepDays` days back from now.
        DateTime since = DateTime.Now.AddDays(-PrintedKeepDays);
        var byId = new Dictionary<string, FbsCheck>(StringComparer.Ordinal);
        // `TryAdd` keeps the first entry, so an order present in both lists keeps its
        // assembly-list check.
        foreach (FbsCheck c in _fbsChecks.Concat(_fbsNew))
            byId.TryAdd(c.OrderId.ToString(), c);
        // Marks are kept by `OrderId` and open products by GTIN, so both survive the rebuild
        // below.
        var marked = new HashSet<string>(_fbsPrinted.Where(r => r.Selected).Select(r => r.OrderId), StringComparer.Ordinal);
        var expanded = new HashSet<string>(_fbsPrintedGroups.Where(g => g.Expanded).Select(g => g.Gtin), StringComparer.Ordinal);

        var rows = new List<PrintedRow>();
        // Only links with status "printed" and a KIZ are used. They are sorted by the `At` text
        // (ordinal), then by `OrderId`, and this order sets the unit numbers.
        foreach (FbsLink l in FbsLinkStore.ByOrderId().Values
                     .Where(l => l.Status == "printed" && l.Kiz.Length > 0)
                     .OrderBy(l => l.At, StringComparer.Ordinal).ThenBy(l => l.OrderId, StringComparer.Ordinal))
        {
            // Links whose time does not parse, or is older than the cutoff, are skipped.
            if (!DateTime.TryParse(l.At, out DateTime at) || at < since)
                continue;
            byId.TryGetValue(l.OrderId, out FbsCheck? c);
            rows.Add(new PrintedRow
            {
                OrderId = l.OrderId,
                Gtin = BarcodeGtin.GtinFromKiz(l.Kiz) ?? c?.Gtin ?? "",
                Name = c?.Name ?? "",
                Barcode = c?.LabelBarcode ?? "",
                Kiz = l.Kiz,
                KizShort = CisCode.ShortCi(l.Kiz),
                Sticker = l.Sticker.Length > 0 ? l.Sticker : StickerStore.Get(l.OrderId),
                PrintedAtRaw = l.At,
                PrintedAt = at.ToString("dd.MM.yyyy HH:mm"),
                WbName = c?.WbName ?? "",
                WbNmId = c?.WbNmId ?? "",
                WbSize = c?.WbSize ?? "",
                Status = "напечатано",
                Selected = marked.Contains(l.OrderId),
            });
        }
        // Задания, ушедшие из списков WB, берут название из каталога.
        var cat = CatalogStore.ByGtins(rows.Select(r => r.Gtin).Where(g => g.Length > 0).Distinct());
        // Catalog data only fills fields that are still empty.
        foreach (PrintedRow r in rows)
            if (cat.TryGetValue(r.Gtin, out CatalogStore.CatalogRow? row))
            {
                if (r.Name.Length == 0) r.Name = row.Name;
                if (r.WbName.Length == 0) r.WbName = row.WbName;
                if (r.WbNmId.Length == 0) r.WbNmId = row.WbNmId;
                if (r.Barcode.Length == 0) r.Barcode = row.Barcode;
            }

        _fbsPrinted = rows;
        // Units are grouped by GTIN and numbered 1, 2, 3… in print order; for example, units
        // printed at 10:00, 10:05 and 11:00 get 1, 2 and 3. Units without a GTIN form one group
        // with an empty key.
        _fbsPrintedGroups = rows.GroupBy(r => r.Gtin, StringComparer.Ordinal).Select(g =>
        {
            List<PrintedRow> units = g.ToList();
            for (int i = 0; i < units.Count; i++)
                units[i].UnitNumber = i + 1;
            PrintedRow first = units[0];
            var pg = new PrintedGroup
            {
                Gtin = g.Key,
                Name = units.Select(u => u.Name).FirstOrDefault(n => n.Length > 0) ?? "",
                Article = units.Select(u => byId.GetValueOrDefault(u.OrderId)?.Article ?? "").FirstOrDefault(a => a.Length > 0) ?? "",
                WbNmId = first.WbNmId,
                WbName = first.WbName,
                WbSize = units.Select(u => u.WbSize).FirstOrDefault(s => s.Length > 0) ?? "",
                RunAt = units[^1].PrintedAtRaw,
                Units = units,
                Expanded = expanded.Contains(g.Key),
            };
            // Отметка единицы меняет и галку товара в шапке строки.
            foreach (PrintedRow u in units)
                u.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PrintedRow.Selected)) pg.RaiseSelected(); };
            // `RunAt` is the last unit's print time, and groups are ordered newest first by
            // comparing that text.
            return pg;
        }).OrderByDescending(g => g.RunAt, StringComparer.Ordinal).ToList();
    }

    /// <summary>КИЗ: введённые вручную, привязанные и задания, которым код ещё нужен (ввод прямо в таблице).</summary>
    private void RefreshFbsKizGrid()
    {
        // The list includes tasks with a manual KIZ, tasks with any link status, and ready tasks
        // still without a code. Ordering by `HasKiz` puts tasks without a code first (false before
        // true), then sorts by order id.
        List<FbsCheck> rows = _fbsChecks
            .Where(c => c.KizManual || c.LinkStatus.Length > 0 || (c.Ready && !c.HasKiz))
            .Where(MatchesFbsCheck)
            .OrderBy(c => c.HasKiz).ThenBy(c => c.OrderId)
            .ToList();
        DataGrid grid = Dg("FbsKizGrid");
        grid.ItemsSource = null;
        grid.ItemsSource = rows;
        HookZebra("FbsKizGrid");

        // Manual KIZ entries whose order id is not among the assembly tasks are only counted in
        // the note.
        var ours = new HashSet<string>(_fbsChecks.Select(c => c.OrderId.ToString()), StringComparer.Ordinal);
        int outside = ManualKizStore.All().Keys.Count(k => !ours.Contains(k));
        int manual = _fbsChecks.Count(c => c.KizManual), linked = _fbsChecks.Count(c => c.LinkStatus.Length > 0);
        int need = _fbsChecks.Count(c => c.Ready && !c.HasKiz);
        FbsNote("kiz", $"введено вручную {manual} · привязано {linked} · ждут кода {need}"
                       + (outside > 0 ? $" · ручных КИЗ у заданий не на сборке: {outside}" : "")
                       + " — готовый КИЗ вводится в колонку «КИЗ» (пусто — убрать)");
    }

    private void RefreshFbsPairsGrid()
    {
        // With search text, a pair is kept if its barcode, GTIN, article, card number or source
        // matches.
        List<GtinPair> all = GtinPairStore.AllPairs();
        List<GtinPair> rows = _fbsFilter.Length == 0 ? all
            : all.Where(p => FbsHit(p.Barcode, p.Gtin, p.Article, p.NmId.ToString(), p.Source)).ToList();
        DataGrid grid = Dg("FbsPairsGrid");
        grid.ItemsSource = null;
        grid.ItemsSource = rows;
        // A pair counts as confirmed when its unique KIZ count reaches `GtinPairStore.MinConfirm`.
        int confirmed = all.Count(p => p.UniqueKiz >= GtinPairStore.MinConfirm);
        // The report age is shown only when `ExciseSource.CacheAge` returns text.
        string age = ExciseSource.CacheAge();
        FbsNote("pairs", $"пар ШК↔GTIN в базе {all.Count}, подтверждённых ({GtinPairStore.MinConfirm}+ КИЗ) {confirmed}"
                         + (rows.Count < all.Count ? $" · по поиску {rows.Count}" : "")
                         + (age.Length > 0 ? $" · отчёт WB о КИЗ: {age}" : ""));
    }

    /// <summary>Пары ШК↔GTIN из отчёта WB о КИЗ (кэш 12 ч) — в базу, затем в таблицу.</summary>
    private async Task LoadFbsPairsFromWbAsync()
    {
        // Without a WB token, only a warning is logged and the stored pairs are shown as they are.
        string token = FbsPipeline.ResolveWbToken(_settings).Token;
        if (token.Length == 0)
        {
            Logger.Warn("Пары ШК↔GTIN: токен WB не задан — отчёт о КИЗ не загружен, показана база как есть.");
            return;
        }
        try
        {
            FbsNote("pairs", "загружаю отчёт WB о КИЗ…");
            List<ExciseRow> report = await ExciseSource.GetAsync(token);
            List<GtinPair> pairs = ExciseSource.ToPairs(report);
            // Merging is skipped for an empty result; the log shows rows, pairs and how many were
            // merged.
            int merged = pairs.Count > 0 ? GtinPairStore.MergePairs(pairs, "из отчёта WB о КИЗ") : 0;
            Logger.Ok($"Пары ШК↔GTIN: отчёт WB о КИЗ — строк {report.Count}, пар {pairs.Count}, влито {merged}.");
        }
        catch (Exception ex)
        {
            Logger.Warn("Пары ШК↔GTIN: отчёт WB о КИЗ не получен — " + ex.Message);
            CrashLog.Write("LoadFbsPairs", ex);
        }
        // Because the load is awaited, the user may have left the view; the grid is refreshed only
        // if pairs is still shown, including after a failure.
        if (_fbsView == "pairs")
            RefreshFbsPairsGrid();
    }

    // ============================== сверка с WB ==============================

    private async Task FbsSyncAsync(bool force)
    {
        // A sync that is not forced is skipped within `FbsViewSyncCooldown` of the last successful
        // one.
        if (!force && DateTime.Now - _fbsLastSync < FbsViewSyncCooldown)
            return;
        // Во время полного цикла таблица не перечитывается сама — только по прямой просьбе.
        if (!force && _busy && _busyWhat == FbsCycleWhat)
            return;
        // Requests made during a sync collapse into one flag, so at most one forced sync follows
        // the current one.
        if (_fbsSyncActive)
        {
            _fbsSyncPending = true;   // повторим сразу после текущей
            return;
        }
        var (token, source) = FbsPipeline.ResolveWbToken(_settings);
        if (token.Length == 0)
        {
            Logger.Warn("FBS: токен WB не задан — задания не загружены (вкладка «Настройки» или «Кабинет»).");
            FbsNote("info", "нет токена WB — задания не загружены");
            return;
        }

        // Both flags are set before the try and cleared in finally, so a failed sync never leaves
        // them set.
        _fbsSyncActive = true;
        _fbsNewLoading = true;
        try
        {
            // A missing active cabinet counts as the empty id; switching cabinets clears the
            // supply pick, the batches and the document problems.
            string cab = Cabinets.Active(_settings)?.Id ?? "";
            if (cab != _fbsCabinetId)
            {
                // Другой кабинет: выбор сборки, партии и напечатанное прежнего к нему не относятся.
                _fbsCabinetId = cab;
                _fbsSupplyPick = "";
                _fbsGroups = new List<FbsGroup>();
                _fbsDocProblems.Clear();
            }
            SetStatus("WB: читаю сборочные задания FBS…");
            FbsNote("new", "загружаю новые заказы из WB…");

            // The three WB requests run at the same time. If any fails, `WhenAll` throws, none of
            // the lists below is replaced, and the old data stays on screen.
            Task<List<FbsOrder>> assemblyTask = WbFbs.GetAssemblyOrdersAsync(token, _settings.FbsFeedDays);
            Task<List<FbsOrder>> newTask = WbFbs.GetNewOrdersAsync(token);
            Task<List<FbsSupply>> suppliesTask = WbFbs.GetSuppliesAsync(token);
            await Task.WhenAll(assemblyTask, newTask, suppliesTask);

            // The goods from settings are used, or the catalog's goods when settings have none.
            List<GoodsItem> goods = _settings.Goods.Count > 0 ? _settings.Goods : CatalogStore.LoadGoods();
            // Ручные КИЗ могли ввести в другом месте — перечитываем файл.
            ManualKizStore.Invalidate();
            // Marks are saved by order id before reconciling, because reconciling creates new
            // check objects; they are then set again on the new objects.
            var marks = new HashSet<long>(_fbsChecks.Concat(_fbsNew).Where(c => c.Selected).Select(c => c.OrderId));
            _fbsChecks = FbsReconciler.Reconcile(assemblyTask.Result, goods);
            _fbsNew = FbsReconciler.Reconcile(newTask.Result, goods);
            foreach (FbsCheck c in _fbsChecks.Concat(_fbsNew))
                c.Selected = marks.Contains(c.OrderId);
            _fbsSupplies = suppliesTask.Result;
            // The supply pick is cleared only if the supply is gone both from WB's list and from
            // every task.
            if (_fbsSupplyPick.Length > 0 && !_fbsSupplies.Any(s => s.Id == _fbsSupplyPick)
                && !_fbsChecks.Any(c => c.SupplyId == _fbsSupplyPick))
                _fbsSupplyPick = "";
            // The sync time is recorded only on success, which starts the cooldown.
            _fbsLastSync = DateTime.Now;

            FillFbsSupplyPick();
            RefreshFbsGrid(true);
            // The tasks grid is always refreshed; if another view is shown, it is refreshed as
            // well.
            if (_fbsView != "tasks")
                RefreshCurrentFbsView();
            UpdateFbsInfo();
            ShowFbsNotes();
            Logger.Ok($"FBS: сверка с WB ({source}) — на сборке {_fbsChecks.Count}, новых {_fbsNew.Count}, "
                      + $"поставок {_fbsSupplies.Count}; {FbsReconciler.Summarize(_fbsChecks)}.");
            SetStatus($"WB: заданий на сборке {_fbsChecks.Count}, новых {_fbsNew.Count}.");
        }
        catch (Exception ex)
        {
            Logger.Err("FBS: задания не загружены — " + ex.Message);
            CrashLog.Write("FbsSync", ex);
            SetStatus("WB: задания FBS не загружены — " + ex.Message);
            FbsNote("info", "сверка с WB не удалась: " + ex.Message);
        }
        finally
        {
            _fbsSyncActive = false;
            _fbsNewLoading = false;
        }
        // A sync requested during this one runs forced right after it, outside the finally.
        if (_fbsSyncPending)
        {
            _fbsSyncPending = false;
            await FbsSyncAsync(true);
        }
    }

    /// <summary>Список сборок: сначала с нашими заданиями, затем открытые — новые выше; не больше SupplyPickSlots.</summary>
    private void FillFbsSupplyPick()
    {
        // Counts the assembly tasks per supply id, ignoring tasks without a supply.
        _fbsSupplyCounts = _fbsChecks.Where(c => c.SupplyId.Length > 0)
            .GroupBy(c => c.SupplyId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        var known = new HashSet<string>(_fbsSupplies.Select(s => s.Id), StringComparer.Ordinal);
        // Сборка задания, которой нет в списке WB, всё равно выбирается — по её id.
        IEnumerable<FbsSupply> all = _fbsSupplies.Concat(_fbsSupplyCounts.Keys.Where(id => !known.Contains(id))
            .Select(id => new FbsSupply { Id = id }));
        // The drop-down keeps open supplies, supplies holding our tasks, and the current pick.
        // Supplies with tasks come first, then open before closed, then newest created first by
        // comparing text, capped at `SupplyPickSlots`.
        List<FbsSupply> picked = all
            .Where(s => !s.Done || _fbsSupplyCounts.ContainsKey(s.Id) || s.Id == _fbsSupplyPick)
            .OrderByDescending(s => _fbsSupplyCounts.ContainsKey(s.Id))
            .ThenBy(s => s.Done)
            .ThenByDescending(s => s.CreatedAt, StringComparer.Ordinal)
            .Take(SupplyPickSlots)
            .ToList();
        // If the cap pushed out the current pick, it is added at the end so the drop-down can
        // still show it.
        if (_fbsSupplyPick.Length > 0 && !picked.Any(s => s.Id == _fbsSupplyPick))
            picked.Add(all.FirstOrDefault(s => s.Id == _fbsSupplyPick) ?? new FbsSupply { Id = _fbsSupplyPick });

        // The first row has no supply id; `SupplyPickText` and the selection handler both treat an
        // empty id as all supplies.
        var items = new List<FbsSupplyRow> { new FbsSupplyRow(new FbsSupply { Name = "все сборки" }) };
        items.AddRange(picked.Select(s => new FbsSupplyRow(s) { OrdersCount = _fbsSupplyCounts.GetValueOrDefault(s.Id) }));
        ComboBox cmb = Cmb("CmbFbsSupply");
        // The flag keeps `SelectionChanged` from treating this refill as a user choice; finally
        // clears it even if assigning fails.
        _fbsSupplyFilling = true;
        try
        {
            cmb.ItemsSource = items;
            // If the pick is not among the rows, the drop-down falls back to the all-supplies row.
            cmb.SelectedItem = items.FirstOrDefault(r => r.Id == _fbsSupplyPick) ?? items[0];
        }
        finally { _fbsSupplyFilling = false; }
    }

    private string SupplyPickText(FbsSupplyRow r)
    {
        // The all-supplies row shows the total number of assembly tasks.
        if (r.Id.Length == 0)
            return $"все сборки · заданий {_fbsChecks.Count}";
        string created = r.CreatedText;
        return $"{r.Title} · заданий {r.OrdersText} · {r.StateRu}" + (created.Length > 0 ? " · " + created : "");
    }

    private void UpdateSupplyActiveText()
    {
        TextBlock tb = Tb("TxtFbsSupplyActive");
        // With no pick, the line shows the count in `_fbsList` plus the number of open supplies,
        // if there are any.
        if (_fbsSupplyPick.Length == 0)
        {
            int open = _fbsSupplies.Count(s => !s.Done);
            tb.Text = $"все сборки: заданий {_fbsList.Count}" + (open > 0 ? $" · открытых поставок {open}" : "");
            return;
        }
        // A supply id missing from WB's list is shown as the raw id. The task count is 0 when the
        // supply holds none of our tasks.
        FbsSupply? s = _fbsSupplies.FirstOrDefault(x => x.Id == _fbsSupplyPick);
        string title = s != null ? new FbsSupplyRow(s).Title : _fbsSupplyPick;
        tb.Text = $"сборка «{title}»: заданий {_fbsSupplyCounts.GetValueOrDefault(_fbsSupplyPick)} из {_fbsList.Count}"
                  + (s?.Done == true ? " · закрыта" : "");
    }

    private async Task CreateFbsSupplyAsync()
    {
        try
        {
            // An empty `CreatedId` after the dialog means nothing was created.
            var dlg = new CreateSupplyDialog(FbsPipeline.ResolveWbToken(_settings).Token);
            await dlg.ShowDialog<bool>(this);
            if (dlg.CreatedId.Length == 0)
                return;
            // The new supply is added locally with the current time, so it appears in the
            // drop-down before the next sync.
            _fbsSupplies.Add(new FbsSupply { Id = dlg.CreatedId, Name = dlg.CreatedName, CreatedAt = DateTimeOffset.Now.ToString("o") });
            Logger.Ok($"Поставка «{dlg.CreatedName}» создана в WB (id {dlg.CreatedId}).");
            SetStatus($"Поставка «{dlg.CreatedName}» создана.");
            FillFbsSupplyPick();
            UpdateSupplyActiveText();
            RefreshStatusPanel();
        }
        catch (Exception ex)
        {
            Logger.Err("Новая поставка: " + ex.Message);
            CrashLog.Write("CreateFbsSupply", ex);
        }
    }

    /// <summary>«Сверка сборки»: сборки отмеченных (или видимых) заданий против кабинета WB.</summary>
    private async Task FbsAuditClickAsync()
    {
        try
        {
            // A picked supply is audited alone. Otherwise, the supplies of the visible tasks
            // chosen for preparation are audited.
            List<string> ids = _fbsSupplyPick.Length > 0 ? new List<string> { _fbsSupplyPick }
                : FbsSupplyAudit.SupplyIdsFrom(FbsGroups.SelectForPrep(VisibleFbsChecks()));
            await AuditSuppliesAsync(ids);
        }
        catch (Exception ex)
        {
            Logger.Err("Сверка сборки: " + ex.Message);
            CrashLog.Write("FbsAudit", ex);
        }
    }

    // ============================== партии и документы ==============================

    /// <summary>
    /// Разрешительные документы партий: из справочника товаров, иначе из НК по GTIN. Нет или истёк —
    /// в _fbsDocProblems. НК не ответил один раз — остальные партии не спрашиваем.
    /// </summary>
    private async Task CheckGroupDocsAsync(List<FbsGroup> groups)
    {
        // Problems are rebuilt from scratch on each run and keyed by GTIN.
        _fbsDocProblems.Clear();
        bool nkDown = false;
        int fromNk = 0;
        foreach (FbsGroup g in groups)
        {
            // Batches with their own KIZ need no document and are never problems.
            if (g.Kind == FbsGroupKind.OwnKiz)
            {
                g.DocState = "не нужен — свой КИЗ";
                continue;
            }
            GoodsItem? item = g.Goods;
            // A document number in the goods list takes precedence over NK. The type is shown by
            // its title from `DocTypes`, or by the raw code if no title matches.
            if (item != null && item.DocNumber.Trim().Length > 0)
            {
                string type = DocTypes.FirstOrDefault(d => d.Code == item.DocType)?.Title ?? item.DocType;
                g.DocState = $"{type} № {item.DocNumber.Trim()} от {item.DocDate}";
                continue;
            }
            // After the first NK failure, the remaining batches are marked unchecked without
            // calling NK, and each counts as a problem.
            if (nkDown)
            {
                g.DocState = "не проверен — НК не ответил";
                _fbsDocProblems[g.Gtin] = g.DocState;
                continue;
            }
            g.DocState = "проверяю в НК…";
            try
            {
                // The clients are created on first use and kept in their fields.
                _trueApi ??= new TrueApiClient();
                _nk ??= new NkClient(_trueApi);
                NkDoc? doc = await _nk.GetDocByGtinAsync(_settings, g.Gtin);
                // No document, or one without a number, is a problem.
                if (doc == null || doc.Number.Length == 0)
                {
                    g.DocState = "нет документа — ни в справочнике, ни в НК";
                    _fbsDocProblems[g.Gtin] = "нет документа";
                    continue;
                }
                // A document counts as expired only if `DateTo` parses and falls before today. A
                // date of yesterday is expired; an unparsable date is treated as still valid.
                bool expired = DateTime.TryParse(doc.DateTo, out DateTime to) && to.Date < DateTime.Today;
                g.DocState = $"НК: № {doc.Number} от {doc.Date}" + (expired ? $" — истёк {to:dd.MM.yyyy}" : "");
                if (expired) _fbsDocProblems[g.Gtin] = "документ истёк";
                else fromNk++;
            }
            catch (Exception ex)
            {
                nkDown = true;
                g.DocState = "не проверен — НК не ответил";
                _fbsDocProblems[g.Gtin] = g.DocState;
                Logger.Warn("Документы партий: НК не ответил — " + ex.Message);
            }
        }

        // Problems are counted per batch, so two batches with the same problem GTIN count twice.
        int bad = groups.Count(g => _fbsDocProblems.ContainsKey(g.Gtin));
        if (bad > 0)
            Logger.Warn($"Документы партий: без годного документа {bad} из {groups.Count} — ввод в оборот по ним "
                        + "не пройдёт; внесите документ на вкладке «Товары».");
        else if (groups.Count > 0)
            Logger.Ok("Документы партий: у всех есть" + (fromNk > 0 ? $" (из НК: {fromNk})." : "."));
        // The summary is updated in every case; the grid is refreshed only when the batches view
        // is shown.
        UpdateFbsGroupsInfo();
        if (_fbsView == "groups")
            RefreshFbsGroupsGrid();
    }

    private void UpdateFbsGroupsInfo()
    {
        if (_fbsGroups.Count == 0)
        {
            FbsNote("groups", "партий нет — нажмите «Подготовить партии»");
            return;
        }
        int selected = _fbsGroups.Count(g => g.Selected);
        // Problem GTINs are deduplicated and at most three are listed; with five, three are shown
        // followed by "…".
        List<string> bad = _fbsGroups.Where(g => _fbsDocProblems.ContainsKey(g.Gtin)).Select(g => g.Gtin).Distinct().ToList();
        FbsNote("groups", FbsGroups.Summarize(_fbsGroups)
                          + (selected > 0 ? $" · отмечено партий {selected}" : "")
                          + (bad.Count > 0 ? $" · без документа {bad.Count}: {string.Join(", ", bad.Take(3))}{(bad.Count > 3 ? "…" : "")}" : "")
                          + $" · собраны в {_fbsGroupsBuiltAt:HH:mm}");
    }

    /// <summary>Легенда партии: № единицы, задание, КИЗ, когда напечатан, откуда код.</summary>
    private static List<FbsLegendRow> FbsLegendRowsFor(FbsGroup g)
    {
        // Unit numbers follow the order of the batch's tasks. A print time is shown only for links
        // with status "printed" and a parsable time.
        var links = FbsLinkStore.ByOrderId();
        return g.Checks.Select((c, i) =>
        {
            links.TryGetValue(c.OrderId.ToString(), out FbsLink? l);
            string printed = l != null && l.Status == "printed" && DateTime.TryParse(l.At, out DateTime at)
                ? at.ToString("dd.MM.yyyy HH:mm") : "—";
            // The source is checked in this order: code already in WB without manual entry,
            // entered manually, linked, to be ordered for an order batch, otherwise a dash.
            string source = c.State == CheckState.AlreadyMarked && !c.KizManual ? "КИЗ в WB"
                : c.KizManual ? "введён вручную"
                : c.HasKiz ? "привязка"
                : g.Kind == FbsGroupKind.ToOrder ? "заказ в ЧЗ" : "—";
            return new FbsLegendRow((i + 1).ToString(), c.OrderId.ToString(),
                c.HasKiz ? CisCode.ShortCi(c.Kiz) : "—", printed, source);
        }).ToList();
    }

    /// <summary>Строка легенды партии — колонки как в шапке CreateFbsLegendPanel.</summary>
    private static Control CreateFbsLegendRowView()
    {
        // These widths match the units header in `BuildFbsPrintedUnits`. Bound values start at
        // column 1, so the columns line up under that header.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("36,54,120,220,150,*") };
        string[] paths = { "Number", "Task", "Kiz", "PrintedAt", "Source" };
        for (int i = 0; i < paths.Length; i++)
        {
            var text = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brush.Parse("#1A1A1A"),
            };
            // Only the unit number is bold.
            if (i == 0) text.FontWeight = FontWeight.SemiBold;
            text.Bind(TextBlock.TextProperty, new Binding(paths[i]));
            Grid.SetColumn(text, i + 1);
            grid.Children.Add(text);
        }
        return grid;
    }

    private void FbsGroupsExpand_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control b || b.DataContext is not FbsGroup g)
            return;
        // `Add` returns false when the batch was already open, so one call toggles the state:
        // newly added means open, otherwise it is removed and closed.
        bool open = _fbsGroupsExpanded.Add(g);
        if (!open)
            _fbsGroupsExpanded.Remove(g);
        // The row is updated directly so the change shows at once; `Handled` stops the click from
        // going further up the tree.
        DataGridRow? row = b.FindAncestorOfType<DataGridRow>();
        if (row != null)
            row.AreDetailsVisible = open;
        e.Handled = true;
    }

    private void FbsPrintedExpand_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control b || b.DataContext is not PrintedGroup g)
            return;
        // The open state lives on the group itself, so `LoadingRow` can restore it when the row is
        // recycled.
        g.Expanded = !g.Expanded;
        DataGridRow? row = b.FindAncestorOfType<DataGridRow>();
        if (row != null)
            row.AreDetailsVisible = g.Expanded;
        e.Handled = true;
    }

    /// <summary>Перепечатка отмеченных единиц вида «Напечатано»: ярлык КИЗ с ШК, размером и стикером.</summary>
    private void ReprintFbsMarked()
    {
        // Only marked units that allow a reprint are taken, each paired with its group for the
        // fallback name and article.
        var marked = _fbsPrintedGroups.SelectMany(g => g.Units.Where(u => u.Selected && u.CanReprint).Select(u => (g, u))).ToList();
        if (marked.Count == 0)
        {
            Logger.Warn("Перепечатка: отметьте единицы на виде «Напечатано» (галка у товара — все его единицы).");
            if (_fbsView != "printed")
                FbsSetView("printed");
            return;
        }
        if (_settings.PrinterName.Trim().Length == 0)
        {
            Logger.Warn("Перепечатка: принтер не выбран — вкладка «Настройки».");
            return;
        }
        LabelLayout layout = BuildLayout();
        // At least one copy is printed even if the setting is zero or negative.
        int copies = Math.Max(1, _settings.FbsKizCopies), done = 0;
        foreach (var (g, u) in marked)
        {
            try
            {
                for (int k = 0; k < copies; k++)
                    LabelPrintService.PrintLabel(_settings.PrinterName, u.Kiz, u.Name.Length > 0 ? u.Name : g.Name,
                        u.UnitNumber.ToString(), "", layout, u.Barcode, g.Article, "", u.WbSize, u.Sticker);
                // A unit is unmarked once its copies print. The first failure stops the loop: with
                // 5 marked and the third failing, 2 are done and 3 stay marked.
                u.Selected = false;
                done++;
            }
            catch (Exception ex)
            {
                Logger.Err($"Перепечатка задания {u.OrderId}: {ex.Message}");
                CrashLog.Write("FbsReprint", ex);
                break;
            }
        }
        if (done == marked.Count)
            Logger.Ok($"Перепечатано единиц: {done} (копий по {copies}).");
        else
            Logger.Warn($"Перепечатано {done} из {marked.Count} — остальные отмечены, повторите.");
        SetStatus($"Перепечатка FBS: {done} из {marked.Count}.");
    }

    // ============================== строки таблиц ==============================

    private void HookHeadRows(List<FbsCheck> rows) => HookHeadItems(rows, rows);

    /// <summary>Отметки строк двигают галку в шапке; каждая строка подписывается один раз.</summary>
    private void HookHeadItems(object key, IEnumerable<INotifyPropertyChanged> rows)
    {
        // A set per key records the rows already hooked. Removing the handler before adding it
        // keeps at most one subscription per row.
        HashSet<object> hooked = _headHooked.GetValue(key, _ => new HashSet<object>());
        foreach (INotifyPropertyChanged r in rows)
            if (hooked.Add(r))
            {
                r.PropertyChanged -= OnFbsRowChanged;
                r.PropertyChanged += OnFbsRowChanged;
            }
    }

    private void OnFbsRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to `Selected` count. Changes made while `_headSync` is set come from bulk
        // updates that refresh once afterwards.
        if (e.PropertyName != nameof(IGridCheckRow.Selected) || _headSync)
            return;
        RefreshHeadChecks();
        UpdateFbsInfo();
        if (sender is FbsGroup)
            UpdateFbsGroupsInfo();
    }

    /// <summary>Таблицы с галкой «все» в шапке первой колонки (ChkFbsHead, ChkFbsNewHead, ChkFbsGroupsHead).</summary>
    private static readonly string[] HeadGrids = { "FbsGrid", "FbsNewGrid", "FbsGroupsGrid" };

    /// <summary>
    /// The header box is the first column's header, when that header is a `CheckBox`.
    /// </summary>
    private CheckBox? HeadCheck(string grid) => Dg(grid).Columns.FirstOrDefault()?.Header as CheckBox;

    private void RefreshHeadChecks()
    {
        // `_headSync` is set while the header boxes are updated and is cleared in finally.
        _headSync = true;
        try
        {
            foreach (string grid in HeadGrids)
                if (HeadCheck(grid) is { } head)
                    head.IsChecked = HeadState(grid);
        }
        finally { _headSync = false; }
    }

    /// <summary>
    /// Only rows currently bound to the grid are used, that is, the filtered ones; any other source
    /// gives an empty list.
    /// </summary>
    private List<IGridCheckRow> HeadRows(string grid) =>
        (Dg(grid).ItemsSource as IEnumerable<IGridCheckRow>)?.ToList() ?? new List<IGridCheckRow>();

    /// <summary>Все отмечены — да, ни одной — нет, часть — неопределённо.</summary>
    private bool? HeadState(string grid)
    {
        List<IGridCheckRow> rows = HeadRows(grid);
        int n = rows.Count(r => r.Selected);
        // Example: 3 of 5 marked gives null (mixed). No rows gives false.
        return n == 0 ? false : n == rows.Count ? true : null;
    }

    private void SetHeadRows(string grid)
    {
        List<IGridCheckRow> rows = HeadRows(grid);
        // If any row is unmarked, all become marked; if all are marked, all are cleared. An empty
        // grid stays empty.
        bool target = rows.Any(r => !r.Selected);
        _headSync = true;
        try
        {
            foreach (IGridCheckRow r in rows)
                r.Selected = target;
        }
        finally { _headSync = false; }
        // Row events are muted during the loop, so the header, the info line and the batch summary
        // are refreshed once here.
        RefreshHeadChecks();
        UpdateFbsInfo();
        if (grid == "FbsGroupsGrid")
            UpdateFbsGroupsInfo();
    }

    /// <summary>Подсветка строк: жёлтые — внимание, красноватые — не готовы, серые — неизвестно, иначе зебра.</summary>
    private void HookZebra(string gridName)
    {
        // Each grid is hooked only once; `TryAdd` keeps the first rule set for a grid.
        if (!_zebraHooked.Add(gridName))
            return;
        switch (gridName)
        {
            case "FbsGrid":
            case "FbsNewGrid":
                _rowAttention.TryAdd(gridName, o => o is FbsCheck c && c.Attention);
                _rowVerdict.TryAdd(gridName, o => RowVerdict(o as FbsCheck));
                break;
            case "FbsKizGrid":
                // For the KIZ grid, a KIZ error marks the row red, a present KIZ makes it normal,
                // and anything else makes it grey.
                _rowVerdict.TryAdd(gridName, o => o is FbsCheck c && c.KizError.Length > 0 ? false : o is FbsCheck k && k.HasKiz ? true : null);
                break;
            case "FbsGroupsGrid":
                // A batch turns red only when its GTIN has a document problem.
                _rowVerdict.TryAdd(gridName, o => o is FbsGroup g && _fbsDocProblems.ContainsKey(g.Gtin) ? false : true);
                break;
        }
        Dg(gridName).LoadingRow += delegate (object? _, DataGridRowEventArgs e)
        {
            object? item = e.Row.DataContext;
            string color;
            // Attention (yellow) overrides the verdict. A false verdict is pink, null is grey, and
            // true alternates white and light blue by row index; grids without a rule count as
            // true.
            if (item != null && _rowAttention.TryGetValue(gridName, out var attention) && attention(item))
                color = "#FFFFF3B0";
            else
            {
                bool? verdict = item != null && _rowVerdict.TryGetValue(gridName, out var v) ? v(item) : true;
                color = verdict == false ? "#FFFBE4E4"
                    : verdict == null ? "#FFF0F0F0"
                    : e.Row.GetIndex() % 2 == 0 ? "#FFFFFFFF" : "#FFF5F8FB";
            }
            e.Row.Background = Brush.Parse(color);
        };
    }

    // ============================== панель, баннер, заметки ==============================

    /// <summary>Счётчики под таблицей: ненулевые зелёные, нулевые серые.</summary>
    private void RefreshStatusPanel()
    {
        // Every counter except "новых" is taken from the assembly tasks.
        var counters = new (string Label, int Value)[]
        {
            ("на сборке", _fbsChecks.Count),
            ("готово", _fbsChecks.Count(c => c.Ready)),
            ("с КИЗ", _fbsChecks.Count(c => c.HasKiz)),
            ("привязано", _fbsChecks.Count(c => c.LinkStatus == "linked")),
            ("напечатано", _fbsChecks.Count(c => c.LinkStatus == "printed")),
            ("новых", _fbsNew.Count),
            ("внимание", _fbsChecks.Count(c => c.Attention)),
        };
        var inlines = new InlineCollection();
        foreach (var (label, value) in counters)
        {
            // A separator goes between counters, not before the first one.
            if (inlines.Count > 0)
                inlines.Add(new Run(" · ") { Foreground = StatGrey });
            inlines.Add(new Run(label + " ") { Foreground = StatGrey });
            inlines.Add(new Run(value.ToString()) { Foreground = value > 0 ? StatGreen : StatGrey, FontWeight = FontWeight.SemiBold });
        }
        // `MinValue` means no sync has succeeded yet.
        inlines.Add(new Run(_fbsLastSync == DateTime.MinValue ? " · сверки с WB не было"
            : $" · сверка {_fbsLastSync:HH:mm:ss}") { Foreground = StatGrey });
        Tb("TxtFbsStat").Inlines = inlines;
    }

    private void SetFbsAttention(IEnumerable<long> orderIds)
    {
        // The set is replaced, then the flags are set again on the assembly tasks only; new orders
        // are not touched.
        _fbsAttention.Clear();
        _fbsAttention.UnionWith(orderIds);
        foreach (FbsCheck c in _fbsChecks)
            c.Attention = _fbsAttention.Contains(c.OrderId);
    }

    private void SetFbsMessage(string text)
    {
        _fbsMsg = text;
        Tb("BtnFbsText").Text = text;
        // When idle, the tooltip describes the cycle; otherwise it repeats the current message.
        ToolTip.SetTip(Btn("BtnFbsRunCycle"), text == FbsMsgIdle
            ? "Полный цикл по отмеченным (или видимым) заданиям: заказ КИЗ → «Нанесён» → ввод в оборот → привязка → печать"
            : text);
    }

    /// <summary>Заметка раздела по ключу ("info" — всегда, остальные — на своём виде).</summary>
    private void FbsNote(string key, string text)
    {
        // Notes are cached by key, so switching views shows the last note again without
        // recomputing it.
        _fbsNoteCache[key] = text;
        ShowFbsNotes();
    }

    private void ShowFbsNotes()
    {
        string info = _fbsNoteCache.GetValueOrDefault("info") ?? "";
        // The tasks view shows only the "info" note; other views add their own note on the next
        // line.
        string view = _fbsView == "tasks" ? "" : _fbsNoteCache.GetValueOrDefault(_fbsView) ?? "";
        Tb("TxtFbsInfo").Text = string.Join(Environment.NewLine, new[] { info, view }.Where(s => s.Length > 0));
    }

    /// <summary>Баннер из последнего отчёта цикла: этап, сколько сделано, пояснение, сколько идёт шаг.</summary>
    private void ShowFbsLive()
    {
        // Before the first cycle there is no report, and the banner keeps its message.
        if (_live == null)
            return;
        // The banner reads stage, "done of total" when a total exists, and the message when it
        // differs from the stage.
        string text = _live.Stage.Length > 0 ? _live.Stage : FbsMsgWaiting;
        if (_live.Total > 0)
            text += $" — {_live.Done} из {_live.Total}";
        if (_live.Message.Length > 0 && _live.Message != _live.Stage)
            text += " · " + _live.Message;
        if (_busy && _busyWhat == FbsCycleWhat)
        {
            int sec = (int)(DateTime.Now - _live.At).TotalSeconds;
            // While the cycle is busy, the seconds since the last report are added once they reach
            // `CisPollSeconds`.
            if (sec >= CisPollSeconds)
                text += $" ({sec} с)";
        }
        SetFbsMessage(text);
    }

    // ============================== полный цикл ==============================

    /// <summary>
    /// Полный цикл FBS по отмеченным партиям (вид «Партии»), иначе по отмеченным или видимым заданиям:
    /// партии → сверка сборки с WB → FbsCycle.RunAsync (этапы — в баннер) → перечитывание заданий.
    /// </summary>
    private async Task RunFbsCycleAsync()
    {
        // The cycle refuses to start until tasks have been loaded by a sync.
        if (_fbsChecks.Count == 0)
        {
            Logger.Warn("Полный цикл FBS: задания ещё не загружены — нажмите «Обновить».");
            SetFbsMessage(FbsMsgWaiting);
            return;
        }
        // If another operation holds the busy state, the cycle does not start.
        if (!TryEnterBusy(FbsCycleWhat))
            return;

        var doneIds = new List<long>();
        // `ran` means the cycle really started, so the refresh afterwards is needed. `finished`
        // stops late progress reports from overwriting the result.
        bool ran = false, finished = false;
        try
        {
            // On the batches view, marked batches define the tasks; otherwise, the visible tasks
            // chosen for preparation do.
            List<FbsCheck> scope = _fbsView == "groups" && _fbsGroups.Any(g => g.Selected)
                ? _fbsGroups.Where(g => g.Selected).SelectMany(g => g.Checks).ToList()
                : FbsGroups.SelectForPrep(VisibleFbsChecks());
            // The batches are always rebuilt from that scope; tasks without a GTIN are left out
            // and counted in `noGtin`.
            _fbsGroups = FbsGroups.Build(scope, out int noGtin);
            _fbsGroupsBuiltAt = DateTime.Now;
            if (_fbsView == "groups")
                RefreshFbsGroupsGrid();
            // With nothing ready, the cycle stops here; finally still releases the busy state.
            if (_fbsGroups.Count == 0)
            {
                Logger.Warn("Полный цикл FBS: готовых заданий нет — смотрите колонку «Почему» в таблице сверки.");
                SetFbsMessage(FbsMsgWaiting);
                return;
            }
            List<FbsCheck> tasks = _fbsGroups.SelectMany(g => g.Checks).ToList();
            Logger.Info($"Полный цикл FBS: {FbsGroups.Summarize(_fbsGroups)}" + (noGtin > 0 ? $"; без GTIN пропущено {noGtin}" : "") + ".");

            // Сборка сверяется с кабинетом WB до заказа кодов: расхождение — стоп по решению оператора.
            if (!await AuditSuppliesAsync(FbsSupplyAudit.SupplyIdsFrom(tasks)))
            {
                // A failed or declined audit returns the banner to idle without starting the
                // cycle.
                SetFbsMessage(FbsMsgIdle);
                return;
            }

            // The progress starts with the task count as its total, and the timer runs only while
            // the cycle is running.
            CancellationToken ct = RunToken();
            _live = new FbsCycle.RunProgress { Stage = FbsMsgWaiting, Total = tasks.Count };
            ShowFbsLive();
            _fbsTick = 0;
            _fbsTimer.Start();
            ran = true;
            // Отчёт с другого потока идёт через диспетчер; опоздавший после конца цикла не затирает итог.
            void Report(FbsCycle.RunProgress p)
            {
                // `finished` is checked when `Apply` runs on the UI thread, not when the report is
                // posted.
                void Apply() { if (!finished) { _live = p; ShowFbsLive(); RefreshStatusPanel(); } }
                if (Dispatcher.UIThread.CheckAccess()) Apply();
                else Dispatcher.UIThread.Post(Apply);
            }
            // The print-pause callback runs on the UI thread through `InvokeAsync` and uses the
            // same cancellation token.
            FbsCycle.RunProgress res = await FbsCycle.RunAsync(_settings, tasks, Report,
                what => Dispatcher.UIThread.InvokeAsync(() => AwaitPrintPauseAsync(what, ct)),
                ct);
            // Every task in the cycle is re-checked afterwards, whatever stage the cycle reached.
            finished = true;
            _live = res;
            _fbsTimer.Stop();
            ShowFbsLive();
            doneIds = tasks.Select(c => c.OrderId).ToList();
            // «Копии FBS в XLSX»: коды заданий цикла — в Excel, как копии «Заказа».
            if (_settings.FbsSaveXlsx)
                AutoSaveKizXlsx("FBS", tasks.Where(c => c.HasKiz).Select(c => new KizExportRow(c.Kiz, c.Gtin, c.Name, c.LabelBarcode,
                    c.OrderId.ToString(), StickerStore.Get(c.OrderId.ToString()), DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), "FBS")).ToList());
            // Success means the final stage equals `FbsMsgDone`; any other stage is reported as a
            // stop at that stage.
            if (res.Stage == FbsMsgDone)
                Logger.Ok($"Полный цикл FBS: все операции прошли успешно — заданий {res.Done} из {res.Total}.");
            else
                Logger.Warn($"Полный цикл FBS завершён на этапе «{res.Stage}»" + (res.Message.Length > 0 ? ": " + res.Message : "."));
        }
        catch (OperationCanceledException)
        {
            Logger.Warn("Полный цикл FBS остановлен.");
            // The message names the last stage reached, or idle if no stage was set.
            SetFbsMessage("Остановлено: " + (_live?.Stage is { Length: > 0 } st ? st : FbsMsgIdle));
        }
        catch (Exception ex)
        {
            Logger.Err("Полный цикл FBS: " + ex.Message);
            CrashLog.Write("RunFbsCycle", ex);
            SetFbsMessage("Ошибка: " + ex.Message);
        }
        finally
        {
            // The timer is stopped and the busy state released on every path.
            finished = true;
            _fbsTimer.Stop();
            ExitBusy();
        }
        // The refresh runs after the busy state is released, and also after a cancel or an error,
        // once the cycle had started.
        if (ran)
            await RefreshFbsAfterCycleAsync(doneIds);
    }

    /// <summary>
    /// После цикла WB показывает коды заданий не сразу: до FbsRefreshPasses проходов с паузой
    /// FbsRefreshPauseMs, пока у всех заданий цикла КИЗ не встанет в WB. Не навсегда.
    /// </summary>
    private async Task RefreshFbsAfterCycleAsync(List<long> orderIds)
    {
        // Only one post-cycle refresh runs at a time; a second call returns at once.
        if (_fbsRefreshRunning)
            return;
        _fbsRefreshRunning = true;
        try
        {
            var wanted = new HashSet<long>(orderIds);
            for (int pass = 1; pass <= FbsRefreshPasses; pass++)
            {
                await FbsSyncAsync(true);
                // Counts cycle tasks still listed whose state is not "already marked"; tasks that
                // have left the list do not count.
                int waiting = _fbsChecks.Count(c => wanted.Contains(c.OrderId) && c.State != CheckState.AlreadyMarked);
                // The loop stops once nothing is waiting; on the last pass it warns with the
                // remaining count. Otherwise it waits `FbsRefreshPauseMs` and syncs again.
                if (waiting == 0 || pass == FbsRefreshPasses)
                {
                    if (waiting > 0)
                        Logger.Warn($"FBS: у {waiting} заданий цикла КИЗ в WB пока не виден — нажмите «Обновить» позже.");
                    break;
                }
                await Task.Delay(FbsRefreshPauseMs);
            }
            // The printed history is reloaded after the passes, because the cycle's prints are
            // only picked up there.
            LoadFbsPrinted();
            RefreshCurrentFbsView();
            RefreshStatusPanel();
        }
        catch (Exception ex)
        {
            Logger.Warn("FBS: обновление после цикла не удалось — " + ex.Message);
            CrashLog.Write("RefreshFbsAfterCycle", ex);
        }
        finally { _fbsRefreshRunning = false; }
    }
}
