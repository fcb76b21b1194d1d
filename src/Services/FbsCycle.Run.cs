/*
 * Runs the FBS batch for the given tasks from code ordering to label printing. RunAsync sorts the
 * tasks into new work, codes resumed from an interrupted run and codes already present in WB. It
 * then orders codes from SUZ per GTIN group, sends utilisation reports, waits through
 * CirculationService for APPLIED, introduces the codes per GTIN, binds each code to its WB task
 * and passes the bound tasks to PrintAsync. Each step records its result in FbsLinkStore so that a
 * later run can continue from it. Errors inside a group or task are collected in problems rather
 * than ending the run, and cancellation is rethrown by every catch.
 */
using System.Text.Json;
using GalviVik.Api;
using GalviVik.Models;
using SkiaSharp;

namespace GalviVik.Services;

public static partial class FbsCycle
{
    // Этапы прогона — те же тексты, что на баннере вкладки FBS.
    public const string FbsMsgOrdering = "Заказываем КИЗ в Честном знаке";
    public const string FbsMsgApplied = "Проходим стадию Нанесён";
    public const string FbsMsgIntroducing = "Вводим КИЗ в оборот";
    public const string FbsMsgBinding = "Привязываем КИЗ к заказам в сборочном задании";
    public const string FbsMsgPrinting = "Печатаем КИЗ, ШК и стикер";
    public const string FbsMsgDone = "Все операции прошли успешно";

