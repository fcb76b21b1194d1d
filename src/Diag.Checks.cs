/*
 * Runs offline checks of the program's own logic. Each RunXxx method takes the same arguments,
 * writes OK/FAIL lines through the writer W and returns its problem count through Total. Ck writes
 * one line and increments the fail count that is passed by reference. CkSink does the same through
 * Logger.Sink. Checks that touch stored data wrap their work in TempData, which points
 * ZENDETRO_DATA_DIR at a fresh temporary folder and restores it afterwards. Every run counts an
 * unexpected exception as one more problem, and several use extra args to show how the user's own
 * codes are parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

[assembly: InternalsVisibleTo("GalviVik.Tests")]

namespace GalviVik;

/// <summary>
/// Проверочные прогоны своей логики, без сети: вставка и скан КИЗ, заказ из таблицы, заказ и ввод
/// «вхолостую», наборы, статусы, лист подбора, хранилища данных, кабинеты.
/// </summary>
internal static partial class Diag
{
    // Образцы: GTIN с верной контрольной цифрой, КИЗ со «хвостом» криптозащиты через GS.
    private const string SampleGtin = "04659168193640", SampleGtin2 = "04601234567909";
    /// <summary>
    /// A 13-digit barcode. The catalog in RunOrdertest ties it to SampleGtin.
    /// </summary>
    private const string SampleBarcode = "4601234567893";
    /// <summary>
    /// Built as "01", then the GTIN, then the remaining characters. ShortCi is expected to cut a
    /// full code back to exactly this.
    /// </summary>
    private static readonly string SampleShort = "01" + SampleGtin + "215TEST000000001";
    /// <summary>
    /// SampleShort followed by two GS-prefixed segments. HasCrypto is expected to find a tail here
    /// and none in SampleShort.
    /// </summary>
    private static readonly string SampleKiz = SampleShort + "\u001d91EE10\u001d92dGVzdHRlc3R0ZXN0dGVzdA==";

    /// <summary>Строка проверки «OK/FAIL»; провал прибавляется к fail (число проблем прогона).</summary>
    private static void Ck(Action<string> W, string label, bool ok, string detail, ref int fail)
    {
        // A failing check adds " | detail" only when detail is non-empty, and raises fail by one.
        if (ok) W("  OK   " + label);
        else { W("  FAIL " + label + (detail.Length > 0 ? " | " + detail : "")); fail++; }
    }

    /// <summary>
    /// OK/FAIL проверки RunPicktest. Писатель ей не передаётся — строка идёт в Logger.Sink, куда
    /// RunDiagnostics уже направил свой Log (консоль + файл отчёта); без него — на консоль.
    /// </summary>
    private static void CkSink(string label, bool ok, string detail, ref int fail)
    {
        // Counts locally, then sets the caller's fail to 1 rather than adding to it, so any number
        // of failed checks reported here reads as one problem.
        int bad = 0;
        // With no Logger.Sink set, the line goes to the console.
        Ck(Logger.Sink ?? (Action<string>)Console.WriteLine, label, ok, detail, ref bad);
        if (bad > 0) fail = 1;
    }

    /// <summary>Строка «ИТОГ» и число проблем.</summary>
    private static int Total(Action<string> W, int fail)
    {
        // A run with zero problems prints the success wording. Otherwise it prints the problem
        // count, which is also the return value.
        W("  ИТОГ: " + (fail == 0 ? "всё сошлось" : $"ОШИБКА (проблем: {fail})"));
        return fail;
    }

    private static LabelLayout LayoutOf(AppSettings s) => LabelLayout.From(s);

    /// <summary>
    /// Отдельный каталог данных на время проверки (как в RunKiztest): настоящие файлы не трогаются.
    /// </summary>
    private sealed class TempData : IDisposable
    {
        /// <summary>
        /// Read in the field initializer, before the constructor changes the variable, so Dispose
        /// can restore the caller's value. A null value removes the variable again.
        /// </summary>
        private readonly string? _old = Environment.GetEnvironmentVariable("ZENDETRO_DATA_DIR");
        public readonly string Dir;

        public TempData(string name)
        {
            // The folder name is fixed for each test name, so a rerun first deletes what the
            // previous run left behind.
            Dir = Path.Combine(Path.GetTempPath(), "zendetro-" + name);
            // Pooled SQLite connections are cleared first so they let go of their files before the
            // folder is deleted. A failed delete is ignored and the run continues in the existing
            // folder.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); } catch { }
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("ZENDETRO_DATA_DIR", Dir);
            // Invalidation makes ManualKizStore reread from the new folder instead of serving
            // entries cached from the real data folder.
            ManualKizStore.Invalidate();
        }

        public void Dispose()
        {
            // Pools are cleared again so connections opened on temporary files are not reused
            // after the variable is switched back.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Environment.SetEnvironmentVariable("ZENDETRO_DATA_DIR", _old);
            ManualKizStore.Invalidate();
        }
    }

    /// <summary>Коды из аргументов: сами коды или файл с кодом на строке.</summary>
    private static List<string> CodesFromArgs(string[] args, int from)
    {
        var list = new List<string>();
        // An argument naming an existing file adds that file's trimmed, non-empty lines. Any other
        // non-blank argument is taken as a code itself. For example, from = 1 skips the command
        // name in args[0].
        foreach (var a in args.Skip(from))
            if (File.Exists(a)) list.AddRange(File.ReadAllLines(a).Select(l => l.Trim()).Where(l => l.Length > 0));
            else if (a.Trim().Length > 0) list.Add(a.Trim());
        // Every code goes through CisCode.FullKm, so codes given with an escaped GS are compared
        // with a literal GS.
        return list.Select(c => CisCode.FullKm(c)).ToList();
    }

    // ===== Вставка из буфера / сканера: сепараторы GS =====
    public static int RunPastetest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Вставка КИЗ: сепараторы GS, вставка по длинам сегментов ---");
        try
        {
            string esc = CisCode.NormalizeScanned(SampleKiz, false, null);
            Ck(W, "литеральный GS → «\\u001D»", esc == SampleKiz.Replace("\u001d", "\\u001D"), esc, ref fail);
            // CodeLen is expected to count each escaped GS as one character, so the escaped form
            // has the same length as SampleKiz.
            Ck(W, "длина кода не меняется от записи GS", CisCode.CodeLen(esc) == SampleKiz.Length, $"{CisCode.CodeLen(esc)} против {SampleKiz.Length}", ref fail);
            Ck(W, "обратно в литеральный GS", CisCode.FullKm(esc) == SampleKiz, "", ref fail);

            // The segment lengths of the sample are read from its real GS positions, then reused
            // to cut the same code after its GS characters are removed.
            string segs = CisCode.GsSegments(SampleKiz);
            string plain = SampleKiz.Replace("\u001d", "");
            W($"  длины сегментов образца: {segs}");
            Ck(W, "сканер без GS: сепараторы встают по длинам", CisCode.NormalizeScanned(plain, true, segs) == esc, CisCode.NormalizeScanned(plain, true, segs), ref fail);
            Ck(W, "код с GS второй раз не режется", CisCode.InsertGs(SampleKiz, segs) == SampleKiz, "", ref fail);
            // Lengths that reach past the end of the code leave it unchanged instead of inserting
            // a GS at the end.
            Ck(W, "длины длиннее кода — код как есть", CisCode.InsertGs(SampleShort, "40") == SampleShort, "", ref fail);
            Ck(W, "GS по краям отбрасываются", CisCode.EscapeGs("\u001d" + SampleShort + "\u001d") == SampleShort, "", ref fail);
            Ck(W, "два GS подряд — один", CisCode.FullKm(SampleShort + "\u001d\u001d91EE10") == SampleShort + "\u001d91EE10", "", ref fail);
            Ck(W, "кириллица (раскладка сканера) замечена", CisCode.HasCyrillic("0104659168193640215ТЕСТ") && !CisCode.HasCyrillic(SampleKiz), "", ref fail);

            // Any extra argument is parsed with the scanner options from the current settings, so
            // the output matches what pasting would produce.
            if (args.Length > 1)
            {
                // Своя строка: как её разберёт вставка с текущими настройками сканера.
                string got = CisCode.NormalizeScanned(args[1], s.ScannedGsCut, s.ScannedGsSegments);
                W($"  ваша строка ({(s.ScannedGsCut ? "резать по " + s.ScannedGsSegments : "без вставки GS")}): {got}");
                W($"  длина {CisCode.CodeLen(got)}, GTIN {CisCode.Gtin(got)}, крипто-хвост: {(CisCode.HasCrypto(CisCode.FullKm(got)) ? "есть" : "нет")}");
            }
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Разбор скана КИЗ: короткий код, GTIN, ручной ввод в задание =====
    public static int RunKizscantest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Скан КИЗ: короткий код, GTIN, криптохвост, ввод в задание ---");
        // TempData is needed because setting KizInput on an FbsCheck stores a manual code, which
        // the check below reads back.
        using var data = new TempData("kizscantest");
        try
        {
            string escaped = SampleKiz.Replace("\u001d", "\\u001D");
            Ck(W, "короткий код — до первого GS", CisCode.ShortCi(SampleKiz) == SampleShort, CisCode.ShortCi(SampleKiz), ref fail);
            Ck(W, "короткий код — и до экранированного GS", CisCode.ShortCi(escaped) == SampleShort, CisCode.ShortCi(escaped), ref fail);
            Ck(W, "GTIN из кода", CisCode.Gtin(SampleKiz) == SampleGtin && BarcodeGtin.GtinFromKiz(escaped) == SampleGtin, CisCode.Gtin(SampleKiz), ref fail);
            Ck(W, "криптохвост виден только у полного кода", CisCode.HasCrypto(SampleKiz) && !CisCode.HasCrypto(SampleShort), "", ref fail);
            // The same as SampleShort except that the GTIN's last digit is 1 instead of 0. The
            // failed check digit must make GtinFromKiz return null.
            Ck(W, "GTIN с битой контрольной цифрой не принят", BarcodeGtin.GtinFromKiz("0104659168193641215TEST000000001") == null, "", ref fail);

            var c = new FbsCheck { OrderId = 4000000001L, Gtin = SampleGtin };
            c.KizInput = SampleKiz;
            Ck(W, "скан своего товара принят в задание", c.HasKiz && c.KizManual && c.KizError.Length == 0, c.KizError, ref fail);
            // Invalidation forces a reread from disk, so the check proves the code was persisted
            // and not just cached.
            ManualKizStore.Invalidate();
            Ck(W, "ручной КИЗ сохранён под заданием", ManualKizStore.All().GetValueOrDefault("4000000001") == SampleKiz, "", ref fail);
            // The check expects SampleGtin, but the scan carries another GTIN, so it must be
            // refused with the "другой товар" wording.
            var other = new FbsCheck { OrderId = 4000000002L, Gtin = SampleGtin2 };
            other.KizInput = SampleKiz;
            Ck(W, "скан чужого товара отклонён", !other.HasKiz && other.KizError.Contains("другой товар"), other.KizError, ref fail);
            // Only "01" and a GTIN with no serial part, which must be rejected as too short.
            other.KizInput = "0104601234567909";
            Ck(W, "обрывок скана отклонён", !other.HasKiz && other.KizError.Contains("короткий"), other.KizError, ref fail);

            foreach (var code in CodesFromArgs(args, 1))
                W($"  ваш скан: короткий {CisCode.ShortCi(code)}, GTIN {BarcodeGtin.GtinFromKiz(code) ?? "нет"}, крипто: {(CisCode.HasCrypto(code) ? "есть" : "нет")}");
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Заказ из таблицы «код + количество» =====
    public static int RunOrdertest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Заказ из таблицы: разбор строк листа и подбор товаров ---");
        try
        {
            // The first item is found by its barcode and the second only by its GTIN.
            var goods = new List<GoodsItem>
            {
                new() { Gtin = SampleGtin, Name = "Снуд", Barcodes = [SampleBarcode] },
                new() { Gtin = SampleGtin2, Name = "Шарф" },
            };
            // The header row names the columns. The rows after it cover a plain barcode, a quoted
            // GTIN with "2 шт", a repeated barcode, an empty quantity, and a code that is not in
            // the catalog.
            var rows = new List<List<string>>
            {
                new() { "Артикул", "Штрихкод", "Кол-во" },
                new() { "SN1", SampleBarcode, "5" },
                new() { "SN2", "'" + SampleGtin2 + "'", "2 шт" },
                new() { "SN3", SampleBarcode, "1" },
                new() { "SN4", "2000000000015", "" },
                new() { "SN5", "9999999999994", "3" },
            };
            var p = OrderTemplate.Parse(rows);
            W($"  строк с кодом и числом: {p.Items.Count}, повторов {p.Duplicates}, без количества {p.SkippedNoQty}");
            // The repeat (SN3) and the row without a quantity (SN4) produce no items, leaving
            // three codes in row order.
            Ck(W, "колонки найдены по шапке", p.Items.Select(i => i.Code).SequenceEqual(new[] { SampleBarcode, SampleGtin2, "9999999999994" }), string.Join(", ", p.Items), ref fail);
            Ck(W, "«2 шт» — число 2", p.Items.Count > 1 && p.Items[1].Qty == 2, "", ref fail);
            Ck(W, "повтор кода и строка без числа посчитаны", p.Duplicates == 1 && p.SkippedNoQty == 1, "", ref fail);

            var m = OrderTemplate.Resolve(goods, p.Items);
            // Units is 7 = 5 + 2, which shows the repeated row's 1 is not added to the first row's
            // 5.
            Ck(W, "коды сошлись с товарами (ШК и GTIN)", m.Hit.Count == 2 && m.Hit[0].Goods.Gtin == SampleGtin && m.Units == 7, $"товаров {m.Hit.Count}, штук {m.Units}", ref fail);
            Ck(W, "чужой код — «не найден»", m.NotFound.SequenceEqual(new[] { "9999999999994" }), string.Join(", ", m.NotFound), ref fail);

            // Without a header, the first code in a row and the number after it are used. The
            // legend row has no code and is skipped.
            var bare = OrderTemplate.Parse(new List<List<string>> { new() { "заказ", SampleBarcode, "3" }, new() { "легенда: 1 — шт" } });
            Ck(W, "без шапки: первый код строки и число за ним", bare.Items.Count == 1 && bare.Items[0].Qty == 3, string.Join(", ", bare.Items), ref fail);
            // A third item with the same barcode makes the code match two products, so it must
            // land in Ambiguous with no hit.
            var twice = OrderTemplate.Resolve(goods.Append(new GoodsItem { Gtin = "04600000000017", Barcodes = [SampleBarcode] }).ToList(), bare.Items);
            Ck(W, "код двух товаров — в «неоднозначно», не угадываем", twice.Hit.Count == 0 && twice.Ambiguous.Count == 1, string.Join("; ", twice.Ambiguous), ref fail);
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Заказ КМ вхолостую: строки заказа СУЗ без отправки =====
    public static int RunOrderdry(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Заказ КМ вхолостую: строки и запросы СУЗ, без отправки ---");
        try
        {
            // Товары: «GTIN количество» из аргументов, иначе отмеченные в каталоге, иначе образец набора.
            var picked = new List<(GoodsItem g, int qty)>();
            // Arguments are read in pairs after the command: GTIN, quantity. A trailing unpaired
            // argument is ignored. A quantity that does not parse becomes 0, which expands to no
            // lines and fails the check below.
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                var g = s.Goods.FirstOrDefault(x => SetDocResolver.Normalize(x.Gtin) == SetDocResolver.Normalize(args[i]));
                if (g == null) { W("  нет в каталоге: " + args[i]); fail++; continue; }
                picked.Add((g, int.TryParse(args[i + 1], out var q) ? q : 0));
            }
            // The catalog is used only when no arguments follow the command. Hidden items and
            // items with no quantity are skipped.
            if (args.Length <= 1) picked.AddRange(s.Goods.Where(g => g.Selected && !g.Hidden && g.Quantity > 0).Select(g => (g, g.Quantity)));
            if (picked.Count == 0)
            {
                W("  отмеченных товаров с количеством нет — образец: набор из двух товаров");
                // The sample set holds SampleGtin ×2 and SampleGtin2 ×1, ordered as 3 sets.
                picked.Add((new GoodsItem { Gtin = "04600000000024", Name = "Набор", IsSet = true, SetComposition = SampleGtin + "×2, " + SampleGtin2 }, 3));
            }

            int total = 0;
            foreach (var (g, qty) in picked)
            {
                var lines = OrderExpander.Expand(g, qty);
                Ck(W, $"{g.Display} × {qty}: строк заказа {lines.Count}", lines.Count > 0, "количество должно быть больше нуля", ref fail);
                foreach (var line in lines)
                {
                    // Builds one OrderRequest for each expanded line, the shape CreateOrderAsync
                    // posts. Here it is only serialized and printed.
                    var req = new OrderRequest
                    {
                        ProductGroup = s.ProductGroup,
                        Attributes = new OrderAttributes { ContactPerson = s.ContactPerson },
                        Products = new List<OrderProduct> { new OrderProduct { Gtin = line.Gtin, Quantity = line.Quantity, CisType = line.CisType } }
                    };
                    string json = System.Text.Json.JsonSerializer.Serialize(req, JsonContext.Default.OrderRequest);
                    W($"    {line.Role,-9} {line.Gtin} × {line.Quantity} [{line.CisType}] {line.SourceNote}");
                    W("      " + json);
                    total += line.Quantity;
                }
                // Component lines must add up to the composition sum times the number of sets. For
                // the sample that is (2 + 1) × 3 = 9.
                var comp = OrderExpander.CompositionWithQty(g.SetComposition);
                if (g.IsSet && comp.Count > 0)
                    Ck(W, "состав набора умножен на число наборов", lines.Where(l => l.Role == OrderExpander.RoleComponent).Sum(l => l.Quantity) == comp.Sum(c => c.Qty) * qty, "", ref fail);
            }
            W($"  всего КМ к заказу: {total} (СУЗ: {(string.IsNullOrEmpty(s.OmsId) ? "ID не задан" : s.OmsId)}, группа {s.ProductGroup})");
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Ввод в оборот вхолостую: документ LP_INTRODUCE_GOODS без подписи и отправки =====
    public static int RunM7dry(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Ввод в оборот вхолостую: документ без подписи и отправки ---");
        try
        {
            // Коды: из аргументов, иначе последнего заказа архива.
            var codes = CodesFromArgs(args, 1);
            if (codes.Count == 0)
            {
                // Takes the newest archive record by Id that has codes.
                var last = OrderArchiveStore.ListAll().OrderByDescending(r => r.Id).FirstOrDefault(r => r.Codes.Count > 0);
                if (last != null) { codes = last.Codes; W($"  коды заказа архива {last.OrderId} ({last.Name}): {codes.Count}"); }
            }
            // With no codes at all the run ends here and reports one problem.
            if (codes.Count == 0) { W("  кодов нет: укажите коды или файл с кодами"); return Total(W, 1); }

            var unknown = new HashSet<string>(StringComparer.Ordinal);
            var groups = new List<(GoodsItem, List<string>)>();
            // Codes are grouped by GTIN. Groups not in the catalog are left out of the document
            // and reported by the check below.
            foreach (var byGtin in codes.GroupBy(CisCode.Gtin))
            {
                var g = s.Goods.FirstOrDefault(x => x.Gtin == byGtin.Key);
                if (g == null) unknown.Add(byGtin.Key);
                else groups.Add((g, byGtin.ToList()));
            }
            // Builds the document with today's date. Nothing is signed or sent.
            var doc = IntroduceDocument.Build(s, groups, DateTime.Today);
            string json = IntroduceDocument.Json(doc);
            W("  документ: " + (json.Length > 600 ? json[..600] + "…" : json));

            // An INN here counts as valid only with exactly 10 or 12 ASCII digits.
            bool Inn(string v) => v.Length is 10 or 12 && v.All(char.IsAsciiDigit);
            Ck(W, "ИНН участника, производителя и владельца заданы", Inn(doc.ParticipantInn) && Inn(doc.ProducerInn) && Inn(doc.OwnerInn),
                $"{doc.ParticipantInn}/{doc.ProducerInn}/{doc.OwnerInn}", ref fail);
            Ck(W, "все коды — товары каталога", unknown.Count == 0, "нет в каталоге: " + string.Join(", ", unknown), ref fail);
            // Each product line needs a TNVED code of exactly 10 ASCII digits. Up to three
            // offending codes are shown.
            Ck(W, "ТН ВЭД (10 цифр) у каждой строки", doc.Products.All(p => p.TnvedCode is { Length: 10 } t && t.All(char.IsAsciiDigit)),
                string.Join(", ", doc.Products.Where(p => p.TnvedCode is not { Length: 10 }).Select(p => p.UitCode).Take(3)), ref fail);
            Ck(W, "разрешительный документ у каждой строки", doc.Products.All(p => p.CertificateDocumentData != null),
                string.Join(", ", doc.Products.Where(p => p.CertificateDocumentData == null).Select(p => CisCode.Gtin(p.UitCode)).Distinct()), ref fail);
            Ck(W, "коды без повторов", doc.Products.Select(p => p.UitCode).Distinct().Count() == doc.Products.Count, "", ref fail);
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Наборы: состав, развёртка заказа, агрегация КМ =====
    public static int RunSettest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Наборы: состав с количеством, заказ состава, агрегация ---");
        try
        {
            const string Own = "04600000000024";
            // The expected result sums the repeats (2 + 3 = 5), pads the 13-digit code to
            // SampleGtin2, drops the word "мусор", and gives a bare GTIN a quantity of 1.
            var comp = OrderExpander.CompositionWithQty($"{SampleGtin}×2, 4601234567909, {SampleGtin}×3, мусор, {Own}");
            Ck(W, "состав: повторы сложены, короткий GTIN дополнен нулями",
                comp.SequenceEqual(new[] { (SampleGtin, 5), (SampleGtin2, 1), (Own, 1) }), string.Join(", ", comp), ref fail);

            // The set lists its own GTIN in its composition. The expected lines below contain no
            // component line for it.
            var set = new GoodsItem { Gtin = Own, Name = "Набор", IsSet = true, SetComposition = $"{SampleGtin}×2, {SampleGtin2}, {Own}" };
            var lines = OrderExpander.Expand(set, 3);
            // Three sets give one SET line ×3, SampleGtin 2 × 3 = 6 and SampleGtin2 1 × 3 = 3.
            Ck(W, "набор × 3: строка набора и строки состава",
                lines.Select(l => (l.Gtin, l.Quantity, l.CisType, l.Role)).SequenceEqual(new[]
                {
                    (Own, 3, "SET", "набор"), (SampleGtin, 6, "UNIT", OrderExpander.RoleComponent), (SampleGtin2, 3, "UNIT", OrderExpander.RoleComponent)
                }), string.Join("; ", lines.Select(l => $"{l.Gtin}×{l.Quantity} {l.CisType} {l.Role}")), ref fail);
            var unit = OrderExpander.Expand(new GoodsItem { Gtin = SampleGtin }, 2);
            Ck(W, "обычный товар — одна строка", unit.Count == 1 && unit[0].CisType == "UNIT" && unit[0].Role == "единица", "", ref fail);
            var kit = OrderExpander.Expand(new GoodsItem { Gtin = SampleGtin2, IsKit = true }, 1);
            Ck(W, "комплект — тип BUNDLE", kit.Count == 1 && kit[0].CisType == "BUNDLE", "", ref fail);
            // A quantity of 0 must give no lines at all, not a zero-quantity line.
            Ck(W, "ноль штук — пустой заказ", OrderExpander.Expand(set, 0).Count == 0, "", ref fail);

            var pool = new Dictionary<string, List<string>> { [SampleGtin] = ["a1", "a2", "a3", "a4"], [SampleGtin2] = ["b1"] };
            // Each set takes its composition from the pool in order, and a code once used is not
            // handed out again. The first set gets a1, a2, b1, and the second gets a3, a4 because
            // b1 is spent.
            var pairs = SetAggregator.Pair($"{SampleGtin}×2, {SampleGtin2}", ["s1", "s2"], pool);
            W("  агрегация: " + string.Join("; ", pairs.Select(p => p.SetCode + " ← " + string.Join(",", p.Nested))));
            Ck(W, "каждому набору — свои КМ состава, без повторов",
                pairs.Count == 2 && pairs[0].Nested.SequenceEqual(new[] { "a1", "a2", "b1" }) && pairs[1].Nested.SequenceEqual(new[] { "a3", "a4" }), "", ref fail);
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Статусы: класс проверки WB, тип КМ, состояние сверки =====
    public static int RunStatustest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Статусы: проверка кодов WB, тип КМ, состояние задания ---");
        try
        {
            // Expected classes: introduced or sold codes are green regardless of case; pending and
            // required are wait; filled, blank or unknown words are noverify; known error codes
            // and any other word starting with "sgtin" are red.
            var table = new (string Decision, string Class)[]
            {
                ("sgtinIntroduced", "green"), ("SGTINSOLDB2B", "green"), ("pending", "wait"), ("required", "wait"),
                ("filled", "noverify"), ("", "noverify"), ("  ", "noverify"), ("sgtinApplied", "red"), ("SgtinNotFound", "red"),
                ("sgtinНовыйСтатус", "red"), ("somethingNew", "noverify"),
            };
            foreach (var (d, cls) in table)
                Ck(W, $"«{d}» → {cls}", MetaSgtin.Classify(d) == cls, MetaSgtin.Classify(d), ref fail);
            Ck(W, "нет статуса — своя строка", new MetaSgtin().DecisionRu == "статус проверки ВБ не пришёл", "", ref fail);
            var m = new MetaSgtin { Decision = "sgtinApplied" };
            Ck(W, "ошибка показывается с кодом статуса", m.DecisionRu == "ошибка (sgtinApplied)", m.DecisionRu, ref fail);

            // IsSet wins over IsKit, null goods count as UNIT, and UNIT has an empty Russian
            // label.
            Ck(W, "тип КМ: набор / комплект / единица",
                CisType.For(new GoodsItem { IsSet = true, IsKit = true }) == "SET" && CisType.For(new GoodsItem { IsKit = true }) == "BUNDLE"
                && CisType.For(null) == "UNIT" && CisType.Ru("set") == "Набор" && CisType.Ru("UNIT") == "", "", ref fail);

            // A check with no Kiz must report its KIZ state as "нет" even when its link status is
            // "linked".
            var c = new FbsCheck { State = CheckState.NotInCatalog, LinkStatus = "linked" };
            Ck(W, "состояние задания по-русски", c.StateRu == "GTIN нет в каталоге" && c.LinkStateRu == "КИЗ привязан в WB" && c.KizStateRu == "нет",
                $"{c.StateRu} / {c.LinkStateRu} / {c.KizStateRu}", ref fail);
            Ck(W, "новое задание по умолчанию «готово»", new FbsCheck().StateRu == "готово", "", ref fail);
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Цикл FBS: чистая логика листа подбора и партий =====
    public static int RunCycletest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Цикл FBS: номера «Заказ N», порядок печати, подпись, партии ---");
        using var data = new TempData("cycletest");
        try
        {
            // Два цвета/размера; вторая часть стикера задаёт порядок внутри каждого.
            var chrt = new Dictionary<long, long> { [1] = 20, [2] = 10, [3] = 20, [4] = 10, [5] = 20 };
            var st = new Dictionary<long, FbsSticker>
            {
                [1] = new() { OrderId = 1, PartB = "0500" }, [2] = new() { OrderId = 2, PartB = "0300" }, [3] = new() { OrderId = 3, PartB = "0100" },
                [4] = new() { OrderId = 4, PartB = "0200" }, [5] = new() { OrderId = 5, PartB = "0900" },
            };
            // Order 3 appears twice to show that numbering and printing take each order once.
            var ids = new List<long> { 5, 4, 3, 2, 1, 3 };
            var nums = FbsCycle.NumberLines(ids, chrt, st, null).ToDictionary(x => x.Item1, x => x.Item2);
            W("  номера: " + string.Join(", ", nums.OrderBy(x => x.Key).Select(x => $"{x.Key}→{x.Value}")));
            // Within chrtId 10, PartB 0200 and 0300 give orders 4→1 and 2→2. Within chrtId 20,
            // PartB 0100, 0500 and 0900 give orders 3→1, 1→2 and 5→3.
            Ck(W, "нумерация с 1 внутри цвета/размера, по второй части стикера",
                nums.Count == 5 && nums[4] == "1" && nums[2] == "2" && nums[3] == "1" && nums[1] == "2" && nums[5] == "3", "", ref fail);
            var order = FbsCycle.OrderForPick(ids, _ => null, chrt, st, chrt);
            Ck(W, "печать блоками листа, без повторов", order.SequenceEqual(new long[] { 4, 2, 3, 1, 5 }), string.Join(",", order), ref fail);
            // With no stickers or chrtIds, the callback supplies the second parts: 0001 for order
            // 8 and 0002 for order 7, so order 8 is numbered first.
            var byFeed = FbsCycle.NumberLines([7, 8], new(), new(), o => o == 7 ? "0002" : "0001");
            Ck(W, "нет стикера — вторая часть из ленты", byFeed.SequenceEqual(new[] { (8L, "1"), (7L, "2") }), string.Join(",", byFeed), ref fail);

            // The expected rows keep the article and only the first colour. The empty size adds no
            // row.
            var cap = FbsCycle.PickCaptionRows(true, "Снуд, детский", "SN430DEV", "бежевый, серый", "");
            Ck(W, "подпись: пустой размер выпадает", cap.SequenceEqual(new[] { "SN430DEV", "бежевый" }), string.Join(" | ", cap), ref fail);

            // Orders 11 and 12 are ready with no KIZ, 13 has a manual KIZ, 14 has no GTIN, 15 is
            // already marked, and 16 is ambiguous.
            var checks = new List<FbsCheck>
            {
                new() { OrderId = 11, Gtin = SampleGtin, State = CheckState.Ready, Article = "SN1" },
                new() { OrderId = 12, Gtin = SampleGtin, State = CheckState.Ready, Article = "SN1" },
                new() { OrderId = 13, Gtin = SampleGtin, State = CheckState.Ready, Kiz = SampleKiz, KizManual = true },
                new() { OrderId = 14, Gtin = "", State = CheckState.NoBarcodeMatch },
                new() { OrderId = 15, Gtin = SampleGtin2, State = CheckState.AlreadyMarked, Kiz = "01" + SampleGtin2 + "21XYZ0000000001" },
                new() { OrderId = 16, Gtin = SampleGtin2, State = CheckState.Ambiguous },
            };
            var groups = FbsGroups.Build(checks, out int noGtin);
            W("  партии: " + FbsGroups.Summarize(groups));
            // Only orders 11 and 12 go to ordering and 13 stands alone as WithKiz. The
            // already-marked and ambiguous checks form no group.
            Ck(W, "к заказу — готовые без кода, с КИЗ — отдельно",
                groups.Select(g => (g.Kind, g.Gtin, g.Count, g.CountToOrder)).SequenceEqual(new[]
                { (FbsGroupKind.ToOrder, SampleGtin, 2, 2), (FbsGroupKind.WithKiz, SampleGtin, 1, 0) }),
                string.Join("; ", groups.Select(g => $"{g.Kind} {g.Gtin} {g.Count}/{g.CountToOrder}")), ref fail);
            Ck(W, "без GTIN и кода — в счётчик, уже в WB — мимо", noGtin == 1, "noGtin=" + noGtin, ref fail);
            // With nothing selected, every check goes to preparation. Once one is selected, only
            // the selected ones go.
            Ck(W, "к подготовке без отметок — все видимые", FbsGroups.SelectForPrep(checks).Count == checks.Count, "", ref fail);
            checks[1].Selected = true;
            Ck(W, "к подготовке — только отмеченные", FbsGroups.SelectForPrep(checks).SequenceEqual([checks[1]]), "", ref fail);
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Локальные данные: запись и чтение каждого хранилища =====
    public static int RunDatatest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Локальные данные: настройки, каталог, архив, пары ШК↔GTIN, FBS ---");
        using var data = new TempData("datatest");
        W("  каталог данных: " + AppPaths.DataDir);
        try
        {
            // Saved in the older form with account fields and no cabinets. Load is expected to
            // move them into one cabinet named "Основной".
            AppData.Save(new AppSettings { ParticipantInn = "7700000001", WbToken = "token-1", LabelSize = "43x25" });
            var back = AppData.Load();
            Ck(W, "настройки: записаны и прочитаны", back.ParticipantInn == "7700000001" && back.ParseLabelSize() == (43, 25), SettingsStore.ConfigFilePath, ref fail);
            Ck(W, "настройки: старый формат переведён в кабинет «Основной»", back.Cabinets.Count == 1 && Cabinets.Active(back)?.WbToken == "token-1",
                string.Join(", ", back.Cabinets.Select(c => c.Name)), ref fail);

            CatalogStore.SaveGoods([new GoodsItem { Gtin = SampleGtin, Name = "Снуд", Barcodes = [SampleBarcode], Quantity = 4 }]);
            // Saving a second time under the same GTIN must replace the first record, not add
            // another.
            CatalogStore.SaveGoods([new GoodsItem { Gtin = SampleGtin, Name = "Снуд детский", Barcodes = [SampleBarcode], Quantity = 4 }]);
            var goods = CatalogStore.LoadGoods();
            Ck(W, "каталог: товар перезаписан по GTIN", goods.Count == 1 && goods[0].Name == "Снуд детский" && goods[0].Barcodes.SequenceEqual([SampleBarcode]), "", ref fail);
            CatalogStore.ClearQuantities(goods);
            Ck(W, "каталог: количества сброшены", CatalogStore.LoadGoods().All(g => g.Quantity == 0), "", ref fail);

            OrderArchiveStore.Save("ord-1", "blk-1", SampleGtin, "Снуд", 1, "EMITTED", [SampleKiz]);
            OrderArchiveStore.UpdateStatusByOrderId("ord-1", "APPLIED");
            var arch = OrderArchiveStore.ListAll();
            Ck(W, "архив: заказ с кодами и статусом", arch.Count == 1 && arch[0].Status == "APPLIED" && arch[0].Codes.SequenceEqual([SampleKiz]), "", ref fail);
            // Deletes Id 0 when the archive came back empty, so the next check still runs.
            OrderArchiveStore.Delete(arch.Count > 0 ? arch[0].Id : 0);
            Ck(W, "архив: запись удалена", OrderArchiveStore.ListAll().Count == 0, "", ref fail);
            HistoryStore.Add("DIAG", SampleGtin, "Снуд", 1, "ord-1", null, null, null, "OK", "проверка");
            Ck(W, "журнал операций: файл есть", File.Exists(Path.Combine(AppPaths.DataDir, "history.db")), "", ref fail);

            GtinPairStore.MergePairs([new GtinPair { Barcode = SampleBarcode, Gtin = SampleGtin, UniqueKiz = 3, Source = "проверка" }], "проверка");
            Ck(W, "пары ШК↔GTIN: пара находится по ШК", GtinPairStore.FindGtins(SampleBarcode).Any(p => p.Gtin == SampleGtin && p.UniqueKiz == 3), "", ref fail);

            ManualKizStore.Set("101", SampleKiz);
            // The cache is dropped so the value must come back from storage.
            ManualKizStore.Invalidate();
            Ck(W, "ручные КИЗ: переживают перечитывание", ManualKizStore.All().GetValueOrDefault("101") == SampleKiz, "", ref fail);
            StickerStore.Put([new FbsSticker { OrderId = 101, PartA = "1234567", PartB = "0042" }]);
            Ck(W, "стикеры: «partA partB» по заданию", StickerStore.Get("101") == "1234567 0042", StickerStore.Get("101"), ref fail);
            FbsLinkStore.Save(new FbsLink { OrderId = "101", Kiz = SampleKiz, Status = "linked" });
            var link = FbsLinkStore.ByOrderId().GetValueOrDefault("101");
            Ck(W, "привязки КИЗ: запись со временем", link?.Kiz == SampleKiz && link.At.Length > 0, "", ref fail);
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Кабинеты: перевод старых настроек, переключение, имена =====
    public static int RunCabtest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Кабинеты: перевод старых настроек, переключение ---");
        try
        {
            // Only this line reads the real settings. Every check below works on new AppSettings
            // objects that are never saved.
            W($"  в ваших настройках кабинетов {s.Cabinets.Count}, активный: {Cabinets.Active(s)?.Name ?? "(нет)"}");
            // Empty settings have nothing to migrate, so it must return false.
            Ck(W, "чистая установка — без кабинетов", !Cabinets.MigrateIfNeeded(new AppSettings()), "", ref fail);

            var old = new AppSettings { OmsId = "oms-1", ParticipantInn = "7700000001", WbToken = "wb-1", PrinterName = "Label-1" };
            Ck(W, "старый формат → «Основной»", Cabinets.MigrateIfNeeded(old) && old.Cabinets.Count == 1 && old.ActiveCabinet == "Основной", "", ref fail);
            // Once cabinets exist, migration must report that nothing was done.
            Ck(W, "второй раз не переводится", !Cabinets.MigrateIfNeeded(old), "", ref fail);
            Cabinets.EnsureSettings(old);
            var main = old.Cabinets[0];
            Ck(W, "Id активного найден по имени, настройки сняты", old.ActiveCabinetId == main.Id && main.Settings.Captured && main.Settings.PrinterName == "Label-1", "", ref fail);

            // "основной" differs only in case from the existing "Основной", and it is expected to
            // get the suffix " 2".
            var second = new Cabinet { Name = Cabinets.UniqueName(old, "основной"), ParticipantInn = "7700000002", WbToken = "wb-2", Settings = new CabinetSettings { PrinterName = "Label-2", Captured = true } };
            Ck(W, "имя нового — без совпадений", second.Name == "основной 2", second.Name, ref fail);
            old.Cabinets.Add(second);
            // EnsureIds must report a change and give the new cabinet a 12-character Id.
            Ck(W, "кабинет без Id получает Id", Cabinets.EnsureIds(old) && second.Id.Length == 12, second.Id, ref fail);

            // Переключение: снять текущий, взять учётку и настройки нового.
            main.CaptureFrom(old); main.Settings.CaptureFrom(old);
            // The active cabinet is set by both Id and name before the new one's account and
            // settings are applied.
            old.ActiveCabinetId = second.Id; old.ActiveCabinet = second.Name;
            second.ApplyTo(old); second.Settings.ApplyTo(old);
            Ck(W, "после переключения — учётка и принтер нового", Cabinets.Active(old) == second && old.ParticipantInn == "7700000002" && old.PrinterName == "Label-2", "", ref fail);
            Ck(W, "токен WB — активного кабинета", FbsPipeline.ResolveWbToken(old) == ("wb-2", $"кабинет «{second.Name}»"), FbsPipeline.ResolveWbToken(old).ToString(), ref fail);
            Ck(W, "прежний кабинет сохранил свою учётку", main.ParticipantInn == "7700000001" && main.WbToken == "wb-1" && main.Settings.PrinterName == "Label-1", "", ref fail);

            second.WbToken = "wb-3";
            // The previous token "wb-2" is passed after the change. The check expects the INN
            // derived from the old token to be cleared.
            second.InvalidateTokenDerived("wb-2");
            Ck(W, "смена токена сбрасывает ИНН кабинета", second.ParticipantInn == "", "", ref fail);
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }
}
