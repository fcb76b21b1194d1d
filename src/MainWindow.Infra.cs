/*
 * Holds the window's shared plumbing: control lookup by name with a cache, a size-capped log box
 * and a status line, the stage monitors and verdict banners for the order and archive runs, and a
 * one-operation-at-a-time busy gate. TryEnterBusy and ExitBusy must bracket each operation. The
 * first disables BusyButtons and creates the _runCts that RunToken hands out and the stop buttons
 * cancel; the second disposes it and re-enables buttons, with the license gate applied. Stage
 * lists are rebuilt by the setup methods and then updated by index. It also wires tab switching,
 * goods-row double-clicks, code pasting and window closing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using GalviVik.Services;

namespace GalviVik;

// Окно: поиск контролов по имени, журнал, строка статуса, монитор этапов, занятость, вкладки.
public partial class MainWindow : Window
{
    // ---- контролы по имени (x:Name в MainWindow.axaml) ----
    private void WarmSectionCache()
    {
        // Pre-fills the cache with every named logical descendant; if a name repeats, the later
        // control replaces the earlier one.
        foreach (var c in this.GetLogicalDescendants().OfType<Control>())
            if (!string.IsNullOrEmpty(c.Name)) _ctrlCache[c.Name] = c;
    }

    private T Ctl<T>(string name) where T : Control
    {
        // A missing or null cache entry is looked up with FindControl, and the result is stored
        // even when it is null, so it is looked up again on the next call.
        if (!_ctrlCache.TryGetValue(name, out var c) || c is null)
            _ctrlCache[name] = c = this.FindControl<Control>(name);
        // A missing control or one of another type throws, with the requested type and name in the
        // message.
        return c as T ?? throw new InvalidOperationException($"В окне нет элемента {typeof(T).Name} «{name}».");
    }

    private Button Btn(string name) => Ctl<Button>(name);
    private CheckBox Chk(string name) => Ctl<CheckBox>(name);
    private RadioButton Rad(string name) => Ctl<RadioButton>(name);
    private TextBox Txt(string name) => Ctl<TextBox>(name);
    private ComboBox Cmb(string name) => Ctl<ComboBox>(name);
    private DataGrid Dg(string name) => Ctl<DataGrid>(name);
    private TextBlock Tb(string name) => Ctl<TextBlock>(name);

    // ---- журнал и статус ----
    private const int LogMaxChars = 200_000;

    private void AppendLog(string line)
    {
        var box = Txt("TxtLog");
        var text = (box.Text ?? "") + line + Environment.NewLine;
        // Старое начало журнала отбрасывается, чтобы поле не росло без конца.
        if (text.Length > LogMaxChars) text = text[^LogMaxChars..];
        box.Text = text;
        // Puts the caret after the last appended line.
        box.CaretIndex = text.Length;
    }

    private void SetLog(string text) => Txt("TxtLog").Text = text;

    private void SetStatus(string text) => Tb("TxtStatus").Text = text;

    // ---- монитор подготовки («Заказ» и «Архив») ----
    private void SetupStages(List<StageLine> stages, string panel, string[] names)
    {
        var host = Ctl<StackPanel>(panel);
        // The panel and the list are cleared together, so stage i is always the i-th view in the
        // panel.
        host.Children.Clear();
        stages.Clear();
        foreach (var n in names)
        {
            var s = new StageLine { Name = n };
            s.Show();
            stages.Add(s);
            host.Children.Add(s.View);
        }
    }

    private static void SetStage(List<StageLine> stages, int stage, int state, string? text)
    {
        // Out-of-range indexes are ignored without error.
        if (stage < 0 || stage >= stages.Count) return;
        var s = stages[stage];
        s.State = state;
        // A null text keeps the previous detail and changes only the state.
        if (text != null) s.Detail = text;
        s.Show();
    }

    private void StageSetup(string s0, string s1, string s2)
    {
        // Resetting the flag lets UpdateStageMark restore the normal header colour for the new
        // run.
        _orderRunFailed = false;
        SetupStages(_stages, "PnlStages", [s0, s1, s2]);
        UpdateStageMark();
    }

    private void StageSet(int stage, int state, string? text = null) => SetStage(_stages, stage, state, text);
    private void StageHead(string text) => Tb("TxtStageHead").Text = text;

    private void ArchStageSetup(string[] stages)
    {
        _archRunFailed = false;
        _archShownId++;
        SetupStages(_archStages, "PnlArchStages", stages);
        Tb("TxtArchVerdict").Text = "";
        Ctl<Border>("BrdArchVerdict").Background = Brush.Parse("#FFEFEFEF");
    }

    private void ArchStageSet(int stage, int state, string text) => SetStage(_archStages, stage, state, text);
    private void ArchStageHead(string text) => Tb("TxtArchStageHead").Text = text;
    private void ArchStatus(string text) => Tb("TxtArchStatus").Text = text;

    private void ArchVerdict(string text, string color)
    {
        // Failed archive runs get the stopped prefix in front of the verdict text.
        Tb("TxtArchVerdict").Text = (_archRunFailed ? "Остановлено: " : "") + text;
        Tb("TxtArchVerdict").Foreground = Brush.Parse(color);
    }

    // ---- вердикт прогона ----
    private void SetVerdict(string text, string background)
    {
        Tb("TxtVerdict").Text = text;
        Ctl<Border>("BrdVerdict").Background = Brush.Parse(background);
    }

    private void VerdictRunning() => SetVerdict("Выполняется…", "#FFEFEFEF");
    private void VerdictBad() => SetVerdict("ВСЁ ПЛОХО", VerdictBadColor);
    private void VerdictFromOutcome(bool withRemarks) =>
        SetVerdict(withRemarks ? "Завершено с замечаниями" : "ВСЁ ХОРОШО", withRemarks ? VerdictWarnColor : "#FFD8F0DA");

    private void UpdateStageMark()
    {
        var head = Tb("TxtStageHead");
        head.Foreground = Brush.Parse(_orderRunFailed ? ZendetroBadColor : "#FF1A1A1A");
        // The prefix is added only once, so repeated calls after a failure do not stack it.
        if (_orderRunFailed && !(head.Text ?? "").StartsWith("Остановлено:", StringComparison.Ordinal))
            head.Text = "Остановлено: " + head.Text;
    }

    // ---- занятость: одна операция за раз ----
    private bool TryEnterBusy(string what)
    {
        // While another operation runs, the request is refused with a warning and a status
        // message, and nothing else changes.
        if (_busy)
        {
            Logger.Warn($"Сейчас выполняется «{_busyWhat}» — дождитесь окончания.");
            SetStatus($"Занято: {_busyWhat}.");
            return false;
        }
        _busy = true;
        _busyWhat = what;
        _runStopping = false;
        // Each operation gets a fresh source, and the previous one is disposed, so an earlier
        // cancel does not carry over.
        _runCts?.Dispose();
        _runCts = new CancellationTokenSource();
        foreach (var n in BusyButtons) Btn(n).IsEnabled = false;
        return true;
    }

    private void ExitBusy()
    {
        _busy = false;
        _busyWhat = "";
        _runStopping = false;
        _runCts?.Dispose();
        _runCts = null!;
        foreach (var n in BusyButtons)
            Btn(n).IsEnabled = !GateButtons.Contains(n) || LicenseOpen();
    }

    /// <summary>
    /// Outside an operation this returns CancellationToken.None, which never cancels.
    /// </summary>
    private CancellationToken RunToken() => _runCts?.Token ?? CancellationToken.None;

    private void SetupStopButtons()
    {
        foreach (var name in new[] { "BtnStopRun", "BtnArchStop", "BtnFbsStop" })
            Btn(name).Click += delegate
            {
                // Clicks while idle do nothing.
                if (!_busy || _runCts is null) return;
                // Повторное нажатие во время остановки ничего не добавляет.
                if (_runStopping) { Logger.Info("Остановка уже запрошена — жду завершения шага."); return; }
                _runStopping = true;
                _printPaused = false;
                Logger.Warn($"⛔ Остановка: «{_busyWhat}» — прерываю после текущего шага.");
                // Cancellation only signals the token; the run stops at the point where its own
                // code checks it.
                _runCts.Cancel();
            };
    }

    // ---- вкладки ----
    private void SetupNavTabs()
    {
        var tabs = Ctl<TabControl>("NavTabs");
        tabs.SelectionChanged += async delegate (object? _, SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from selectors nested inside the tabs, so only
            // events raised by the tab control itself are handled.
            if (!ReferenceEquals(e.Source, tabs)) return;
            try
            {
                // Entering the FBS tab syncs only if the last sync is older than
                // FbsEnterSyncCooldown; errors go to the crash log only.
                if (ReferenceEquals(tabs.SelectedItem, Ctl<TabItem>("TabFbs"))
                    && DateTime.Now - _fbsLastSync > FbsEnterSyncCooldown)
                    await FbsSyncAsync(false);
            }
            catch (Exception ex) { CrashLog.Write("SetupNavTabs", ex); }
        };
    }

    // Двойной щелчок по строке товара переходит к нему в заказе (коды строки архива показывает выбор строки).
    private void SetupRowCardClicks()
    {
        Dg("GoodsGrid").DoubleTapped += delegate
        {
            // Nothing happens unless a GoodsItem is selected; OrderGrid selects that same object,
            // which works only if its items contain this instance.
            if (Dg("GoodsGrid").SelectedItem is not Models.GoodsItem g) return;
            Ctl<TabControl>("NavTabs").SelectedItem = Ctl<TabItem>("TabOrder");
            Dg("OrderGrid").SelectedItem = g;
            Dg("OrderGrid").ScrollIntoView(g, null);
        };
    }

    // Вставка из буфера/сканера в поле КИЗ: сепараторы GS приводятся к одной форме.
    private void AttachPasteHandlers()
    {
        // Registered for the tunnel phase, so it runs before the TextBox's own paste handling.
        foreach (var name in new[] { "TxtPrintCodes" })
            Txt(name).AddHandler(TextBox.PastingFromClipboardEvent, async (object? s, Avalonia.Interactivity.RoutedEventArgs e) =>
            {
                if (s is not TextBox tb || Clipboard is null) return;
                // До await: иначе TextBox вставит текст сам, и он окажется в поле дважды.
                e.Handled = true;
                try
                {
                    var text = await Clipboard.GetTextAsync();
                    if (string.IsNullOrEmpty(text)) return;
                    // Carriage returns are removed, the text is split on line feeds, and each line
                    // is normalized with the scanner settings before the lines are joined again.
                    var lines = text.Replace("\r", "").Split('\n').Select(l => CisCode.NormalizeScanned(l, _settings.ScannedGsCut, _settings.ScannedGsSegments));
                    var ins = string.Join(Environment.NewLine, lines);
                    // The caret is clamped to the text length, and the paste is inserted at the
                    // caret without replacing any selected text.
                    int at = Math.Min(tb.CaretIndex, (tb.Text ?? "").Length);
                    tb.Text = (tb.Text ?? "").Insert(at, ins);
                    tb.CaretIndex = at + ins.Length;
                }
                catch (Exception ex) { Logger.Err("Вставка кодов: " + ex.Message); CrashLog.Write("AttachPasteHandlers", ex); }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    // ---- закрытие окна ----
    private bool _closeConfirmed;

    /// <summary>
    /// As an async void event handler it cannot make closing wait, so closing is cancelled before
    /// the dialog is awaited.
    /// </summary>
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only operations listed in PowerOffUnsafe ask first; _closeConfirmed lets the repeated
        // Close call skip the question and go straight on to saving.
        if (_busy && PowerOffUnsafe.Contains(_busyWhat) && !_closeConfirmed)
        {
            e.Cancel = true;
            try
            {
                bool yes = await ConfirmDialog.Ask(this, "Идёт операция",
                    $"Сейчас выполняется «{_busyWhat}». Закрыть программу всё равно?", "Закрыть", "Остаться");
                if (!yes) return;
                _closeConfirmed = true;
                // Cancels the run, then calls Close, which raises this handler again.
                _runCts?.Cancel();
                Close();
            }
            catch (Exception ex) { Logger.Err("Закрытие окна: " + ex.Message); CrashLog.Write("OnWindowClosing", ex); }
            return;
        }
        // A failed settings save only logs a warning; the window still closes.
        try { AppData.Save(_settings); } catch (Exception ex) { Logger.Warn("Настройки при выходе не сохранены: " + ex.Message); }
        _fbsTimer?.Stop();
        _licTimer?.Stop();
        // Очередь удалённого журнала отправляется при выходе (не дольше 3 с).
        try { Task.Run(() => LogUploader.FlushAsync()).Wait(TimeSpan.FromSeconds(3)); } catch { }
    }
}
