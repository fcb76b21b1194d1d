/*
 * Code-behind for the main Avalonia window. It connects the controls laid out in markup to
 * behaviour and holds the window's working state. The constructor runs in a fixed order: it builds
 * the layout, routes Logger output onto the UI thread and loads settings into the controls. Only
 * then does it attach click, key, selection and routed-event handlers, looking each control up by
 * name. Most settings checkboxes copy their value into _settings and save it at once, while the
 * order-tab switches only write a log line. The fields carry state between handlers: search
 * filters, archive and FBS data, printed codes, stage lines and the order grid's pressed-cell
 * context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalviVik;

/// <summary>
/// Главное окно. Панели объявлены в MainWindow.axaml, здесь остаётся поведение:
/// события, привязка и команды.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Строки кодов архива.</summary>
    private List<Models.ArchiveCodeRow> _archCodeRows = new List<GalviVik.Models.ArchiveCodeRow>();

    /// <summary>Привязки связок из базы для текущего кода.</summary>
    private Dictionary<string, GalviVik.Services.ArchiveSetLink.Link> _archSetLinks = new Dictionary<string, GalviVik.Services.ArchiveSetLink.Link>();

    /// <summary>Кэш справочника.</summary>
    private Dictionary<string, CatalogStore.CatalogRow> _archCatalog = new Dictionary<string, CatalogStore.CatalogRow>();

    /// <summary>Этапы монитора подготовки в порядке отображения.</summary>
    private readonly List<StageLine> _archStages = new List<StageLine>();

    /// <summary>Настройки, привязанные к UI (загружаются в LoadSettingsIntoUi).</summary>
    private AppSettings _settings = new AppSettings();

    /// <summary>Что сейчас выполняется.</summary>
    private string _busyWhat = "";

    /// <summary>Дата выпуска (по умолчанию — сегодня).</summary>
    private DateTime _productionDate = DateTime.Today;

    /// <summary>
    /// Set of strings compared with the default ordinal, case-sensitive equality, so adding a key
    /// that is already present has no effect; the same holds for _hiddenHooked below.
    /// </summary>
    private readonly HashSet<string> _zebraHooked = new HashSet<string>();

    private readonly HashSet<string> _hiddenHooked = new HashSet<string>();

    // --- Фильтры поиска ---
    private string _orderFilter = "";

    /// <summary>
    /// Archive search text, which starts empty like the order filter above.
    /// </summary>
    private string _archiveFilter = "";

    /// <summary>
    /// Tag of the order-grid column that was last pressed. The CellPointerPressed handler in the
    /// constructor sets it to "order", "qty" or "fav". It resets it to "" together with
    /// _orderCellContext when any other column, or a column without a tag, is pressed.
    /// </summary>
    private string _orderCellTag = "";

    // --- Кэш контролов по имени ---
    private readonly Dictionary<string, Control?> _ctrlCache = new Dictionary<string, Control?>();

    // --- Кабинеты участников ---
    private readonly List<Models.Cabinet> _cabinetRows = new List<Models.Cabinet>();

    /// <summary>Когда были получены балансы ЧЗ.</summary>
    private DateTime _zendetroBalanceAt = DateTime.MinValue;

    // --- Вкладка FBS ---
    /// <summary>Загруженные задания.</summary>
    private List<FbsCheck> _fbsChecks = new List<FbsCheck>();

    /// <summary>Группы заданий.</summary>
    private List<FbsGroup> _fbsGroups = new List<FbsGroup>();

    /// <summary>Напечатанные коды FBS.</summary>
    private List<PrintedRow> _fbsPrinted = new List<PrintedRow>();
    private List<PrintedGroup> _fbsPrintedGroups = new List<PrintedGroup>();

    /// <summary>Режим вкладки: "tasks" | "groups" | "printed".</summary>
    private string _fbsView = "tasks";

    private List<FbsCheck> _fbsNew = new List<FbsCheck>();

    private readonly HashSet<long> _fbsAttention = new HashSet<long>();

    /// <summary>Время последней синхронизации FBS.</summary>
    private DateTime _fbsLastSync = DateTime.MinValue;

    /// <summary>Когда последний раз перестраивалась группировка заданий FBS.</summary>
    private DateTime _fbsGroupsBuiltAt = DateTime.MinValue;

    /// <summary>Выбранный кабинет FBS.</summary>
    private string _fbsCabinetId = "";

    // --- Поставки FBS ---
    private List<FbsSupply> _fbsSupplies = new List<FbsSupply>();
    /// <summary>
    /// Integer per string key. The Dictionary indexer throws for a key that is absent, so a read
    /// needs TryGetValue or ContainsKey unless the key is known to be present.
    /// </summary>
    private Dictionary<string, int> _fbsSupplyCounts = new Dictionary<string, int>();
    private string _fbsSupplyPick = "";
    private List<FbsCheck> _fbsList = new List<FbsCheck>();

    /// <summary>
    /// ConditionalWeakTable holds each key weakly, so it does not keep a key object alive. An entry
    /// disappears once its key is collected, and keys are matched by reference rather than by
    /// Equals.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, HashSet<object>> _headHooked =
        new System.Runtime.CompilerServices.ConditionalWeakTable<object, HashSet<object>>();

    // --- Фильтр сводки FBS: текст поиска ---
    private string _fbsFilter = "";

    // --- Последние напечатанные КИЗ ---
    private readonly List<KizExportRow> _lastPrintedKiz = new List<KizExportRow>();

    /// <summary>
    /// Ordinal comparer: keys match only on exact character codes, so strings that differ only in
    /// case are different keys.
    /// </summary>
    private readonly Dictionary<string, string> _fbsDocProblems = new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly HashSet<string> _groupsExpandHooked = new HashSet<string>();
    private readonly HashSet<string> _printedExpandHooked = new HashSet<string>();
    /// <summary>
    /// Starts at the FbsMsgIdle value.
    /// </summary>
    private string _fbsMsg = FbsMsgIdle;

    /// <summary>
    /// Uses the same ordinal matching as _fbsDocProblems, and a string added twice is kept once;
    /// _cisIntroduced and _fbsNoteCache below use the same comparer.
    /// </summary>
    private readonly HashSet<string> _cisApplied = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _cisIntroduced = new HashSet<string>(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _fbsNoteCache = new Dictionary<string, string>(StringComparer.Ordinal);


    // --- Монитор подготовки ---
    private readonly List<StageLine> _stages = new List<StageLine>();
    /// <summary>
    /// Starts empty; it is kept apart from _stages above and from _archStages, which are also
    /// StageLine lists.
    /// </summary>
    private string _stageTarget = "";

    /// <summary>
    /// Maps each string key to a predicate that takes a row object and answers true or false.
    /// </summary>
    private readonly Dictionary<string, Func<object, bool>> _rowAttention = new Dictionary<string, Func<object, bool>>();

    /// <summary>
    /// Unlike _rowAttention, each function here returns bool?, so it can give true, false or null
    /// as a third outcome.
    /// </summary>
    private readonly Dictionary<string, Func<object, bool?>> _rowVerdict = new Dictionary<string, Func<object, bool?>>();
    private List<CertInfo> _certs = new List<CertInfo>();

    /// <summary>
    /// Создаёт окно и подключает обработчики к элементам по их именам.
    /// </summary>
    public MainWindow()
    {
        // Макет загружается из MainWindow.axaml.
        InitializeComponent();
        // Runs right after InitializeComponent, once the named controls from the markup exist.
        WarmSectionCache();

        // The sink is set before LoadSettingsIntoUi and before the Logger.Info call below. Each
        // line is posted to the UI dispatcher, so the sink may be called from any thread.
        // AppendLog then runs later on the UI thread in posting order, even when the caller was
        // already on that thread.
        Logger.Sink = delegate (string line)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(delegate
            {
                AppendLog(line);
            });
        };
        // Settings are put into the controls before any handler is attached, so filling checkboxes
        // and fields here cannot fire the save-on-click handlers further down.
        LoadSettingsIntoUi();
        Logger.Info("Окно: настройки загружены, привязываю кнопки.");
        // BtnSave writes all current control values back through SaveSettingsFromUi, while the
        // ChkSet* checkboxes further down save themselves without it.
        Btn("BtnSave").Click += delegate
        {
            SaveSettingsFromUi();
        };
        // === Настройки ===
        Btn("BtnCheckApiTok").Click += async delegate
        {
            // Each async handler returns to the dispatcher at its first await, so the window keeps
            // processing input while the call runs.
            await CheckApiTokenAsync();
        };
        Btn("BtnCheckEs").Click += delegate
        {
            CheckSignature();
        };
        Btn("BtnCheckSuz").Click += async delegate
        {
            await CheckSuzStatusAsync();
        };
        Btn("BtnPrinterProps").Click += delegate
        {
            OpenPrinterProperties();
        };

        // === Оборотные средства ===
        Btn("PayMonthBtn").Click += async delegate
        {
            await PayPeriodAsync("month");
        };

        Btn("PayOpenBtn").Click += new EventHandler<Avalonia.Interactivity.RoutedEventArgs>(PayOpen_Click);

        // === Обновления ===
        Btn("BtnUpdate").Click += async delegate
        {
            await CheckUpdateAsync();
        };

        // === Товары ===
        Btn("BtnGoodsUpdate").Click += delegate
        {
            GoodsUpdate();
        };
        Btn("BtnGoodsHide").Click += delegate
        {
            GoodsSetHidden(hide: true);
        };
        Btn("BtnGoodsUnhide").Click += delegate
        {
            GoodsSetHidden(hide: false);
        };
        Btn("BtnGoodsHideMarked").Click += delegate
        {
            GoodsSetHiddenMarked(hide: true);
        };
        Btn("BtnGoodsUnhideMarked").Click += delegate
        {
            GoodsSetHiddenMarked(hide: false);
        };
        Btn("BtnGoodsFromZendetro").Click += async delegate
        {
            await LoadGtinsFromZendetroAsync();
        };
        Btn("BtnGoodsClearDb").Click += async delegate
        {
            await GoodsClearDbAsync();
        };
        Btn("BtnGoodsLoadWb").Click += async delegate
        {
            await LoadWbCardsAsync(true);
        };
        // === Архив кодов ===
        Btn("BtnArchivePrint").Click += async delegate
        {
            // BtnArchivePrint and BtnArchivePdf both call PrintFromArchiveAsync and differ only in
            // the regeneratePdf flag: false here, true for BtnArchivePdf.
            await PrintFromArchiveAsync(regeneratePdf: false);
        };
        Btn("BtnArchivePdf").Click += async delegate
        {
            await PrintFromArchiveAsync(regeneratePdf: true);
        };
        Btn("BtnArchiveDelete").Click += async delegate
        {
            await DeleteArchiveEntryAsync();
        };
        Btn("BtnArchiveIntroduce").Click += async delegate
        {
            await IntroduceFromArchiveAsync();
        };
        Btn("BtnArchiveTidy").Click += async delegate
        {
            await TidyArchiveAsync();
        };

        Btn("BtnArchiveFind").Click += delegate
        {
            ApplyArchiveFilter();
        };
        Btn("BtnArchiveReset").Click += delegate
        {
            ResetArchiveFilter();
        };
        Txt("TxtArchiveFind").KeyDown += delegate (object? _, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Return)
            {
                // Marking Enter as handled keeps later handlers that do not listen for handled
                // events from also acting on it; the search then runs as if BtnArchiveFind had
                // been clicked.
                e.Handled = true;
                ApplyArchiveFilter();
            }
        };
        Txt("TxtArchiveFind").TextChanged += delegate { UpdateArchiveFindButton(); };
        // TextChanged keeps the find button in step with typed text. This direct call sets its
        // state once for the initial text, because no TextChanged has fired yet.
        UpdateArchiveFindButton();

        // === Фильтр архива по дате ===
        SetupArchiveDateFilter();

        Btn("BtnArchiveCopy").Click += delegate
        {
            CopyArchiveCodes();
        };
        Btn("BtnArchiveSet").Click += async delegate
        {
            await LinkArchiveSetAsync();
        };
        Btn("BtnArchiveExcel").Click += async delegate
        {
            await ExportArchiveKizXlsxAsync();
        };
        SetupArchive();
        Dg("ArchGrid").SelectionChanged += delegate
        {
            // Exceptions from ShowArchiveCodes go to CrashLog instead of leaving the
            // SelectionChanged handler.
            try { ShowArchiveCodes(); }
            catch (Exception ex) { CrashLog.Write("ShowArchiveCodes", ex); }
        };

        // === Печать ярлыков ===
        Btn("BtnPrintParse").Click += delegate
        {
            PrintParseCodes();
        };
        Btn("BtnPrintPreview").Click += delegate
        {
            PrintPreviewFirst();
        };
        Btn("BtnPrintLabels").Click += delegate
        {
            PrintLabelsFromUi();
        };
        Btn("BtnPrintPdf").Click += async delegate
        {
            await PrintLabelsToPdfAsync();
        };
        Btn("BtnPrintXlsx").Click += async delegate
        {
            await ExportLastPrintedKizXlsxAsync();
        };
        Btn("BtnPrintClearCodes").Click += delegate
        {
            PrintClearCodes();
        };

        // === Список заказа ===
        Cmb("CmbGGoodsDocType").ItemsSource = DocTypes;


        Btn("BtnApplyFav").Click += delegate
        {
            ApplyFavorites();
        };
        Btn("BtnSelectNone").Click += delegate
        {
            ClearOrderSelection();
        };
        Btn("BtnOrderRun").Click += async delegate
        {
            await RunBatchAsync();
        };
        Btn("BtnOrderLoad").Click += async delegate
        {
            await LoadOrderFromXlsxAsync();
        };
        Btn("BtnOrderExport").Click += async delegate
        {
            // BtnOrderExport and BtnPrintXlsx both call ExportLastPrintedKizXlsxAsync, so both
            // export the same last-printed list.
            await ExportLastPrintedKizXlsxAsync();
        };
        Btn("BtnOrderFind").Click += delegate
        {
            ApplyOrderFilter();
        };
        Btn("BtnOrderReset").Click += delegate
        {
            ResetOrderFilter();
        };
        Txt("TxtOrderFind").KeyDown += delegate (object? _, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Return)
            {
                e.Handled = true;
                ApplyOrderFilter();
            }
        };
        Txt("TxtOrderFind").TextChanged += delegate { UpdateOrderFindButton(); };
        UpdateOrderFindButton();

        // === Переключатели «Заказа» ===
        Chk("ChkOrderPrintPdf").Click += delegate
        {
            // These order-tab switches only log their new state. Unlike the ChkSet* boxes below,
            // they do not touch _settings or call AppData.Save.
            Logger.Info("Заказ: «Только PDF» " + (Chk("ChkOrderPrintPdf").IsChecked == true ? "включено — на принтер не пойдёт." : "выключено — печать на принтере."));
        };
        Chk("ChkOrderTwoLabels").Click += delegate
        {
            Logger.Info("Заказ: две наклейки " + (Chk("ChkOrderTwoLabels").IsChecked == true ? "включены." : "выключены."));
        };
        Chk("ChkOrderNoBarcode").Click += delegate
        {
            Logger.Info("Заказ: печать без баркода " + (Chk("ChkOrderNoBarcode").IsChecked == true ? "включена." : "выключена."));
        };
        Chk("ChkOrderGtinBarcode").Click += delegate
        {
            Logger.Info("Заказ: GTIN как ШК " + (Chk("ChkOrderGtinBarcode").IsChecked == true ? "включён — в линейке будет код товара." : "выключен — в линейке ШК."));
        };
        Chk("ChkOrderPrintPause").Click += delegate
        {
            Logger.Info("Заказ: печать по товарам " + (Chk("ChkOrderPrintPause").IsChecked == true ? "включена — после каждого товара окно с кнопкой «Продолжить»." : "выключена — печать идёт подряд."));
        };
        Chk("ChkSetOrderSavePdf").Click += delegate
        {
            // Each ChkSet* handler copies IsChecked into _settings and saves immediately, so the
            // choice persists without pressing BtnSave. Comparing with == true maps both false and
            // null (indeterminate) to false.
            _settings.OrderSavePdf = Chk("ChkSetOrderSavePdf").IsChecked == true;
            AppData.Save(_settings);
            Logger.Info("Копии ярлыков «Заказа» в PDF: " + (_settings.OrderSavePdf ? "включены." : "выключены."));
        };
        Chk("ChkSetPrintViaDriver").Click += delegate
        {
            _settings.LabelPrintViaDriver = Chk("ChkSetPrintViaDriver").IsChecked == true;
            AppData.Save(_settings);
            Logger.Info("Печать через драйвер: " + (_settings.LabelPrintViaDriver
                ? "включена — ярлык отдаётся драйверу принтера (для сетевых очередей)."
                : "выключена — ярлык уходит командами принтера (RAW)."));
        };
        Chk("ChkSetPickSticker").Click += delegate
        {
            _settings.LabelPickSticker = Chk("ChkSetPickSticker").IsChecked == true;
            AppData.Save(_settings);
            Logger.Info("Стикер подбора: " + (_settings.LabelPickSticker
                ? "печатается 85% влево с подписью справа."
                : "печатается как обычно, целиком."));
        };
        Rad("RadSetPickName").Click += delegate
        {
            // The name caption passes false and the article caption passes true to
            // OnPickCaptionChanged.
            OnPickCaptionChanged(false);
        };
        Rad("RadSetPickArticle").Click += delegate
        {
            OnPickCaptionChanged(true);
        };
        Chk("ChkSetOrderSaveXlsx").Click += delegate
        {
            _settings.OrderSaveXlsx = Chk("ChkSetOrderSaveXlsx").IsChecked == true;
            AppData.Save(_settings);
            Logger.Info("Копии таблицы «Заказа» в XLSX: " + (_settings.OrderSaveXlsx ? "включены." : "выключены."));
        };
        Chk("ChkSetOrderNoPrint").Click += delegate
        {
            _settings.OrderNoPrint = Chk("ChkSetOrderNoPrint").IsChecked == true;
            AppData.Save(_settings);
            Logger.Info("Заказ без печати: " + (_settings.OrderNoPrint
                ? "ВКЛЮЧЁН — ярлыки не печатаются; коды в архиве и в Excel."
                : "выключен — печать ярлыков как раньше."));
        };

        // Настройки FBS: копии в PDF/XLSX и работа без GTIN.
        Chk("ChkSetFbsSavePdf").Click += delegate
        {
            _settings.FbsSavePdf = Chk("ChkSetFbsSavePdf").IsChecked == true;
            AppData.Save(_settings);
            Logger.Info("Копии FBS в PDF: " + (_settings.FbsSavePdf ? "включены." : "выключены."));
        };
        Chk("ChkSetFbsSaveXlsx").Click += delegate
        {
            _settings.FbsSaveXlsx = Chk("ChkSetFbsSaveXlsx").IsChecked == true;
            AppData.Save(_settings);
            Logger.Info("Копии FBS в XLSX: " + (_settings.FbsSaveXlsx ? "включены." : "выключены."));
        };
        Chk("ChkSetFbsNoGtin").Click += delegate
        {
            _settings.FbsNoGtinOwnKiz = Chk("ChkSetFbsNoGtin").IsChecked == true;
            AppData.Save(_settings);
            Logger.Info("Работа без GTIN: " + (_settings.FbsNoGtinOwnKiz
                ? "включена — задания без GTIN работают как «свой КИЗ» (без заказа и оборота)."
                : "выключена — задание без GTIN в работу не берётся."));
        };

        // --- Режим работы с кодами ---
        Chk("ChkSetManualOnly").Click += delegate
        {
            _settings.ManualOnly = Chk("ChkSetManualOnly").IsChecked == true;
            AppData.Save(_settings);
            Logger.Info("Только ручной режим: " + (_settings.ManualOnly
                ? "ВКЛЮЧЁН — заказ новых КМ запрещён полностью; работаем только готовыми кодами."
                : "выключен — заказ КМ разрешён как раньше."));
        };
        Chk("ChkSetShowOnlyWb").Click += delegate
        {
            _settings.ShowOnlyWbLinked = Chk("ChkSetShowOnlyWb").IsChecked == true;
            AppData.Save(_settings);
            RefreshOrderGrid();
            // After saving, the grid is rebuilt, and totalWb counts goods with HasWbLink across
            // the whole list. For example, with the filter on and 0 of 120 goods linked, the
            // warning and status message below fire; with 5 linked, only the info line is written.
            int totalWb = _settings.Goods.Count(g => g.HasWbLink);
            Logger.Info("Отображать НК → WB: " + (_settings.ShowOnlyWbLinked
                ? $"ВКЛЮЧЕНО — на «Заказе» только товары со связью с карточкой WB (таких в справочнике: {totalWb})."
                : "выключено — на «Заказе» весь справочник."));
            if (_settings.ShowOnlyWbLinked && totalWb == 0)
            {
                Logger.Warn("Отображать НК → WB: ни у одного товара нет связи с карточкой WB. " +
                    "Нажмите «Загрузить с WB» — иначе список заказа будет пустым.");
                SetStatus("Связей с WB нет ни у одного товара — нажмите «Загрузить с WB».");
            }
        };

        Btn("BtnOpenPdf").Click += delegate
        {
            OpenPdfFolder();
        };

        Dg("OrderGrid").CellPointerPressed += delegate (object? _, DataGridCellPointerPressedEventArgs e)
        {
            try
            {
                // Запоминаем строку и колонку нажатой ячейки — контекстное меню использует их.
                string? tag = e.Column?.Tag as string;
                // Only columns tagged order, qty or fav give a context. For any other column,
                // including untagged ones, both fields are cleared so that no row or tag from an
                // earlier press remains.
                if (tag is null || (tag != "order" && tag != "qty" && tag != "fav"))
                {
                    _orderCellContext = null;
                    _orderCellTag = "";
                    return;
                }
                // The row's DataContext becomes the context only if it is a GoodsItem; otherwise
                // _orderCellContext is null while the tag is still stored.
                _orderCellContext = (e.Row as StyledElement)?.DataContext as GoodsItem;
                _orderCellTag = tag;
            }
            catch (Exception ex) { CrashLog.Write("OrderGrid.CellPointerPressed", ex); }
        };
        Dg("OrderGrid").KeyDown += delegate (object? _, Avalonia.Input.KeyEventArgs e)
        {
            // The bitwise test checks only the Control bit, so Ctrl+Shift+C also copies. Handled
            // stops the grid from processing the same key press.
            if (e.Key == Avalonia.Input.Key.C && (e.KeyModifiers & Avalonia.Input.KeyModifiers.Control) != 0)
            {
                e.Handled = true;
                CopyOrderCell();
            }
        };
        // ContextMenu is null when the markup declares none, and then neither menu handler is
        // attached.
        var orderMenu = Dg("OrderGrid").ContextMenu;
        if (orderMenu is not null)
        {
            orderMenu.Opening += delegate
            {
                // Before the menu shows, the first MenuItem's header becomes a preview of the cell
                // text. Empty text gives a disabled "Копировать ячейку"; a 75-character text shows
                // its first 60 characters plus "…"; text of 60 characters or fewer is shown whole.
                // The break means only the first MenuItem is changed.
                string t = OrderCellText();
                foreach (var it in orderMenu.Items)
                {
                    if (it is MenuItem mi)
                    {
                        mi.Header = t.Length <= 0 ? "Копировать ячейку" : t.Length > 60 ? "Копировать: " + t.Substring(0, 60) + "…" : "Копировать: " + t;
                        mi.IsEnabled = t.Length > 0;
                        break;
                    }
                }
            };
            // Listening for ClickEvent on the menu itself with handledEventsToo catches a click on
            // any of its MenuItems, even one already marked handled, and every such click copies
            // the cell.
            orderMenu.AddHandler(MenuItem.ClickEvent, delegate (object? _, RoutedEventArgs e)
            {
                if (e.Source is MenuItem)
                {
                    CopyOrderCell();
                }
            }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        }


        // === FBS ===
        SetupFbsTab();

        // === Переключение вкладок ===
        SetupNavTabs();

        SetupRowCardClicks();

        // === Кнопки остановки ===
        SetupStopButtons();
        // === Запись и выход ===
        Closing += OnWindowClosing;

        // === ЧЗ: участники ===
        SetupCabinets();

        // Клик по строке заказа выделяет её.
        Dg("OrderGrid").AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, delegate (object? _, Avalonia.Input.PointerPressedEventArgs e)
        {
            try
            {
                // Walks from the pressed element up through Parent links until it meets a Button
                // or a DataGridRow, or the chain ends. It is registered on the tunnel phase with
                // handledEventsToo, so it runs before the element under the pointer handles the
                // press, and still runs when a control marks the press handled.
                for (Visual? visual = e.Source as Visual; visual is not null; visual = (visual as StyledElement)?.Parent as Visual)
                {
                    // A press anywhere inside a button stops the walk without changing the
                    // selection.
                    if (visual is Button)
                    {
                        // Кнопка в ячейке обрабатывает клик сама.
                        break;
                    }
                    // The first row found ends the walk, and its item is selected only when its
                    // DataContext is a GoodsItem.
                    if (visual is DataGridRow row)
                    {
                        if (row.DataContext is GoodsItem item)
                        {
                            // Выбор строки при клике в любое её место.
                            Dg("OrderGrid").SelectedItem = item;
                        }
                        break;
                    }
                }
            }
            catch (Exception ex) { CrashLog.Write("OrderGrid.PointerPressed", ex); }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);

        // Счётчик выбранных товаров.
        Dg("OrderGrid").SelectionChanged += delegate
        {
            // UpdateSelInfo runs on each selection change. It also runs on the checkbox clicks and
            // text edits handled below, because those change the counts without changing the
            // selection.
            UpdateSelInfo();
        };
        // Button.ClickEvent is handled here because CheckBox raises it; the checkbox tagged "fav"
        // and the untagged «✓» change the selection count at once (after the binding is written).
        Dg("OrderGrid").AddHandler(Button.ClickEvent, delegate (object? _, RoutedEventArgs e)
        {
            if (e.Source is CheckBox cb && (cb.Tag is null || (cb.Tag as string) == "fav"))
            {
                UpdateSelInfo();
            }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        // Количество в строке меняет «Отмечено / КМ» сразу (после записи привязки).
        Dg("OrderGrid").AddHandler(TextBox.TextChangedEvent, delegate
        {
            // Post queues UpdateSelInfo instead of calling it, so it runs after the current event
            // has finished. This fires for text changes in any TextBox inside the grid, not only
            // the quantity boxes.
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateSelInfo);
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        // Фокус в поле количества → выделить весь текст.
        Dg("OrderGrid").AddHandler(Avalonia.Input.InputElement.GotFocusEvent, delegate (object? _, Avalonia.Input.GotFocusEventArgs e)
        {
            // Only text boxes carrying the cellNum class react; focus moving to any other element
            // of the grid is ignored.
            if (!(e.Source is TextBox tb) || !tb.Classes.Contains("cellNum"))
            {
                return;
            }
            try
            {
                // The first SelectAll runs immediately, and any exception from it is swallowed.
                tb.SelectAll();
            }
            catch
            {
            }
            // A second SelectAll is queued at Background priority. It runs only if the box is
            // still attached to a visual root and still focused, so a box that was removed or lost
            // focus in the meantime is left untouched.
            Avalonia.Threading.Dispatcher.UIThread.Post(delegate
            {
                try
                {
                    if (tb.GetVisualRoot() is not null && tb.IsFocused)
                    {
                        tb.SelectAll();
                    }
                }
                catch (Exception ex) { CrashLog.Write("QtyCell.SelectAll", ex); }
            }, Avalonia.Threading.DispatcherPriority.Background);
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);

        // === Календарь печати/выпуска ===
        SetupProductionCalendar();

        // Обработчики вставки — после открытия окна.
        Opened += delegate
        {
            AttachPasteHandlers();
        };
        Dg("GoodsGrid").SelectionChanged += delegate
        {
            try
            {
                // A failure in GoodsSelectionChanged is written to the log with its message and
                // recorded in full in CrashLog.
                GoodsSelectionChanged();
            }
            catch (Exception ex)
            {
                Logger.Err("Выбор товара: " + ex.Message);
                CrashLog.Write("GoodsSelectionChanged", ex);
            }
        };
        Btn("BtnClearLog2").Click += delegate
        {
            // Clears the log by passing an empty string to SetLog.
            SetLog("");
        };
        // With ForceMaximized, three steps run in this order: DisableWindowMode, then
        // HookMaximizedToWorkArea, then the state is set to Maximized and resizing is turned off.
        if (ForceMaximized)
        {
            WindowChrome.DisableWindowMode(this);
        }
        if (ForceMaximized)
        {
            WindowChrome.HookMaximizedToWorkArea(this);
        }
        if (ForceMaximized)
        {
            base.WindowState = WindowState.Maximized;
            base.CanResize = false;
        }
        Opened += delegate
        {
            // A MaximizeFix is created on every open, but its handlers and Apply are wired only
            // under ForceMaximized.
            MaximizeFix fix = new MaximizeFix();
            fix.Owner = this;
            if (ForceMaximized)
            {
                // The fields are set before PropertyChanged and Resized are subscribed, so the
                // first events already see guard as false and fixBudget as 3.
                fix.guard = false;
                fix.fixBudget = 3;
                PropertyChanged += fix.OnPropertyChanged;
                Resized += fix.OnResized;
                fix.Apply();
                // Apply runs once now and once more from the dispatcher at Background priority,
                // after queued work of higher priority.
                Avalonia.Threading.Dispatcher.UIThread.Post(fix.Apply, Avalonia.Threading.DispatcherPriority.Background);
            }
        };
        // Written with AppendLog directly rather than through Logger, so the line is added at once
        // without passing through the posted sink.
        AppendLog("[INFO] Приложение запущено. Заполните вкладку «Настройки» и справочник «Товары».");
        // AutoCheckUpdateAsync is not awaited, so the constructor returns without waiting for the
        // update check to finish.
        AutoCheckUpdateAsync();
        AutoCheckLicense();
    }
}
