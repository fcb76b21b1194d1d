/*
 * Runs the whole batch cycle for the checked goods in three stages: ordering codes, printing
 * labels or exporting them, and introducing them into circulation. Each order line gets its own
 * order, and the codes it returns are archived and collected as an IntroduceGroup. After all
 * orders succeed, a utilisation report is sent and a status gate keeps only codes confirmed as
 * applied. Set codes are paired with codes of their composition and printed with them. A shared
 * busy state and a run cancellation token cover every stage, and the per-run printed-code list
 * feeds the Excel export.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik
{
public partial class MainWindow : Window
{
    // ═══════ ВЫПОЛНЕНИЕ: все заказы разом, печать, ввод в оборот ═══════
    private async Task RunBatchAsync()
    {
        // UI values are written into _settings first, so every check below and the whole run read
        // what the operator currently sees.
        SaveSettingsFromUi(); ApplyOrderTogglesFromUi();
        if (_settings.ManualOnly)
        {
            Logger.Warn("Заказ КМ: включён «Только ручной режим» — заказ запрещён, запуск не начинаю.");
            SetStatus("Только ручной режим: заказ КМ запрещён — работайте готовыми кодами."); return;
        }
        // Only goods that are both selected and not hidden take part, so a hidden row stays out of
        // the batch even if it is still checked.
        var picked = _settings.Goods.Where(g => g.Selected && !g.Hidden).ToList();
        if (picked.Count == 0) { Logger.Warn("Отметьте хотя бы один товар в таблице."); SetStatus("Ничего не отмечено."); return; }
        var noQty = picked.Where(g => g.Quantity <= 0).ToList();
        if (noQty.Count > 0) { Logger.Warn("У товаров не указано количество: " + string.Join(", ", noQty.Select(x => x.Gtin))); SetStatus("Укажите количество КМ."); return; }
        // A printer is required only for real printing; "no print" and "PDF only" modes never
        // touch it.
        if (!_settings.OrderNoPrint && !_settings.OrderPrintPdf && string.IsNullOrWhiteSpace(_settings.PrinterName)) { Logger.Warn("Принтер не выбран — настройте на вкладке «Настройки»."); SetStatus("Принтер не выбран."); return; }
        if (_settings.OrderPrintPause && (_settings.OrderPrintPdf || _settings.OrderNoPrint))
            Logger.Info("«Печать по товарам» включена, но стоит «" + (_settings.OrderNoPrint ? "Заказ без печати" : "Только PDF") + "»: пауз не будет — бумага не выходит.");

        // Наборы: разворачиваем в отдельные строки заказа — каждая позиция
        // состава — ОТДЕЛЬНЫЙ код. Состав заказываем отдельной строкой с gtin
        // ВНУТРИ набора. Расчёт числа КМ — из ОДНОГО места (OrderExpander.Expand).
        var orderTasks = new List<(GoodsItem goods, OrderExpander.OrderLine line, string name)>();
        // Each picked item expands into one or more order lines, each named by OrderLineName, and
        // every line becomes a separate order below.
        foreach (var g in picked)
            foreach (var line in OrderExpander.Expand(g, g.Quantity))
                orderTasks.Add((g, line, OrderLineName(g, line)));
        // Counts only the composition lines that the expansion added, so plain goods give zero and
        // the set log block is skipped.
        int packCount = orderTasks.Count(t => t.line.Role == OrderExpander.RoleComponent);
        if (packCount > 0)
        {
            Logger.Info($"Наборы: разворачиваю состав — позиций заказа {orderTasks.Count} " +
                        $"(добавлено {packCount} строк состава — это ОТДЕЛЬНЫЕ коды на единицы ВНУТРИ набора)");
            foreach (var t in orderTasks.Where(x => x.line.Role == OrderExpander.RoleComponent && !string.IsNullOrEmpty(x.line.SourceNote)))
                Logger.Info("  состав: " + t.line.SourceNote);
        }
        // The total is the sum of line quantities, so two lines of 3 and 5 give 8. This number
        // drives the balance check and the status messages.
        int totalCodes = orderTasks.Sum(t => t.line.Quantity);

        var prodDate = ProductionDate();
        var runId = Guid.NewGuid().ToString("N"); // сквозной номер прогона
        Logger.Info($"▶ Пакет: товаров {picked.Count}, КМ всего {totalCodes}, дата производства {RuDate(prodDate)}, прогон {runId[..8]}");

        // The guards run in this order and each one ends the run on failure. TryEnterBusy comes
        // last, so an early return here never leaves the window marked busy.
        if (!EnsureSignatureBeforeOrder()) return;
        if (!await EnsureZendetroServicesBeforeOrderAsync()) return;
        if (!await CheckZendetroBalanceBeforeOrderAsync(totalCodes, "заказ")) return;
        if (!TryEnterBusy("пакетный цикл")) return;
        // This token is checked in the order loop and passed to every network wait, the status
        // gate, the pause and the introduction stage.
        var ct = RunToken();
        VerdictRunning();
        StageSetup("Заказ КМ в СУЗ",
                   _settings.OrderNoPrint ? "Без печати (Excel)" : "Печать ярлыков",
                   "Ввод в оборот");
        StageHead($"Пакет: {picked.Count} товар(ов), {totalCodes} КМ, производство {RuDate(prodDate)}");

        // Groups collect successfully ordered codes; they are later filtered by the gate and
        // reused for printing, pairing and introduction.
        var groups = new List<IntroduceGroup>();
        try
        {
            // The client is created once and kept in the field, so later runs reuse it.
            if (_suz == null) _suz = new SuzClient();
            StageSet(0, 1);

            // done counts only successful lines; it feeds the "n/total" progress text.
            int done = 0;
            bool cancelled = false;
            var orderFailed = new List<string>(); // позиции, по которым заказ НЕ удался — без них нельзя идти в печать:
            // их коды не дошли бы до печати, архива и оборота
            foreach (var (g, line, name) in orderTasks)
            {
                // Cancellation is checked before each order, so an order already sent finishes its
                // own steps before the loop stops.
                if (ct.IsCancellationRequested) { cancelled = true; break; }
                // Поиск строки по gtin может дать null, если список товаров изменился за время цикла;
                // тогда GoodsItem создаётся минимальным.
                var lineGoods = line.Role == OrderExpander.RoleComponent
                    ? _settings.Goods.FirstOrDefault(x => SetDocResolver.Normalize(x.Gtin) == line.Gtin)
                      ?? new GoodsItem { Gtin = line.Gtin, Name = name }
                    : g;
                try
                {
                    // Each request carries exactly one product, so a failure affects only that
                    // line and its own order id.
                    var req = new OrderRequest
                    {
                        ProductGroup = _settings.ProductGroup,
                        Attributes = new OrderAttributes { ContactPerson = _settings.ContactPerson },
                        Products = new List<OrderProduct>
                        {
                            new OrderProduct { Gtin = line.Gtin, Quantity = line.Quantity, CisType = line.CisType }
                        }
                    };
                    StageSet(0, 1, $"{done + 1}/{orderTasks.Count}: {name} × {line.Quantity} — отправляю заказ…");
                    SetStatus($"Заказ КМ: {done + 1}/{orderTasks.Count}…");
                    // The order is recorded in history as CREATED right after creation, before any
                    // codes arrive.
                    var created = await _suz!.CreateOrderAsync(_settings, req, ct);
                    HistoryStore.Add("ORDER", line.Gtin, name, line.Quantity, created.OrderId,
                        null, null, null, "CREATED",
                        line.SourceNote.Length > 0 ? line.SourceNote : null);
                    StageSet(0, 1, $"{done + 1}/{orderTasks.Count}: {name} — жду буфер…");
                    // Waits until the order buffer has the requested number of codes, reporting
                    // buffer status and available count on each poll.
                    await _suz.WaitForBufferAsync(_settings, created.OrderId, line.Quantity,
                        t => StageSet(0, 1, $"{done + 1}/{orderTasks.Count}: {name} — буфер {t.BufferStatus}, доступно {t.AvailableCodes}/{line.Quantity}"), 150, ct);
                    StageSet(0, 1, $"{done + 1}/{orderTasks.Count}: {name} — забираю коды…");
                    // Codes are fetched only after the buffer wait, then logged as EMITTED and
                    // saved to the order archive with the run id. They are archived before any
                    // later stage can fail.
                    var codes = await _suz.GetCodesAsync(_settings, created.OrderId, line.Gtin, line.Quantity, ct);
                    HistoryStore.Add("CODES", line.Gtin, name, codes.Codes.Count, created.OrderId, codes.BlockId,
                        null, null, "EMITTED", line.SourceNote.Length > 0 ? line.SourceNote : null);
                    OrderArchiveStore.Save(created.OrderId, codes.BlockId, line.Gtin, name,
                        codes.Codes.Count, "EMITTED", codes.Codes.ToList(), runId, OrderArchiveStore.SourceOrder);
                    // Для GTIN-2 (состав) OwnerSetGtin = gtin набора.
                    groups.Add(new IntroduceGroup(lineGoods, name, codes.Codes.ToList(),
                        line.Role == OrderExpander.RoleComponent ? g.Gtin : "", created.OrderId));
                    Logger.Ok(line.Role == OrderExpander.RoleComponent
                        ? $"  {name}: заказ {created.OrderId}, кодов {codes.Codes.Count} — СОСТАВ набора {g.Gtin}"
                        : $"  {name}: заказ {created.OrderId}, кодов {codes.Codes.Count}");
                    done++;
                }
                catch (OperationCanceledException) { cancelled = true; break; }
                catch (Exception ex)
                {
                    // Only the message is logged; the failed line is remembered and the loop moves
                    // on to the next line.
                    Logger.Err("  " + name + ": " + ex.Message);
                    // Не удалось заказать эту позицию. Другие позиции продолжают;
                    // проверку «заказ не удался» мы выполняем после обхода всех позиций.
                    orderFailed.Add(name + " (" + line.Gtin + ")");
                    continue;
                }
            }

            // Codes already ordered stay in the archive; nothing is printed or introduced after a
            // cancellation in the order loop.
            if (cancelled)
            {
                StageSet(0, 3, "прервано оператором");
                StageHead("Прервано: заказ остановлен");
                SetStatus(groups.Count > 0
                    ? $"Прервано оператором. Успели: товаров {groups.Count}, кодов {groups.Sum(x => x.Codes.Count)} — они в архиве."
                    : "Прервано оператором до первого заказа.");
                VerdictBad();
                Logger.Warn("⛔ Пакетный цикл прерван оператором.");
                return;
            }
            if (orderFailed.Count > 0)
            {
                // ВАЖНО: не печатаем и не вводим ничего дальше, если хотя бы одна
                // позиция не дошла до заказа — иначе заказанные КМ уйдут в архив и
                // на склад, а этой позиции в печати и в обороте не будет.
                StageSet(0, 3, $"заказ не удался у {orderFailed.Count} позиций");
                StageHead("ОСТАНОВЛЕНО: заказ КМ не удался");
                SetStatus($"Стоп: заказ КМ не удался у {orderFailed.Count} позиций " +
                          $"({string.Join(", ", orderFailed)}). Печать и ввод в оборот НЕ выполнялись." +
                          (groups.Count > 0 ? $" Успели выпустить: товаров {groups.Count}, кодов {groups.Sum(x => x.Codes.Count)} — они в архиве." : ""));
                Logger.Err($"⛔ Цикл остановлен на этапе заказа: не удалось заказать {orderFailed.Count} позиций " +
                           $"({string.Join(", ", orderFailed)}). Печать и ввод в оборот не выполнялись." +
                           (groups.Count > 0 ? $" Успели: товаров {groups.Count}, кодов {groups.Sum(x => x.Codes.Count)} — в архиве." : ""));
                VerdictBad();
                return;
            }
            // Reached only when the loop added no group although nothing failed or was cancelled,
            // which happens when the expansion gave no order lines.
            if (groups.Count == 0)
            {
                StageSet(0, 3, "ни одного заказа не удалось выполнить");
                StageHead("Остановлено на этапе заказа");
                SetStatus("Заказ КМ не удался — см. журнал."); VerdictBad(); return;
            }

            int gotCodes = groups.Sum(x => x.Codes.Count);
            StageSet(0, 2, $"товаров {groups.Count}, кодов {gotCodes}");

            // ═══ ГЕЙТ СТАТУСОВ: печатаем только коды в статусе «Нанесён» ═══
            // Опрашиваем cises/info и печатаем только подтверждённые, остальные — в архив.
            if (_trueApi == null) _trueApi = new TrueApiClient();
            // The utilisation report covers all codes of the run in one request, and the gate then
            // waits on the same list.
            var all = groups.SelectMany(g => g.Codes).ToList();
            // Отчёт о нанесении по выпущенным КМ: без него «Нанесён» не наступит.
            await _suz.SendUtilisationAsync(_settings, new UtilisationRequest { ProductGroup = _settings.ProductGroup, Sntins = all }, ct);
            StageSet(0, 1, "жду «Нанесён» по кодам (cises/info)…");
            SetStatus("Гейт статусов: жду «Нанесён»…");
            var gate = await CirculationService.WaitAppliedAsync(_trueApi, _settings, all,
                t => { StageSet(0, 1, t); SetStatus("Гейт: " + t); }, ct);

            // Фактический статус КМ — в архив заказа.
            var ownerByCi = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var g in groups)
                if (!string.IsNullOrEmpty(g.SuOrderId))
                    foreach (var c in g.Codes)
                    {
                        var k = CisCode.ShortCi(c);
                        if (k.Length > 0 && !ownerByCi.ContainsKey(k)) ownerByCi[k] = g.SuOrderId;
                    }
            CirculationService.WriteArchiveStatusesFromZendetro(gate.StatusByCi, ownerByCi);

            if (gate.Stuck.Count > 0)
                Logger.Warn($"Гейт до печати: «Нанесён» не получен у {gate.Stuck.Count} КМ — " +
                            "они не печатаются и не вводятся; лежат в архиве.");
            // If no code became ready, the run stops before printing. The archive list is
            // refreshed so the statuses just written become visible.
            if (gate.Ready.Count == 0)
            {
                StageSet(0, 3, $"«Нанесён» не получен ни у одного КМ ({gotCodes})");
                StageHead("ОСТАНОВЛЕНО: коды не дошли до «Нанесён»");
                SetStatus($"Стоп: ни один из {gotCodes} КМ не стал «Нанесён» за 20 мин. " +
                          "Печать и ввод НЕ выполнялись — коды в архиве.");
                VerdictBad();
                RefreshArchiveList();
                return;
            }

            // В печать/оборот идут только «Нанесённые».
            var readySet = new HashSet<string>(
                gate.Ready.Select(CisCode.ShortCi).Where(k => k.Length > 0), StringComparer.Ordinal);
            // Groups are rebuilt with only ready codes, and empty groups are dropped. For example,
            // a group with codes A, B and C where only A and C are ready keeps A and C, and a
            // group with no ready code disappears.
            groups = groups
                .Select(g => g with { Codes = g.Codes.Where(c => readySet.Contains(CisCode.ShortCi(c))).ToList() })
                .Where(g => g.Codes.Count > 0).ToList();
            gotCodes = groups.Sum(x => x.Codes.Count);
            StageSet(0, 2, $"готовы к печати {gotCodes}" +
                           (gate.Stuck.Count > 0 ? $", ждут {gate.Stuck.Count}" : ""));

            // ═══ ПЕЧАТЬ (этап 2 цикла): ярлык на каждую КМ и КАЖДУЮ единицу
            //     состава набора ═══
            StageSet(1, 1);
            // The layout is built once and passed to every label print call and to the PDF copy.
            var L = BuildLayout();
            bool noPrint = _settings.OrderNoPrint;
            bool printPdf = !noPrint && _settings.OrderPrintPdf;
            // «Печатать по товарам»: после КАЖДОГО товара — пауза до «Продолжить».
            // Имеет смысл только для реальной печати: в «Только PDF» и
            // «Заказ без печати» паузы пропускаем.
            bool pauseBetweenGoods = _settings.OrderPrintPause && !printPdf && !noPrint;

            // printed counts every code handled, including composition codes, so it can exceed
            // gotCodes. twoLabels doubles the paper but not this count.
            var printed = 0;
            // PDF-режим: в ОДИН файл на прогон копим ВСЕ страницы.
            int pdfFailed = 0;
            // Отдельная копия ТОГО ЖЕ набора страниц — если при обычной печати
            // включена опция «Сохранить печатную версию в PDF».
            var pdfPages = printPdf ? new List<LabelPdfService.LabelPage>(gotCodes) : null;
            var copyPages = !noPrint && _settings.OrderSavePdf ? new List<LabelPdfService.LabelPage>(gotCodes) : null;
            bool twoLabels = _settings.OrderTwoLabels;   // два одинаковых ярлыка на вещь
            bool noBarcode = _settings.OrderNoBarcode;
            // The list is cleared so it holds only this run's rows. It feeds the Excel export and
            // the count in the cancellation message.
            _lastPrintedKiz.Clear();
            // карточки WB прогона из локальной базы; строки — каждой позиции по её артикулу
            var batchCards = WbCardStore.All();
            // Состав набора: КМ → (gtin SKU, название товара).
            var compInfo = new Dictionary<string, (string gtin, string name)>(StringComparer.Ordinal);
            // Maps each composition code's short key to its component GTIN and name, for labelling
            // nested codes during printing.
            foreach (var gc in groups.Where(x => x.OwnerSetGtin.Length > 0))
                foreach (var ci in gc.Codes)
                    compInfo[CisCode.ShortCi(ci)] = (gc.Goods.Gtin, gc.Name);

            // ═══ Агрегирование: КМ набора сопоставляем с КМ его состава
            //     (SetAggregator.Pair) из пула КМ товаров, не являющихся наборами ═══
            Dictionary<string, List<string>> setNested = new Dictionary<string, List<string>>(StringComparer.Ordinal); // KM набора → KM его состава
            HashSet<string> allSetCodes = new HashSet<string>(StringComparer.Ordinal);                                      // КМ наборов
            var codesByGtin = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Builds the pool of free codes per normalized GTIN from every non-set group,
            // component groups included. Groups with an empty GTIN are skipped.
            foreach (var g in groups.Where(x => !x.Goods.IsSet))
            {
                var gtin = SetDocResolver.Normalize(g.Goods.Gtin);
                if (gtin.Length == 0) continue;
                if (!codesByGtin.TryGetValue(gtin, out var bag)) codesByGtin[gtin] = bag = new List<string>();
                bag.AddRange(g.Codes);
            }
            // Only top-level sets with a known composition are paired. Sets sharing the same
            // composition string are grouped, so their codes are paired from one pool.
            var setGroups = groups
                .Where(x => x.OwnerSetGtin.Length == 0 && x.Goods.IsSet && x.Goods.HasSetComposition)
                .GroupBy(x => x.Goods.SetComposition, StringComparer.Ordinal);
            foreach (var sg in setGroups)
            {
                var setCodes = sg.SelectMany(x => x.Codes).ToList();
                foreach (var n in setCodes) allSetCodes.Add(n);
                foreach (var pair in SetAggregator.Pair(sg.Key, setCodes, codesByGtin))
                {
                    // Each set code keeps the list of composition codes paired with it; the print
                    // loop looks it up by the full set code.
                    setNested[pair.SetCode] = pair.Nested;
                    // Сопоставленные КМ состава убираем из общего пула свободных КМ,
                    // чтобы их не сопоставили повторно.
                    foreach (var (cg, _) in OrderExpander.CompositionWithQty(sg.Key))
                        if (codesByGtin.TryGetValue(cg, out var bag)) foreach (var n in pair.Nested.Where(bag.Contains).ToList()) bag.Remove(n);
                }
            }
            // Печать. У наборов: каждая КМ набора + КАЖДАЯ единица состава ОТДЕЛЬНО.
            int grpIndex = 0;
            // Print loop: each group's codes in order, with each paired set code followed at once
            // by its composition codes.
            foreach (var grp in groups)
            {
                grpIndex++;
                // Component groups are skipped when their set is also in this run and some set
                // codes exist, because their codes are printed nested under the set codes instead.
                if (grp.OwnerSetGtin.Length > 0 && allSetCodes.Count > 0
                    && groups.Any(x => x.OwnerSetGtin.Length == 0 && x.Goods.Gtin == grp.OwnerSetGtin)) continue;
                string wbArticle = (grp.Goods.WbArticle ?? "").Trim();
                // The card is looked up by the trimmed article. Without an article or a card, the
                // group name is used and color and size stay empty.
                WbCard? wbCard = wbArticle.Length > 0 && batchCards.TryGetValue(wbArticle, out var foundCard) ? foundCard : null;
                string nm = wbCard != null && wbCard.Title.Length > 0 ? wbCard.Title : grp.Name;
                string cm = wbCard?.Color ?? "";
                for (int k = 0; k < grp.Codes.Count; k++)
                {
                    // With noBarcode the barcode is empty, so the size lookup receives an empty
                    // string as well.
                    string bc = noBarcode ? "" : LabelBarcodeFor(grp.Goods.Gtin, "");
                    string sz = wbCard?.SizeFor(bc) ?? "";
                    // A PDF page is queued only in PDF mode, where pdfPages is not null. The label
                    // number is the code's position within its group.
                    pdfPages?.Add(new LabelPdfService.LabelPage(grp.Codes[k], nm, (k + 1).ToString(), "", bc, wbArticle, cm, sz, ""));
                    if (!noPrint && !printPdf)
                    {
                        // Physical printing happens only in normal print mode, once or twice per
                        // code depending on twoLabels.
                        int cnt = twoLabels ? 2 : 1;
                        for (int j = 0; j < cnt; j++)
                            LabelPrintService.PrintLabel(_settings.PrinterName, grp.Codes[k], nm, (k + 1).ToString(), "", L, bc, wbArticle, cm, sz, "");
                        copyPages?.Add(new LabelPdfService.LabelPage(grp.Codes[k], nm, (k + 1).ToString(), "", bc, wbArticle, cm, sz, ""));
                    }
                    // An export row is added in every mode, stamped with the current local time
                    // and a mode label.
                    _lastPrintedKiz.Add(new KizExportRow(grp.Codes[k], grp.Goods.Gtin, nm, bc, "", "",
                        DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
                        noPrint ? "Заказ без печати" : printPdf ? "Заказ → PDF" : "Заказ → печать"));
                    printed++;
                    // Composition codes get the set code's index, no barcode or size, and a fixed
                    // note text. Their GTIN and name come from compInfo, or fall back to an empty
                    // GTIN and the set's name.
                    if (setNested.TryGetValue(grp.Codes[k], out var comp))
                        foreach (var cc in comp)
                        {
                            var compShortCi = CisCode.ShortCi(cc);
                            var (cgtin, compName) = compInfo.TryGetValue(compShortCi, out var compInfoEntry) ? compInfoEntry : ("", nm);
                            string cname = compName.Length > 0 ? compName : nm;
                            pdfPages?.Add(new LabelPdfService.LabelPage(cc, cname, (k + 1).ToString(), "", "", wbArticle, cm, "", "в привязке не участвует"));
                            if (!noPrint && !printPdf)
                            {
                                int cnt = twoLabels ? 2 : 1;
                                for (int j = 0; j < cnt; j++)
                                    LabelPrintService.PrintLabel(_settings.PrinterName, cc, cname, (k + 1).ToString(), "", L, "", wbArticle, cm, "", "в привязке не участвует");
                                copyPages?.Add(new LabelPdfService.LabelPage(cc, cname, (k + 1).ToString(), "", "", wbArticle, cm, "", "в привязке не участвует"));
                            }
                            _lastPrintedKiz.Add(new KizExportRow(cc, cgtin, cname, "", "", "",
                                DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
                                noPrint ? "Заказ без печати (состав)" : printPdf ? "Заказ → PDF (состав)" : "Заказ → печать (состав)"));
                            // History gets one PRINT entry per composition code with quantity 1.
                            // The group-level entry below counts only the group's own codes.
                            HistoryStore.Add("PRINT", cgtin, cname, 1, null, null, null, null,
                                noPrint ? "EXPORTED" : printPdf ? "PRINTED-PDF" : "PRINTED");
                            printed++;
                        }
                    StageSet(1, 1, noPrint ? $"{nm}: код {k + 1}/{grp.Codes.Count}" : $"{nm}: ярлык {k + 1}/{grp.Codes.Count}");
                    SetStatus(noPrint
                        ? $"Без печати: {printed}/{gotCodes}…"
                        : $"{(printPdf ? "Только PDF" : "Печать ярлыков")}: {printed}/{gotCodes}…");
                }
                HistoryStore.Add("PRINT", grp.Goods.Gtin, nm, grp.Codes.Count, null, null, null, null,
                    noPrint ? "EXPORTED" : printPdf ? "PRINTED-PDF" : "PRINTED");

                // Пауза «Печатать по товарам» — между товарами (не перед первым
                // и не после последнего).
                if (pauseBetweenGoods && grpIndex < groups.Count)
                {
                    StageSet(1, 1, $"отпечатан «" + nm + "» — пауза, жду «Продолжить»");
                    // A stop during this pause throws OperationCanceledException, which is handled
                    // by the catch at the end of this method.
                    await AwaitPrintPauseAsync(nm, ct);
                }
            }

            // Обычная печать + «Сохранить печатную версию в PDF» — отдельная
            // копия набора страниц.
            if (copyPages != null) SaveRunPdfCopy(copyPages, L, "заказ");
            // Автовыгрузка Excel всех кодов прогона в папку из «Настроек».
            if (_settings.OrderSaveXlsx)
                AutoSaveKizXlsx("заказ", _lastPrintedKiz.ToList());

            // Режим «Только PDF»: один файл на прогон; неудача сохранения
            // отражается в вердикте.
            if (printPdf)
            {
                // A null result from the PDF save marks failure; it changes the stage text and
                // makes the final verdict carry remarks.
                if (await SavePdfBatchAsync(pdfPages, "Этикетки в PDF") == null) pdfFailed = 1;
            }

            StageSet(1, 2, noPrint
                ? $"без печати — кодов {printed} (выгрузка Excel)"
                : printPdf
                    ? (pdfFailed == 0 ? $"ярлыков в файле {printed}" : "PDF не сохранён — см. журнал")
                    : $"ярлыков отправлено {printed}");

            // Отметки «Заказ» снимаем и количество обнуляем.
            foreach (var g in groups) g.Goods.Selected = false;
            // Selection and quantities are cleared and saved before introduction, so these goods
            // are already reset even if stage 3 fails or throws.
            CatalogStore.ClearQuantities(groups.Select(x => x.Goods));
            AppData.Save(_settings);
            RefreshOrderGrid();
            Logger.Info("Отметки «Заказ» сняты, количество очищено после " +
                        (noPrint ? "заказа без печати" : "печати") + $" ({groups.Count} товар(ов)).");

            // ═══ ЭТАП 3: ввод в оборот ═══
            StageSet(2, 1);
            // Introduction gets only gate-filtered groups and returns an outcome string, which the
            // branches below map to stage, heading and status text.
            string introduceOutcome = await IntroduceWithSetsAsync(groups, prodDate, t => { StageSet(2, 1, t); SetStatus("Ввод в оборот: " + t); }, ct);
            if (introduceOutcome == "ACCEPTED") StageSet(2, 2, "документ принят — КМ в обороте");
            else if (introduceOutcome == "SETS_SENT") StageSet(2, 2, "наборы отправлены на сборку — ЧЗ переведёт их в оборот");
            else if (introduceOutcome == "SETS_UNCONFIRMED") StageSet(2, 3, "набор отправлен, но в оборот НЕ перешёл — проверьте статус кодов");
            else if (introduceOutcome == "ERROR") StageSet(2, 3, "документ с ошибкой — см. журнал");
            else StageSet(2, 3, "статус не подтверждён — проверьте в кабинете позже");

            StageHead(introduceOutcome == "ACCEPTED" ? "Готово: КМ в обороте ✓"
                : introduceOutcome == "SETS_SENT"    ? "Наборы отправлены на сборку — дождитесь обработки ЧЗ"
                : introduceOutcome == "SETS_UNCONFIRMED" ? "Набор НЕ введён в оборот — статус кодов «Нанесён»"
                : "Завершено с замечаниями");
            SetStatus(introduceOutcome == "ACCEPTED" ? $"Готово: {gotCodes} КМ {(noPrint ? "заказаны без печати" : "напечатаны")} и введены в оборот."
                : introduceOutcome == "SETS_SENT" ? $"Готово: {gotCodes} ярлыков напечатаны; наборы отправлены на сборку."
                : "Цикл завершён — статус ввода смотрите в журнале.");
            // Вердикт без замечаний — только при вводе в оборот или отправке
            // наборов на сборку и успешном PDF.
            VerdictFromOutcome((introduceOutcome != "ACCEPTED" && introduceOutcome != "SETS_SENT") || pdfFailed > 0);

            // На архив: чем ЗАКОНЧИЛСЯ цикл — «Введён» при принятом документе,
            // «Нанесён» при отправке наборов на сборку.
            if (introduceOutcome == "ACCEPTED" || introduceOutcome == "SETS_SENT")
            {
                // Every remaining code is written to the archive as INTRODUCED when the document
                // was accepted, or as APPLIED when sets were sent for assembly. Each code goes to
                // the first order that owns its key.
                var archByCi = new Dictionary<string, string>(StringComparer.Ordinal);
                var ownerOf = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var g in groups)
                    if (!string.IsNullOrEmpty(g.SuOrderId))
                        foreach (var c in g.Codes)
                        {
                            var k = CisCode.ShortCi(c);
                            if (k.Length == 0) continue;
                            if (!ownerOf.ContainsKey(k)) ownerOf[k] = g.SuOrderId;
                            archByCi[k] = introduceOutcome == "ACCEPTED" ? "INTRODUCED" : "APPLIED";
                        }
                CirculationService.WriteArchiveStatusesFromZendetro(archByCi, ownerOf);
            }
            RefreshArchiveList();
        }
        catch (OperationCanceledException)
        {
            // Оператор нажал «⛔ Остановить печать» на паузе между товарами.
            // Не логируем как СБОЙ: отмена — штатное действие.
            Logger.Warn("Пакетный цикл остановлен оператором (прерывание на паузе печати).");
            // Catches cancellations raised outside the order loop, such as a stop at the print
            // pause. Stage 2 is marked as interrupted, and labels already sent stay as they are.
            StageSet(1, 3, "прервано оператором");
            StageHead("Прервано: печать остановлена");
            SetStatus($"Прервано оператором. Успели напечатать: {_lastPrintedKiz.Count} ярлыков — уже отправленные на месте." );
            VerdictBad();
        }
        catch (Exception ex)
        {
            Logger.Err("Пакетный цикл: " + ex.Message);
            // The run failure flag is set before the stage mark is updated, so the mark can show
            // the failure.
            _orderRunFailed = true; UpdateStageMark();
            SetStatus("Ошибка — см. журнал.");
            VerdictBad();
        }
        finally { ExitBusy(); }
    }
}
}