    /// <summary>
    /// Полный цикл по заданиям: без КИЗ — заказ в СУЗ (архив, источник FBS), отчёт о нанесении,
    /// ожидание «Нанесён», ввод в оборот; затем привязка КИЗ к заданиям в WB (sgtin) и печать
    /// КИЗ с ШК и стикера WB в порядке листа подбора. Задания со своим КИЗ заказ и оборот
    /// пропускают. Итог — последний отчёт: «Все операции прошли успешно» или последний пройденный этап с перечнем ошибок.
    /// </summary>
    public static async Task<RunProgress> RunAsync(AppSettings s, List<FbsCheck> tasks, Action<RunProgress> report,
        Func<string, Task> pause, CancellationToken ct)
    {
        // The latest report, returned at the end. Total always counts all tasks given, including
        // the ones skipped below.
        var last = new RunProgress { Total = tasks.Count };
        // Each report replaces last, so the value returned reflects the final stage and message.
        void Report(string stage, string msg, int done = 0)
        {
            last = new RunProgress { Stage = stage, Message = msg, Done = done, Total = tasks.Count };
            Logger.Info("FBS: " + msg);
            report(last);
        }
        var (token, _) = FbsPipeline.ResolveWbToken(s);
        if (token.Length == 0) throw new InvalidOperationException("Нет токена WB — задайте его в кабинете или в настройках.");
        var problems = new List<string>();
        var links = FbsLinkStore.ByOrderId();
        var toPrint = new List<FbsCheck>();
        var toBind = new List<FbsCheck>();
        var resumed = new List<FbsCheck>();
        var work = new List<FbsCheck>();
        foreach (var c in tasks)
        {
            // Продолжение прерванной партии — по отметкам привязок: напечатанные пропускаем,
            // привязанные только печатаем, заказанные берут свой прежний КИЗ.
            var link = s.FbsResumeInterrupted ? links.GetValueOrDefault(c.OrderId.ToString()) : null;
            // A saved link whose code differs from the task's current code, compared by short CI,
            // is ignored, and the task is handled as new.
            if (link is { Kiz.Length: > 0 } && c.HasKiz && CisCode.ShortCi(link.Kiz) != CisCode.ShortCi(c.Kiz)) link = null;
            // Tasks already printed leave the run entirely: they are neither bound nor printed
            // again.
            if (link?.Status == "printed") continue;
            // A task that already has a code in WB but also has a hand-typed code goes to work, so
            // the typed code is what gets bound.
            if (c.State == CheckState.AlreadyMarked && !c.KizManual)
            {
                // КИЗ уже стоит в WB: печать — с «печатью всех» или если прерванная партия его не допечатала.
                if (s.FbsPrintAll || link?.Status == "linked") toPrint.Add(c);
            }
            else if (!c.HasKiz && link is { Status: "ordered", Kiz.Length: > 0 }) { c.Kiz = link.Kiz; resumed.Add(c); }
            else work.Add(c);
        }

        var groups = FbsGroups.Build(work, out int noGtin);
        if (noGtin > 0) Logger.Warn($"FBS: заданий без GTIN и без КИЗ — {noGtin}, в работу не взяты.");
        // Tasks left out by grouping are logged: with 10 in work, 2 without GTIN and groups
        // holding 7, one task is not ready.
        if (work.Count - noGtin - groups.Sum(g => g.Count) is > 0 and var notReady)
            Logger.Warn($"FBS: заданий не готово к заказу КИЗ (сверка не сошлась) — {notReady}, в работу не взяты.");
        var goodsOf = new Dictionary<FbsCheck, GoodsItem?>();
        var suzOrderOf = new Dictionary<string, string>(StringComparer.Ordinal);   // короткий КИ → заказ СУЗ
        var toApply = new List<FbsCheck>();
        var suz = new SuzClient();
        // The run id marks every archive entry this run creates.
        var runId = "FBS-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        foreach (var g in groups)
        {
            // Goods are remembered per task for the introduce document and the label captions.
            foreach (var c in g.Checks) goodsOf[c] = g.Goods;
            // Own-code groups (no GTIN) are rejected unless that setting is on; when it is on,
            // they fall through to binding with their own codes.
            if (g.Kind == FbsGroupKind.OwnKiz && !s.FbsNoGtinOwnKiz)
            {
                problems.Add($"задания {g.OrderIds}: GTIN не определён, «свой КИЗ» выключен");
                continue;
            }
            if (g.Kind != FbsGroupKind.ToOrder) { toBind.AddRange(g.Checks); continue; }
            Report(FbsMsgOrdering, $"заказ {g.Count} КИЗ: {g.Name} ({g.Gtin})");
            try
            {
                var req = new OrderRequest
                {
                    ProductGroup = s.ProductGroup,
                    Attributes = new OrderAttributes { ContactPerson = s.ContactPerson },
                    Products = [new OrderProduct { Gtin = g.Gtin, Quantity = g.Count }],
                };
                var created = await suz.CreateOrderAsync(s, req, ct);
                // Waits until the SUZ buffer holds the requested codes, reporting buffer status on
                // each update.
                await suz.WaitForBufferAsync(s, created.OrderId, g.Count,
                    t => Report(FbsMsgOrdering, $"{g.Name}: буфер {t.BufferStatus}, доступно {t.AvailableCodes}/{g.Count}"), 150, ct);
                var codes = await suz.GetCodesAsync(s, created.OrderId, g.Gtin, g.Count, ct);
                OrderArchiveStore.Save(created.OrderId, codes.BlockId ?? "", g.Gtin, g.Name, codes.Codes.Count, "EMITTED",
                    codes.Codes.ToList(), runId, OrderArchiveStore.SourceFbs);
                if (codes.Codes.Count < g.Count) problems.Add($"{g.Name}: СУЗ выдал {codes.Codes.Count} КИЗ из {g.Count}");
                // Zip pairs tasks with codes in order and stops at the shorter list, so when SUZ
                // returns fewer codes the remaining tasks get no code and go no further in this
                // run.
                foreach (var (c, code) in g.Checks.Zip(codes.Codes))
                {
                    c.Kiz = code;
                    // Lets the archive status updates find the SUZ order of each code by its short
                    // CI.
                    suzOrderOf[CisCode.ShortCi(code)] = created.OrderId;
                    // Saved as ordered at once, so an interrupted run can reuse this code instead
                    // of ordering another.
                    FbsLinkStore.Save(new FbsLink { OrderId = c.OrderId.ToString(), Kiz = code, Status = "ordered" });
                    toApply.Add(c);
                }
                Logger.Ok($"FBS: {g.Name}: заказ СУЗ {created.OrderId}, КИЗ {codes.Codes.Count}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Err($"FBS: заказ КИЗ {g.Name}: {ex.Message}");
                problems.Add($"{g.Name}: КИЗ не заказаны ({ex.Message})");
            }
        }

        using var api = new TrueApiClient();
        var toIntroduce = new List<FbsCheck>();
        if (resumed.Count > 0)
        {
            // КИЗ прерванной партии: каждый продолжает со своего статуса в ЧЗ.
            var st = await CirculationService.ReadStatusesAsync(api, s, resumed.Select(c => CisCode.ShortCi(c.Kiz)).ToList(), null, ct);
            foreach (var c in resumed)
                switch (st.GetValueOrDefault(CisCode.ShortCi(c.Kiz))?.Status)
                {
                    case "EMITTED": toApply.Add(c); break;
                    case "APPLIED": toIntroduce.Add(c); break;
                    case "INTRODUCED": toBind.Add(c); break;
                    // This case also catches a null status, meaning ЧЗ did not answer about the
                    // code.
                    case var x: problems.Add($"задание {c.OrderId}: КИЗ в статусе «{x ?? "нет ответа ЧЗ"}»"); break;
                }
            var catalogue = CatalogStore.LoadGoods();
            // Resumed tasks belong to no group, so their goods are looked up in the catalogue by
            // GTIN; TryAdd keeps any entry already set.
            foreach (var c in resumed) goodsOf.TryAdd(c, catalogue.FirstOrDefault(x => x.Gtin == c.Gtin));
        }

        // Starts empty so that the introduce step can record statuses even when nothing needed a
        // utilisation report.
        var gate = new AppliedGate();
        if (toApply.Count > 0)
        {
            Report(FbsMsgApplied, $"отчёт о нанесении: КИЗ {toApply.Count}");
            // Only codes from reports SUZ accepted are waited on, so a rejected GTIN group never
            // reaches introduction.
            var sent = new List<string>();   // КИЗ, чей отчёт СУЗ принял
            // One utilisation report per GTIN read from the code itself.
            foreach (var byGtin in toApply.GroupBy(c => CisCode.Gtin(c.Kiz)))
            {
                try
                {
                    var rep = await suz.SendUtilisationAsync(s, new UtilisationRequest
                        { ProductGroup = s.ProductGroup, Sntins = byGtin.Select(c => c.Kiz).ToList() }, ct);
                    Logger.Info($"FBS: отчёт о нанесении {rep} ({byGtin.Key}, КИЗ {byGtin.Count()})");
                    sent.AddRange(byGtin.Select(c => c.Kiz));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Err("FBS: отчёт о нанесении: " + ex.Message);
                    problems.Add($"GTIN {byGtin.Key}: отчёт о нанесении не принят ({ex.Message})");
                }
            }
            gate = await CirculationService.WaitAppliedAsync(api, s, sent, t => Report(FbsMsgApplied, t), ct);
            // Archive entries are updated only for codes this run ordered; resumed codes have no
            // SUZ order in suzOrderOf and are skipped.
            CirculationService.WriteArchiveStatusesFromZendetro(gate.StatusByCi, suzOrderOf);
            var ready = gate.Ready.Select(CisCode.ShortCi).ToHashSet(StringComparer.Ordinal);
            // Matching is by short CI, so a task qualifies whatever form its code was stored in.
            toIntroduce.AddRange(toApply.Where(c => ready.Contains(CisCode.ShortCi(c.Kiz))));
            if (gate.Stuck.Count > 0) problems.Add($"не дошли до «Нанесён»: {gate.Stuck.Count} КИЗ");
        }

        foreach (var byGtin in toIntroduce.GroupBy(c => CisCode.Gtin(c.Kiz)))
        {
            // The first task in the group that has known goods supplies the name and the document
            // data.
            var goods = byGtin.Select(c => goodsOf.GetValueOrDefault(c)).FirstOrDefault(x => x != null);
            Report(FbsMsgIntroducing, $"ввод в оборот: {goods?.Name ?? byGtin.Key}, КИЗ {byGtin.Count()}");
            string err;
            // An empty string means accepted; an exception is turned into its message so that both
            // failures are reported the same way.
            try { err = await IntroduceAsync(api, s, goods, byGtin.Select(c => c.Kiz).ToList(), ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { err = ex.Message; }
            if (err.Length > 0)
            {
                Logger.Err($"FBS: ввод в оборот {byGtin.Key}: {err}");
                problems.Add($"GTIN {byGtin.Key}: не введены в оборот ({err})");
                continue;
            }
            // Marking the codes INTRODUCED and rewriting the archive moves a SUZ order forward
            // once all of its codes have reached that status.
            foreach (var c in byGtin) gate.StatusByCi[CisCode.ShortCi(c.Kiz)] = "INTRODUCED";
            CirculationService.WriteArchiveStatusesFromZendetro(gate.StatusByCi, suzOrderOf);
            toBind.AddRange(byGtin);
        }

        int bound = 0;
        foreach (var c in toBind)
        {
            ct.ThrowIfCancellationRequested();
            Report(FbsMsgBinding, $"задание {c.OrderId}: привязка КИЗ ({bound + 1}/{toBind.Count})", bound);
            // The link starts as linked and becomes error on failure; it is saved in both cases.
            var link = new FbsLink { OrderId = c.OrderId.ToString(), Kiz = c.Kiz, Status = "linked" };
            try
            {
                await WbFbs.SetSgtinAsync(token, c.OrderId, [c.Kiz]);
                var meta = await WbFbs.GetMetaSgtinAsync(token, c.OrderId);
                // The binding counts only if WB lists the code for the task when read back,
                // compared by short CI.
                if (!meta.Codes.Any(x => CisCode.ShortCi(x) == CisCode.ShortCi(c.Kiz)))
                    throw new InvalidOperationException("WB не показал КИЗ в задании");
                if (meta.Decision.Length > 0) Logger.Info($"FBS: задание {c.OrderId}: {meta.DecisionRu}");
                toPrint.Add(c);
                bound++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                link.Status = "error";
                Logger.Err($"FBS: задание {c.OrderId}: КИЗ не привязан ({ex.Message})");
                problems.Add($"задание {c.OrderId}: КИЗ не привязан");
            }
            FbsLinkStore.Save(link);
            // Shows the new link state in the task's grid row.
            c.LinkStatus = link.Status;
        }

        int printed = toPrint.Count == 0 ? 0 : await PrintAsync(s, token, toPrint, goodsOf, problems, pause, n =>
            Report(FbsMsgPrinting, $"печать: {n} из {toPrint.Count}", n), ct);

        var summary = $"привязано {bound}, напечатано {printed} из {tasks.Count}";
        if (problems.Count == 0) Report(FbsMsgDone, summary, printed);
        else
        {
            // With errors, the final report keeps the name of the last stage reached, or the
            // ordering stage if none was reported, and lists every problem.
            Report(last.Stage.Length > 0 ? last.Stage : FbsMsgOrdering, summary + "; ошибки: " + string.Join("; ", problems), printed);
            Logger.Warn("FBS: прогон с ошибками — " + string.Join("; ", problems));
        }
        return last;
    }

    /// <summary>Печать в порядке листа подбора: КИЗ с ШК (копий FbsKizCopies) и стикер WB (FbsStickerCopies);
    /// «только PDF» — этикетки в PDF, стикеры PNG рядом. Возвращает число напечатанных заданий.</summary>
    static async Task<int> PrintAsync(AppSettings s, string token, List<FbsCheck> list, Dictionary<FbsCheck, GoodsItem?> goodsOf,
        List<string> problems, Func<string, Task> pause, Action<int> progress, CancellationToken ct)
    {
        var layout = LabelLayout.From(s);
        // Tasks are deduplicated by order id, keeping the first one.
        var byId = list.GroupBy(c => c.OrderId).ToDictionary(g => g.Key, g => g.First());
        var ids = byId.Keys.ToList();
        var stickers = new Dictionary<long, FbsSticker>();
        try
        {
            // A 40 mm layout requests stickers with 40 and 30, any other layout 58 and 40. If this
            // fails, printing goes on without stickers.
            foreach (var st in await WbFbs.GetStickersAsync(token, ids, layout.WidthMm == 40 ? 40 : 58, layout.WidthMm == 40 ? 30 : 40))
                stickers[st.OrderId] = st;
            StickerStore.Put(stickers.Values);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { problems.Add("стикеры WB не получены: " + ex.Message); }

        var cards = WbCardStore.All();
        var chrt = ids.ToDictionary(o => o, o => byId[o].ChrtId);
        // Pick numbers for the tasks, keyed by order id as a string.
        var pickNos = NumberLines(ids, chrt, stickers, null).ToDictionary(x => x.Item1.ToString(), x => x.Item2);
        var info = new Dictionary<long, (string Title, string Article, string Color, string Size)>();
        foreach (var c in list)
        {
            var g = goodsOf.GetValueOrDefault(c);
            var card = cards.GetValueOrDefault(c.WbArticle.Length > 0 ? c.WbArticle : c.Article);
            // Pick returns the first non-blank value: with WbName empty and the card title set,
            // the card title is used.
            string Pick(params string?[] v) => v.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
            info[c.OrderId] = (Pick(c.WbName, card?.Title, c.Name, g?.Name), Pick(c.WbArticle, c.Article, card?.Article),
                Pick(card?.Color, g?.WbColor), Pick(c.WbSize, card?.SizeFor(c.LabelBarcode), g?.WbSize));
        }
        // Sticker images as base64 text, decoded below before printing or saving.
        var png = stickers.Values.Where(x => x.File.Length > 0).ToDictionary(x => x.OrderId.ToString(), x => x.File);
        var captions = info.ToDictionary(p => p.Key.ToString(), p => (IReadOnlyList<string>)PickCaptionRows(
            s.LabelPickUseArticle, p.Value.Title, p.Value.Article, p.Value.Color, p.Value.Size));
        ApplyPickStyles(png, pickNos, layout, captions, s.LabelPickSticker);

        bool pdfOnly = s.FbsPrintPdf;
        // Pages are collected only when a PDF is written, either as the only output or alongside
        // printing.
        var pages = pdfOnly || s.FbsSavePdf ? new List<LabelPdfService.LabelPage>() : null;
        var pdf = Path.Combine(AppPaths.DataDir, "pdf", "fbs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf");
        var order = OrderForPick(ids, o => stickers.TryGetValue(o, out var st) ? st.PartB : null, chrt, stickers, chrt);
        if (pages != null) Directory.CreateDirectory(Path.GetDirectoryName(pdf)!);
        int done = 0;
        for (int i = 0; i < order.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var c = byId[order[i]];
            var (title, article, color, size) = info[c.OrderId];
            var no = pickNos.GetValueOrDefault(c.OrderId.ToString()) ?? "";
            var sticker = stickers.GetValueOrDefault(c.OrderId);
            try
            {
                var page = new LabelPdfService.LabelPage(c.Kiz, title, no, sticker?.Text ?? "", c.LabelBarcode, article, color, size, "");
                pages?.Add(page);
                // At least one copy is printed even when the setting is zero or negative; in
                // PDF-only mode nothing is sent to the printer.
                for (int k = 0; k < Math.Max(1, s.FbsKizCopies) && !pdfOnly; k++)
                    LabelPrintService.PrintLabel(s.PrinterName, c.Kiz, title, no, page.Extra, layout, c.LabelBarcode, article, color, size, "");
                if (png.TryGetValue(c.OrderId.ToString(), out var file))
                {
                    // In PDF-only mode the sticker becomes a PNG next to the PDF, with the order
                    // id in the file name.
                    if (pdfOnly) File.WriteAllBytes(Path.ChangeExtension(pdf, null) + $"-{c.OrderId}.png", Convert.FromBase64String(file));
                    else
                    {
                        using var bmp = SKBitmap.Decode(Convert.FromBase64String(file));
                        for (int k = 0; k < Math.Max(1, s.FbsStickerCopies); k++)
                            PrinterService.SendImage(s.PrinterName, bmp, layout, "Стикер " + (sticker?.Text ?? c.OrderId.ToString()));
                    }
                }
                // Printed is saved right after each task, so a rerun with resume on skips the
                // task.
                FbsLinkStore.Save(new FbsLink { OrderId = c.OrderId.ToString(), Kiz = c.Kiz, Status = "printed", Sticker = sticker?.Text ?? "" });
                c.LinkStatus = "printed";
                c.LinkSticker = sticker?.Text ?? "";
                // done counts tasks, not copies.
                progress(++done);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Err($"FBS: задание {c.OrderId}: печать не удалась ({ex.Message})");
                problems.Add($"задание {c.OrderId}: не напечатано");
            }
            // «Печать с паузой» — между товарами, не после последнего.
            if (s.FbsPrintPause && !pdfOnly && i + 1 < order.Count && byId[order[i + 1]].Gtin != c.Gtin) await pause(title);
        }
        // The PDF is written once, at the end, and only if at least one page was collected.
        if (pages is { Count: > 0 }) LabelPdfService.Save(pages, layout, pdf);
        return done;
    }

    /// <summary>Документ LP_INTRODUCE_GOODS по кодам одного товара (ТН ВЭД и разрешительный документ из
    /// каталога), подписанный и отправленный в ЧЗ; ждём итога проверки. Пусто — принят, иначе причина.</summary>
    static async Task<string> IntroduceAsync(TrueApiClient api, AppSettings s, GoodsItem? g, List<string> codes, CancellationToken ct)
    {
        // Codes whose goods are unknown are sent with an empty GoodsItem.
        var doc = IntroduceDocument.Build(s, [(g ?? new GoodsItem(), codes)], DateTime.Today);
        var (outcome, _, detail) = await IntroduceDocument.SendAsync(api, s, doc, _ => { }, ct);
        // Any outcome other than ACCEPTED returns its detail as the failure reason.
        return outcome == "ACCEPTED" ? "" : detail;
    }
}
