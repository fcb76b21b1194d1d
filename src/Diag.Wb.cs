/*
 * Two offline self-check runs of the Diag class that report through the W callback. The skus run
 * feeds fixed code lists to BarcodeGtin.SplitSkus and LabelCodeOk and prints what comes back. The
 * audit run calls FbsSupplyAudit's Compare, Describe, SupplyIdsFrom and OurIdsOf on hand-built
 * inputs and checks each expectation through a local helper that raises a shared failure flag. The
 * parameters s, args, thumb, outFile and sb are not used by either run. The skus run returns 0
 * whatever it prints, while the audit run returns 1 if any check fails or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik
{
    /// <summary>
    /// Проверочные прогоны: проверка своей логики, без сети.
    /// </summary>
    internal static partial class Diag
    {
        // ===== Разбор `skus`: баркод + GTIN не теряется =====
        public static int RunSkustest(Action<string> W, AppSettings s, string[] args, string? thumb, string? outFile, System.Text.StringBuilder sb)
        {
            W(""); W("--- Разбор `skus`: баркод (13) против GTIN (14) ---");
            // что будет в строке WB после 1 октября (баркод и GTIN) и как было раньше (один баркод)
            var cases = new[]
            {
                ("баркод + GTIN (как будет после 1 окт.)", new[] { "2049649984614", "04659168193633" }),
                ("только баркод (как было)", new[] { "2049649984614" }),
                ("только GTIN", new[] { "04659168193633" }),
                ("обратный порядок", new[] { "04659168193633", "2049649984614" }),
                ("дубли и мусор", new[] { "2049649984614", "2049649984614", "04659168193633", "12345" }),
                ("обрезанный баркод (12)", new[] { "204964998461" }),
                ("баркод с неверной контрольной", new[] { "2049649984615" }),
            };
            // The split of each case is only printed, not checked, so a wrong split shows up only
            // to whoever reads the output.
            foreach (var (label, vals) in cases)
            {
                // The result is deconstructed into barcodes, GTINs and everything left over, and
                // each list is joined with commas for printing.
                var (barcodes, gtins, other) = BarcodeGtin.SplitSkus(vals);
                W($"  {label,-40} → баркоды [{string.Join(", ", barcodes)}], GTIN [{string.Join(", ", gtins)}], чужое [{string.Join(", ", other)}]");
            }
            // порядок не важен: [G + ШК] и [ШК + G] разбираются одинаково
            var (b1, g1, _) = BarcodeGtin.SplitSkus(["2049649984614", "04659168193633"]);
            // The same two codes are passed in reverse order to compare with the split above.
            var (b2, g2, _) = BarcodeGtin.SplitSkus(["04659168193633", "2049649984614"]);
            // SequenceEqual also compares order, so "ок" means both inputs give the same lists
            // with the same element order.
            W("  порядок не влияет на разбор: " + ((b1.SequenceEqual(b2) && g1.SequenceEqual(g2)) ? "ок" : "ОШИБКА"));
            // проверка кода: принимать только настоящие 13/14-значные коды с верной контрольной
            W("  14-значный годится как баркод: " + (BarcodeGtin.LabelCodeOk("04659168193602") ? "ок" : "ОШИБКА"));
            // A well-formed 13-digit code must be accepted, just as the 14-digit one above.
            W("  13-значный годится как баркод: " + (BarcodeGtin.LabelCodeOk("2048740647503") ? "ок" : "ОШИБКА"));
            // This is the code from the line above with its last digit dropped, leaving 12 digits,
            // and it must be rejected.
            W("  12-значный обрезок отсечён : " + (!BarcodeGtin.LabelCodeOk("204874064750") ? "ок" : "ОШИБКА"));
            // This is the same 13-digit code with only its last digit changed from 3 to 4, and it
            // must be rejected.
            W("  13-значный с битой конт. : " + (!BarcodeGtin.LabelCodeOk("2048740647504") ? "ок" : "ОШИБКА"));
            // The run has no failure path and always reports success to its caller.
            return 0;
        }

        // ===== Сверка нашей сборки с WB: чистая функция сравнения, без сети =====
        public static int RunSupplyaudittest(Action<string> W, AppSettings s, string[] args, string? thumb, string? outFile, System.Text.StringBuilder sb)
        {
            // The audit flag collects failures from CkA and from the catch block, and it is copied
            // into rc only at the end.
            int rc = 0; W(""); W("--- Сверка нашей сборки с WB ---"); int audit = 0;
            // A failed check only logs and raises the flag, so every later check still runs, and
            // det is printed only on failure.
            void CkA(string lab, bool ok, string det) { if (ok) W("  OK   " + lab); else { W("  FAIL " + lab + " | " + det); audit = 1; } }
            // An exception skips the remaining checks but is logged and counted as a failure
            // instead of escaping the run.
            try
            {
                // 1. полное совпадение
                var m = FbsSupplyAudit.Compare("s1", "Сборка 1", [1, 2, 3], [1, 2, 3],
                    new Dictionary<long, (string Type, string Status)> { [1] = ("confirm", "waiting"), [2] = ("confirm", "waiting"), [3] = ("confirm", "waiting") });
                // The dictionary maps an order id to its type and status, and here all three
                // orders are waiting, so nothing should differ.
                CkA("одинаковый состав считается совпадением", m.Ok, "");
                CkA("расхождений ноль", m.DiffCount == 0, "diff=" + m.DiffCount);
                CkA("числа заданий верные", m.OurCount == 3 && m.WbCount == 3, $"у нас {m.OurCount}, в WB {m.WbCount}");
                // 2. задание убрали из сборки WB — в нашей осталось
                var o1 = FbsSupplyAudit.Compare("s2", "Сборка 2", [1, 2, 3], [1, 2], null);
                CkA("убранное задание попадает в «нет в WB»", o1.MissingInWb.SequenceEqual(new long[] { 3 }), string.Join(",", o1.MissingInWb));
                CkA("обратной разницы нет", o1.ExtraInWb.Count == 0, "");
                // One missing order must make the result not Ok and give exactly one difference.
                CkA("удаление считается расхождением", !o1.Ok && o1.DiffCount == 1, "");
                // 3. добавили чужое задание в нашу сборку
                var o2 = FbsSupplyAudit.Compare("s3", "Сборка 3", [1, 2], [1, 2, 9], null);
                CkA("добавленное задание попадает в «добавлено в WB»", o2.ExtraInWb.SequenceEqual(new long[] { 9 }), string.Join(",", o2.ExtraInWb));
                CkA("в «нет в WB» при добавлении пусто", o2.MissingInWb.Count == 0, "");
                // 4. задание уехало с поставки (status=sold) — его нельзя отдавать, хоть оно и в нашей сборке
                var o3 = FbsSupplyAudit.Compare("s4", "Сборка 4", [1, 2], [1, 2],
                    new Dictionary<long, (string Type, string Status)> { [1] = ("confirm", "waiting"), [2] = ("complete", "sold") });
                // Both id lists match, yet order 2 with status sold must be listed in
                // NotOnAssembly and counted as a difference.
                CkA("отгруженное задание не считается работным", o3.NotOnAssembly.SequenceEqual(new long[] { 2 }), string.Join(",", o3.NotOnAssembly));
                CkA("расхождение по статусу видно", !o3.Ok && o3.DiffCount == 1, "");
                // 5. граничные: пустые списки
                var o4 = FbsSupplyAudit.Compare("s5", "Пустая", [], [], null);
                CkA("пустое с пустым — совпадение", o4.Ok && o4.DiffCount == 0, "");
                var o5 = FbsSupplyAudit.Compare("s6", "Нет в WB", [1L], [], null);
                // One of our orders against an empty WB list must count as missing.
                CkA("пустой WB при наших заданиях — расхождение", !o5.Ok && o5.MissingInWb.Count == 1, "");
                // текст для оператора про первый случай
                var txt = FbsSupplyAudit.Describe(o1, 15);
                // On failure only the first 200 characters of the text are logged, to keep the
                // line short.
                CkA("в тексте есть номер убранного задания", txt.Contains("3"), txt.Length > 200 ? txt[..200] : txt);
                CkA("в тексте есть имя сборки", txt.Contains("Сборка 2"), "");
                var txt2 = FbsSupplyAudit.Describe(m, 15);
                // The matching case must contain the word for "matches" and must not contain the
                // word for "diverged".
                CkA("при совпадении текст короткий и без тревоги", txt2.Contains("совпадает") && !txt2.Contains("разошлась"), txt2);
                // 6. выбор сборок из отмеченных заданий: без повторов и без пустых
                var fa = new FbsCheck { OrderId = 11, SupplyId = "s-a" };
                var fa2 = new FbsCheck { OrderId = 12, SupplyId = "s-a" };
                var fb = new FbsCheck { OrderId = 13, SupplyId = "s-b" };
                var fn = new FbsCheck { OrderId = 14, SupplyId = "" };
                // The empty SupplyId of order 14 must be dropped, and the repeated "s-a" must be
                // kept once, in order of first appearance.
                var picked = FbsSupplyAudit.SupplyIdsFrom([fa, fa2, fb, fn]);
                CkA("сборки из отмеченного без повторов и без пустых", picked.SequenceEqual(new[] { "s-a", "s-b" }), string.Join(",", picked));
                CkA("пустой список отмеченных даёт пустой список сборок", FbsSupplyAudit.SupplyIdsFrom([]).Count == 0, "");
                // A null input must give an empty list instead of an exception.
                CkA("null не роняет вывод сборок", FbsSupplyAudit.SupplyIdsFrom(null).Count == 0, "");
                // по сборке «Наша» берём все её задания, включая неотмеченные оператором
                var ours = new[] { fa, fa2, fb, fn };
                var onlyA = FbsSupplyAudit.OurIdsOf(ours, ["s-a"]);
                // The result is sorted before comparing, so only which ids come back is checked,
                // not their order.
                CkA("наша сборка — все её задания, включая неотмеченные", onlyA.OrderBy(x => x).SequenceEqual(new long[] { 11, 12 }), string.Join(",", onlyA));
                CkA("чужая сборка в наши задания не попадает", !onlyA.Contains(13), "");
                CkA("задание без сборки в наши не попадает", !onlyA.Contains(14), "");
                CkA("две сборки — объединение их заданий", FbsSupplyAudit.OurIdsOf(ours, ["s-a", "s-b"]).OrderBy(x => x).SequenceEqual(new long[] { 11, 12, 13 }), "");
                // An empty list of supplies must select no orders at all.
                CkA("пустой список сборок не даёт ложного «всё наше»", FbsSupplyAudit.OurIdsOf(ours, []).Count == 0, "");
            }
            catch (Exception ex) { W("  FAIL: " + ex); audit = 1; }
            // The summary is printed even after an exception, and rc becomes 1 whenever any check
            // failed.
            W("  ИТОГ: " + (audit == 0 ? "всё сошлось" : "ОШИБКА")); if (audit != 0) rc = 1;
            return rc;
        }
    }
}
