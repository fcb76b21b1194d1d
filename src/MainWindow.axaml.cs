using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;
using SkiaSharp;

namespace GalviVik
{
    public partial class MainWindow : Window
    {
        // ============================== состояние ==============================

        // ---- Архив: прогресс Ш.2/ПДФ (как в «Печать») ----
        private int _archShownId; // id операции с лампочкой; 0 — лампочка скрыта
        /// <summary>
        /// Lets the operation remove only the red banner it created itself, leaving a banner from
        /// another operation in place.
        /// </summary>
        private bool _archRunFailed; // красный баннер «Остановлено:» создавался этой операцией

        // ---- общее ----
        private const string BaseTitle = "Честный знак: заказ → печать → ввод в оборот";
        private TrueApiClient _trueApi;
        private NkClient _nk; // НК — создание выводов
        private SuzClient _suz; // СУЗ — статус кодов
        private string _lastDocId; // result_document_id последнего АГРЕГАТ_КОДОВ
        private string _lastReportId; // transferId последнего ВЫВОД_ИЗ_ОБОРОТА
        private bool _busy;
        /// <summary>
        /// Cancelling this source stops the current run; it is per run, so a new run needs a new
        /// source.
        /// </summary>
        private CancellationTokenSource _runCts; // отмена прогона по кнопке
        /// <summary>
        /// Marks that a stop was requested but the run has not yet finished, so a repeated stop
        /// press can be told apart from a fresh start.
        /// </summary>
        private bool _runStopping;

        // ---- вкладка «Заказ/Заказ+» ----
        private bool _settingProduction; // защита от рекурсии при программной смене даты
        private DateTime? _archiveFrom, _archiveTo;
        private bool _settingArchiveDates;
        private const int MinArchiveFindLen = 3;
        private GoodsItem _orderCellContext; // ячейка, по которой открыли контекст. меню
        private bool _printPaused; // пауза удержана под печатью (Esc), включая ожидание выбора принтера
        private const int MinOrderFindLen = 3;

        // Эталонный тестовый КМ. Подставляется кнопкой «Пример КМ».
        private const string SampleCode =
            "0104659168193602215m>\"l-QPiS>h'\u001D91EE12\u001D92m4+ByyqhFLNfL0VsP1VNjbJB/EzIde6qcJUJXMR940U=";

        // ---- вкладка «Кабинет» ----
        private bool _cabGridBusy;

        /// <summary>Последний остаток кошелька ЧЗ (копейки).</summary>
        private long? _zendetroBalanceKopecks;
        /// <summary>
        /// A cached balance younger than this many seconds is reused instead of being requested
        /// again.
        /// </summary>
        private const int ZendetroBalanceFreshSec = 30; // пока остаток младше — он не считается устаревшим
        private bool _zendetroBalanceBusy;
        private const string ZendetroOkColor = "#FF2E7D32";   // баннер «готово к работе»
        private const string ZendetroBadColor = "#FFC62828";  // ЧЗ не работает
        private const string ZendetroIdleColor = "#FF9A9A9A"; // ЧЗ ещё не проверялся (старт программы)

        // ---- подстройки интерфейса под выбранную подвкладку ----
        private bool _pairsAutoLoaded;                        // ленивый автозагруз в «Пары» — один раз
        private bool _fbsNewLoading;                          // ribbon «Новые» в полёте
        private bool _fbsEntering;                            // идёт последовательный вход во временную подвкладку
        /// <summary>
        /// Set when a subtab refresh is requested while entry is still in progress, so the refresh
        /// can be run after entry finishes.
        /// </summary>
        private bool _fbsSyncPending;                         // порядок: запрошено обновление подвкладок
        private bool _fbsPendingRunning;                      // локальный reload ожидающих уже выполняется
        private bool _fbsSyncActive;                          // порядок: идёт вход/добивка «Печатаются»
        private bool _fbsNewPending;                          // запрошена авто-загрузка «Новые»
        /// <summary>
        /// Set while the header checkboxes are changed from code, so their handlers can tell it
        /// apart from a user click.
        /// </summary>
        private bool _headSync;                               // программная установка ChkXxxHead
        private bool _wbLoadBusy;                             // загрузка карточек по баркодам (асинхронная, кнопки блокированы)

        // ============================== Вкладка «Заказы ЧЗ» ==============================
        private const int MinFbsFindLen = 3;
        private const int PrintedKeepDays = 3;
        private const int CisPollSeconds = 5;
        private DispatcherTimer _fbsTimer;
        private int _fbsTick;
        private bool _cisPollBusy;
        private FbsCycle.RunProgress _live; // последний отчёт прогона для вьюшки

        // «Для сборочных заданий»: совмещённая «кнопка действия»-баннер над гридом
        private const string FbsMsgIdle = "Готово к работе";
        private const string FbsMsgWaiting = "Жду задание";
        private const string FbsMsgOrdering = "Заказываем КИЗ в Честном знаке";
        private const string FbsMsgApplied = "Проходим стадию Нанесён";
        private const string FbsMsgIntroducing = "Вводим КИЗ в оборот";
        private const string FbsMsgBinding = "Привязываем КИЗ к заказам в сборочном задании";
        private const string FbsMsgPrinting = "Печатаем КИЗ, ШК и стикер";
        private const string FbsMsgDone = "Все операции прошли успешно";

        /// <summary>
        /// The refresh loop is bounded: 5 passes with a 3000 ms pause is about 15 s of polling,
        /// after which it stops until started again.
        /// </summary>
        private const int FbsRefreshPasses = 5;       // заказов: 5 проходов × 3 с (не навсегда)
        private const int FbsRefreshPauseMs = 3000;
        /// <summary>
        /// Guards the refresh loop so a second request while one is running does not start a
        /// parallel cycle.
        /// </summary>
        private bool _fbsRefreshRunning;              // один цикл за раз

        /// <summary>
        /// Number of rows shown in the mini-list for picking active supplies.
        /// </summary>
        private const int SupplyPickSlots = 7;        // строк мини-листа выбора активных обороток

        // Подсветка результата прогона: совпавший КМ — зелёный, остальные — красные.
        private bool _orderRunFailed;
        /// <summary>
        /// Yellow marks a code whose stage did not reach MARKED; the red colour below is for the
        /// remaining failures.
        /// </summary>
        private const string VerdictWarnColor = "#FFFFF3B0"; // жёлтый — стадия не дошла до MARKED
        private const string VerdictBadColor = "#FFF9D6D6";


        // ============================== Лицензия ==============================
        // Проверка при старте, баннер внизу, результат кешируется между запусками.
        private LicenseInfo _license;
        /// <summary>
        /// Runs on a thread-pool thread, so anything it changes in the UI has to go through the
        /// dispatcher.
        /// </summary>
        private System.Timers.Timer _licTimer; // фоновая перепроверка

        // ============================== Оплата подписки (вкладка «Кабинет») ==============================
        private string _payOrderId; // активный счёт
        /// <summary>
        /// Bumped for each new invoice so a late result for an older invoice can be recognised and
        /// discarded.
        /// </summary>
        private int _payGen;        // поколение счёта
    }
}
