/*
 * Introduces into circulation the codes of orders picked in the archive tab. The selected rows are
 * expanded by ArchiveRowsWithSets, and each row's taken codes and goods item are paired into an
 * IntroduceGroup; rows missing either one are skipped. The groups go to IntroduceWithSetsAsync
 * under the busy guard, while a three-stage status panel, the status line and a verdict report
 * progress. Only an "ACCEPTED" result marks the sent rows INTRODUCED in OrderArchiveStore, and the
 * list is refreshed after any result that does not throw.
 */
namespace GalviVik;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;
using QRCoder;
using ZXing;
using ZXing.Common;

/// <summary>
/// Главное окно «ЧЗ Эмиссия».
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Ввод в оборот выбранных в архиве заказов (КМ из сохранённой карты).</summary>
    private async Task IntroduceFromArchiveAsync()
    {
        var rows = ArchiveRowsWithSets(ArchiveSelectedRows());
        if (rows.Count == 0) { Logger.Warn("Выберите заказ в архиве для ввода в оборот."); return; }
        var groups = new List<IntroduceGroup>();
        var sent = new List<ArchiveRow>();
        foreach (var r in rows)
        {
            // A row with no taken codes is skipped silently, unlike the goods case below, which
            // logs a warning.
            var codes = TakenCodesFor(r.Id);
            if (codes.Count == 0) continue;
            // A null goods item means a set with no recorded contents. Introducing it by an
            // ordinary document is refused, so it is left for the «Набор» action.
            GoodsItem? goods = ArchiveIntroGoodsFor(r.Gtin, r.Name);
            if (goods is null)
            {
                Logger.Warn($"Архив: набор {r.Gtin} без состава — ввести его обычным документом нельзя " +
                          "(код набора обязан оставаться «Нанесён» до сборки). Отметьте состав и нажмите «Набор».");
                continue;
            }
            // The display name falls back to the GTIN when the archive row has none.
            string name = string.IsNullOrEmpty(r.Name) ? r.Gtin : r.Name;
            groups.Add(new IntroduceGroup(goods, name, codes, "", ""));
            // sent grows in step with groups, so the status update below touches exactly the rows
            // whose codes went into the document.
            sent.Add(r);
        }
        if (groups.Count == 0) { Logger.Err("В архиве нет кодов для ввода в оборот."); return; }
        int totalCodes = groups.Sum(g => g.Codes.Count);
        Logger.Ok($"Архив: заказов {groups.Count}, кодов {totalCodes} — ввожу в оборот.");
        // The busy check comes after the early exits and the summary log, so if another run holds
        // the busy state, the stage panel is left untouched.
        if (!TryEnterBusy("ввод из архива")) return;
        // Пошаговый статус: Заказ → Печать → Ввод в оборот.
        // Заказ КМ в СУЗ по архиву не требуется — коды уже взяты из заказанного заказа.
        ArchStageSetup(new[] { "Заказ КМ в СУЗ", "Печать ярлыков", "Ввод в оборот" });
        // Stages 0 and 1 get the same state value 2 that the final stage gets on success, because
        // ordering and printing are not done by this path.
        ArchStageSet(0, 2, "взят из архива (уже заказан)");
        ArchStageSet(1, 2, "пропущено — печать ярлыков на вкладке «Архив»");
        ArchStageHead($"Архив: заказов {groups.Count}, кодов {totalCodes}");
        try
        {
            ArchStageSet(2, 1, "подготовка документа…");
            // The progress callback updates stage 2's text and mirrors it on the archive status
            // line.
            string rep = await IntroduceWithSetsAsync(groups, ProductionDate(),
                txt => { ArchStageSet(2, 1, txt); ArchStatus($"Ввод в оборот: {txt}"); },
                RunToken());
            if (rep == "ACCEPTED") ArchStageSet(2, 2, "документ принят — КМ в обороте");
            else if (rep == "SETS_SENT") ArchStageSet(2, 2, "отправлено на сборку — наборы собирает ЧЗ");
            else if (rep == "SETS_UNCONFIRMED") ArchStageSet(2, 3, "документ ушёл, но сборка не подтверждена");
            else if (rep == "ERROR") ArchStageSet(2, 3, "ошибка — см. журнал");
            else ArchStageSet(2, 3, "статус не подтверждён — проверьте в кабинете позже");
            bool ok = rep == "ACCEPTED";
            // "SETS_SENT" counts as success for the verdict but, unlike "ACCEPTED", leaves the
            // rows' archive status unchanged.
            bool setOk = rep == "SETS_SENT";
            ArchStageHead(ok ? "Готово: КМ в обороте ✓" : setOk ? "Готово: отправлено на сборку" : "Завершено с замечаниями");
            ArchStatus(ok ? $"Документ принят. Кодов: {totalCodes}." :
                       setOk ? $"Состав введён, наборы отправлены на сборку. Кодов: {totalCodes}." :
                       "См. журнал.");
            ArchVerdict(ok || setOk ? "ВСЁ ХОРОШО" : "ВСЁ ПЛОХО",
                        ok || setOk ? ZendetroOkColor : ZendetroBadColor);
            // Only the rows whose codes went into the document are updated; those skipped above for
            // having no codes or no contents keep their status.
            if (ok)
                foreach (var r in sent)
                    OrderArchiveStore.UpdateStatus(r.Id, "INTRODUCED");
            RefreshArchiveList();
        }
        catch (Exception ex)
        {
            // Any exception thrown by the run lands here and flags the archive run as failed. The
            // finally block releases the busy state on both paths.
            _archRunFailed = true;
            Logger.Err("Ввод из архива: " + ex.Message);
            ArchStageSet(2, 3, "ошибка — см. журнал");
            ArchStageHead("Ошибка");
            ArchStatus("Ошибка — см. журнал.");
            ArchVerdict("ВСЁ ПЛОХО", ZendetroBadColor);
        }
        finally { ExitBusy(); }
    }
}
