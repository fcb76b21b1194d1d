/*
 * Command-line diagnostics for label and pick-list logic. Each test writes readable lines through
 * the W callback and returns 0 when every check passed or 1 when any failed. RunPicktest takes
 * paths and a pick number from args and covers three areas: stamping the pick number onto a
 * marketplace sticker PNG, building a pick sticker with a caption, and numbering and ordering
 * orders on the pick list. RunKiztest points the data directory at a fresh temp folder and runs
 * manually entered marking codes through validation, storage, replacement and clearing. CkSink
 * records each check and raises the shared failure flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Avalonia.Threading;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

internal static partial class Diag
{
    public static int RunPicktest(Action<string> W, AppSettings s, string[] args, string thumb, string outFile, StringBuilder sb)
    {
        // Any failed section sets this to 1, and later sections still run, so one run reports
        // every area.
        int diagFail = 0;
        W("");
        W("--- Подмена плашки «WB» на номер листа подбора ---");

        // args[0] is not read here. args[1] is the source sticker PNG, args[2] is the pick number
        // (default "7") and args[3] is the output folder (default is the system temp folder).
        string src = args.Length > 1 ? args[1] : "";
        string pickNo = args.Length > 2 ? args[2] : "7";
        string dir = args.Length > 3 ? args[3] : Path.GetTempPath();
        // A missing source file fails only this first section. The synthetic caption checks below
        // run without it.
        if (!File.Exists(src)) { W("  нет файла: " + src); diagFail = 1; }
        else try
        {
            Directory.CreateDirectory(dir);
            // The renderer takes and returns base64 PNG text. Comparing the result with the input
            // string shows whether anything was stamped.
            string stock = Convert.ToBase64String(File.ReadAllBytes(src));
            string patched = LabelRenderer.ApplyPickNoToPng(stock, pickNo);
            W("  подмена сработала: " + (patched != stock ? "да" : "нет"));

            string outPng = Path.Combine(dir, Path.GetFileNameWithoutExtension(src) + "-pick" + pickNo + ".png");
            File.WriteAllBytes(outPng, Convert.FromBase64String(patched));
            W("  нативный PNG: " + outPng);

            // Layout comes from freshly loaded settings, not from the s parameter, so label size,
            // module, density, speed and driver mode match what is currently saved.
            var s2 = AppData.Load();
            var layout = new LabelLayout { WidthMm = s2.ParseLabelSize().w, HeightMm = s2.ParseLabelSize().h,
                Module = s2.LabelModule, Density = s2.PrintDensity, Speed = s2.PrintSpeed,
                ViaDriver = s2.LabelPrintViaDriver };
            string outPrint = Path.Combine(dir, Path.GetFileNameWithoutExtension(src) + "-pick" + pickNo + "-print.png");
            if (LabelRenderer.SaveStickerPreview(patched, layout, outPrint, pickNo))
                W($"  превью печати: {outPrint} ({layout.WidthPx}x{layout.HeightPx})");
            else W("  превью печати: FAIL");
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); diagFail = 1; }

        W("");
        W("--- Стикер подбора: 85% + подпись ---");
        try
        {
            var s2 = AppData.Load();
            var layout = new LabelLayout { WidthMm = s2.ParseLabelSize().w, HeightMm = s2.ParseLabelSize().h,
                Module = s2.LabelModule, Density = s2.PrintDensity, Speed = s2.PrintSpeed,
                ViaDriver = s2.LabelPrintViaDriver };

            // With the first argument true the article comes first and the title is dropped. The
            // colour is cut at its first comma, so the expected rows are SN430DEV | песочный |
            // 5-10 лет.
            var caption = FbsCycle.PickCaptionRows(true, "Снуд детский", "SN430DEV", "песочный, бежевый меланж", "5-10 лет");
            CkSink("подпись: артикул первой строкой", caption.Count == 3 && caption[0] == "SN430DEV" && caption[1] == "песочный" && caption[2] == "5-10 лет", string.Join(" | ", caption), ref diagFail);
            var caption2 = FbsCycle.PickCaptionRows(false, "Снуд детский", "SN430DEV", "бежевый", "5-10 лет");
            CkSink("подпись: название первой строкой", caption2.Count == 3 && caption2[0] == "Снуд детский", string.Join(" | ", caption2), ref diagFail);
            // With an empty title, colour and size, only the article remains, as a single row.
            // This guards against a blank caption.
            var capOff = FbsCycle.PickCaptionRows(false, "", "SN430DEV", "", "");
            CkSink("подпись: нет названия — печатаем артикул, а не пустоту", capOff.Count == 1 && capOff[0] == "SN430DEV", string.Join(" | ", capOff), ref diagFail);
            var long1 = FbsCycle.PickCaptionRows(false, "снуд детский вязаный, шарф-хомут", "SN430DEV", "бежевый, серый", "5-10 лет");
            CkSink("подпись: название до запятой", long1.Count == 3 && long1[0] == "снуд детский вязаный" && long1[1] == "бежевый", string.Join(" | ", long1), ref diagFail);
            // FirstTitle keeps the text before the first comma with no trailing space, and text
            // without a comma is returned whole.
            CkSink("подпись: первая часть названия — без запятой", FbsCycle.FirstTitle("Снуд детский вязаный, шарф - хомут") == "Снуд детский вязаный", FbsCycle.FirstTitle("Снуд детский вязаный, шарф - хомут"), ref diagFail);
            CkSink("подпись: название без запятой не режется", FbsCycle.FirstTitle("Снуд детский") == "Снуд детский", "", ref diagFail);

            // Картинка-заглушка в размер точек печати: чёрная полоса слева и квадрат посередине.
            int w = layout.WidthPx, h = layout.HeightPx;
            // The test image is exactly WidthPx×HeightPx dots. A black stripe covers the left
            // tenth, and there is a 40×80 coloured square just right of centre. The square
            // averages (245+86+159)/3 = 163, above the 128 dark threshold, so only the stripe
            // counts as dark.
            string stockA;
            using (var bmp = new SkiaSharp.SKBitmap(w, h, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque))
            {
                using (var cv = new SkiaSharp.SKCanvas(bmp))
                {
                    cv.Clear(SkiaSharp.SKColors.White);
                    using (var fill = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black })
                        cv.DrawRect(new SkiaSharp.SKRect(0, 0, w / 10f, h), fill);
                    using (var fill = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(245, 86, 159) })
                        cv.DrawRect(new SkiaSharp.SKRect(w / 2f, h / 2f - 40, w / 2f + 40, h / 2f + 40), fill);
                }
                using var img = SkiaSharp.SKImage.FromBitmap(bmp);
                using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                stockA = Convert.ToBase64String(data.ToArray());
            }

            // Pick number "7" with three caption rows must produce a new image at the same print
            // size.
            string stickerPrint = LabelRenderer.BuildPickStickerPng(stockA, layout, "7", new[] { "SN430DEV", "бежевый", "5-10 лет" });
            CkSink("картинка пересобрана", stickerPrint != stockA, "", ref diagFail);
            using (var pickPrint = SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(stickerPrint)))
            {
                CkSink("размер = точки печати", pickPrint != null && pickPrint.Width == w && pickPrint.Height == h, pickPrint != null ? $"{pickPrint.Width}x{pickPrint.Height}, ждали {w}x{h}" : "не разобралась", ref diagFail);
                if (pickPrint != null)
                {
                    // The sticker is expected to shrink into the left 85% of the width and the
                    // caption to go into the remaining strip. For example, a width of 400 puts the
                    // split at column 340.
                    int mid = (int)Math.Round(w * 0.85f);
                    int leftDark = 0, rightDark = 0;
                    for (int yy = 0; yy < pickPrint.Height; yy++)
                        for (int xx = 0; xx < pickPrint.Width; xx++)
                        {
                            var px = pickPrint.GetPixel(xx, yy);
                            // A pixel counts as dark when its mean channel value is below 128. The
                            // same rule is used in every pixel scan below.
                            if ((px.Red + px.Green + px.Blue) / 3 < 128)
                            {
                                if (xx < mid) { leftDark++; } else { rightDark++; }
                            }
                        }
                    CkSink("стикер ужат и прижат влево", leftDark > 0, "тёмных слева " + leftDark, ref diagFail);
                    CkSink("подпись в правой полосе", rightDark > 0, "тёмных справа " + rightDark, ref diagFail);
                    int pxMin = int.MaxValue, pxMax = -1;
                    for (int yy = 0; yy < pickPrint.Height; yy++)
                        for (int xx = 0; xx < pickPrint.Width; xx++)
                        {
                            var px = pickPrint.GetPixel(xx, yy);
                            if ((px.Red + px.Green + px.Blue) / 3 < 128)
                            {
                                if (xx < pxMin) pxMin = xx;
                                if (xx > pxMax) pxMax = xx;
                            }
                        }
                    // The rightmost dark column must stop short of the last pixel column, which
                    // shows the caption text did not run off the edge.
                    CkSink("подпись не вылезает за правый край", pxMax < pickPrint.Width - 1, "правый край " + pxMax, ref diagFail);
                }
            }

            // With no pick number and no rows, the builder must return the input string unchanged,
            // which is checked by equality.
            string stickerOff = LabelRenderer.BuildPickStickerPng(stockA, layout, "", Array.Empty<string>());
            CkSink("без подписи и номера картинка не трогается", stickerOff == stockA, "", ref diagFail);

            // All three dictionaries are keyed by the same sticker key "1" and use ordinal
            // comparison. ApplyPickStyles replaces the PNG in pngNoCaption in place.
            var pickCaptions = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal) { ["1"] = new[] { "SN430DEV", "бежевый", "5-10 лет" } };
            var pickNos = new Dictionary<string, string>(StringComparer.Ordinal) { ["1"] = "7" };
            var pngNoCaption = new Dictionary<string, string>(StringComparer.Ordinal) { ["1"] = stockA };
            // With the caption flag false, the pick number is still applied, so the image changes,
            // but nothing dark may appear right of the 85% split.
            FbsCycle.ApplyPickStyles(pngNoCaption, pickNos, layout, pickCaptions, false);
            CkSink("галочка снята: номер подбора всё равно ставится", pngNoCaption["1"] != stockA, "", ref diagFail);
            using (var noCap = SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(pngNoCaption["1"])))
            {
                CkSink("галочка снята: размер стикера не меняется (как обычно)", noCap != null && noCap.Width == w && noCap.Height == h, noCap != null ? $"{noCap.Width}x{noCap.Height}" : "не разобралась", ref diagFail);
                int mid = (int)Math.Round(w * 0.85f);
                int darkRight = 0;
                if (noCap != null)
                    for (int yy = 0; yy < noCap.Height; yy++)
                        for (int xx = mid; xx < noCap.Width; xx++)
                        {
                            var px = noCap.GetPixel(xx, yy);
                            if ((px.Red + px.Green + px.Blue) / 3 < 128) darkRight++;
                        }
                CkSink("галочка снята: подписи справа нет", darkRight == 0, "тёмных справа " + darkRight, ref diagFail);
            }
            var pngWithCaption = new Dictionary<string, string>(StringComparer.Ordinal) { ["1"] = stockA };
            // Same input with the flag true: dark pixels must now appear in the right strip.
            FbsCycle.ApplyPickStyles(pngWithCaption, pickNos, layout, pickCaptions, true);
            using (var on = SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(pngWithCaption["1"])))
            {
                int mid = (int)Math.Round(w * 0.85f);
                int darkRight = 0;
                if (on != null)
                    for (int yy = 0; yy < on.Height; yy++)
                        for (int xx = mid; xx < on.Width; xx++)
                        {
                            var px = on.GetPixel(xx, yy);
                            if ((px.Red + px.Green + px.Blue) / 3 < 128) darkRight++;
                        }
                CkSink("галочка стоит: подпись справа печатается", darkRight > 0, "тёмных справа " + darkRight, ref diagFail);
            }

            // When the real source sticker exists, the caption layout is repeated on it and the
            // result is saved as <name>-caption-print.png for visual inspection.
            if (File.Exists(src))
            {
                string withCap = LabelRenderer.BuildPickStickerPng(Convert.ToBase64String(File.ReadAllBytes(src)), layout, pickNo, new[] { "SN430DEV", "бежевый", "5-10 лет" });
                string outCaptionPrint = Path.Combine(dir, Path.GetFileNameWithoutExtension(src) + "-caption-print.png");
                File.WriteAllBytes(outCaptionPrint, Convert.FromBase64String(withCap));
                W($"  настоящий стикер с подписью: {outCaptionPrint} ({layout.WidthPx}x{layout.HeightPx})");

                using var real = SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(withCap));
                int mid = (int)Math.Round(layout.WidthPx * 0.85f);
                int l = 0; int rr = 0;
                for (int yy = 0; yy < real.Height; yy++)
                    for (int xx = 0; xx < real.Width; xx++)
                    {
                        var px = real.GetPixel(xx, yy);
                        if ((px.Red + px.Green + px.Blue) / 3 < 128)
                        {
                            if (xx < mid) { l++; } else { rr++; }
                        }
                    }
                CkSink("стикер ужат и прижат влево (настоящий)", l > 0, "тёмных слева " + l, ref diagFail);
                CkSink("подпись справа от стикера (настоящий)", rr > 0, "тёмных справа " + rr, ref diagFail);
            }
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); diagFail = 1; }

        W("");
        W("--- Номер «Заказ N»: сверка правила с листом подбора заказчика ---");
        try
        {
            // chrtByOrder maps each order to its colour/size group, stickers holds each order's
            // PartB, and expect holds the number the pick list shows.
            var chrtByOrder = new Dictionary<long, long>();
            var stickers = new Dictionary<long, FbsSticker>();
            var expect = new Dictionary<long, string>();
            var box = new List<long>();

            // Номер в листе подбора идёт отдельно внутри каждого цвета/размера.
            var feeds = new[]
            {
                (chrt: 752072469L, feed: "6007632227:0586,6012402380:0797,6011363597:1153,6006890482:1178,6007089785:1582,6007691920:2170,6008408178:2856,6003223621:2919,6003575416:3616,6011287709:4540,6012651015:5269,6008400861:5321,6010401574:7482,6006659611:7497,6011601396:8066,6006765829:9019,6007038680:9108"),
                (chrt: 752072467L, feed: "6009316059:0366,6008933897:1116,6008699261:2048,6006402375:2697,6008632944:3805,6007703551:4430,6010408848:4652,6009520838:5749,6006965711:6301,6008039534:7025,6006100928:7462,6010382366:8112"),
            };
            // Each feed is a comma-separated list of order:PartB pairs already in ascending PartB
            // order. So the expected number is the 1-based position within its own group. The
            // first group has 17 entries and the second has 12.
            foreach (var (chrt, feed) in feeds)
            {
                int group = 0;
                foreach (var pair in feed.Split(','))
                {
                    var kv = pair.Split(':');
                    long order = long.Parse(kv[0]);
                    box.Add(order);
                    chrtByOrder[order] = chrt;
                    stickers[order] = new FbsSticker { OrderId = order, PartB = kv[1] };
                    expect[order] = (++group).ToString();
                }
            }

            // The orders are passed in reverse so that a correct result cannot come from simply
            // following input order. NumberLines yields (order, number) pairs.
            var got = FbsCycle.NumberLines(box.AsEnumerable().Reverse().ToList(), chrtByOrder, stickers, null).ToDictionary(x => x.Item1, x => x.Item2);

            // An order counts as a mismatch when it got no number or a different one. Up to three
            // mismatches are printed.
            int diff = expect.Count(kv => !got.TryGetValue(kv.Key, out var t) || t != kv.Value);
            W($"  заданий в листе {expect.Count} (2 цвета/размера, 17 + 12), расхождений: {diff}");
            foreach (var kv in expect.Where(kv => !got.TryGetValue(kv.Key, out var t) || t != kv.Value).Take(3))
                W($"    FAIL {kv.Key}: в листе «Заказ {kv.Value}», получено " + (got.TryGetValue(kv.Key, out var t) ? $"«Заказ {t}»" : "нет номера"));
            W("  " + (diff == 0 ? "ok  " : "FAIL") + " нумерация совпадает с листом подбора");

            // Each group must contain a number "1", which shows numbering restarts per group. An
            // order missing from chrtByOrder maps to 0 and is not counted.
            var both = new[] { 752072469L, 752072467L }.Select(c => got.Count(x => chrtByOrder.GetValueOrDefault(x.Key) == c && x.Value == "1")).ToList();
            W("  " + (both.All(n => n > 0) ? "ok  " : "FAIL") + " «Заказ 1» есть в каждом цвете/размере: " + string.Join(" + ", both));
            if (diff != 0 || both.Any(n => n == 0)) diagFail = 1;

            var chrtOf = chrtByOrder.ToDictionary(k => k.Key, v => v.Value);
            var printed = FbsCycle.OrderForPick(box.AsEnumerable().Reverse().ToList(), o => stickers.TryGetValue(o, out var st) ? st.PartB : null, chrtByOrder, stickers, chrtOf);
            // Expected print order is the whole 752072467 group sorted by PartB, followed by the
            // 752072469 group sorted the same way.
            var expectedOrder = box.Where(o => chrtOf.GetValueOrDefault(o) == 752072467L).OrderBy(o => stickers[o].PartB).Concat(box.Where(o => chrtOf.GetValueOrDefault(o) == 752072469L).OrderBy(o => stickers[o].PartB)).ToList();
            W("  " + (printed.SequenceEqual(expectedOrder) ? "ok  " : "FAIL") + " порядок печати — блоками листа (беж, затем белый)");
            if (!printed.SequenceEqual(expectedOrder)) diagFail = 1;
        }
        catch (Exception ex) { W("  FAIL: " + ex); diagFail = 1; }

        return diagFail;
    }

    /// <summary>Дать UI-потоку доработать очередь.</summary>
    private static void Settle()
    {
        // Three rounds of running queued UI jobs with a 150 ms pause, then one final round. This
        // lets work posted during the pauses also complete.
        for (int i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(150);
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Число страниц в PDF по объекту Pages.</summary>
    private static int CountPdfPages(string path)
    {
        try
        {
            // The file is read as ASCII text and searched with regular expressions. The first
            // match of a Pages dictionary with a Count entry gives the answer.
            string raw = Encoding.ASCII.GetString(File.ReadAllBytes(path));
            var m = Regex.Match(raw, @"/Type\s*/Pages[^>]*?/Count\s+(\d+)", RegexOptions.Singleline);
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n)) return n;
            // Without a usable Count, it counts "/Type /Page" entries whose next character is not
            // "s", so Pages nodes are excluded. Any read error returns -1.
            return Regex.Matches(raw, @"/Type\s*/Page[^s]").Count;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Штрих-код товара для этикетки из каталога: сначала 14-значный, иначе первый подходящий.
    /// </summary>
    private static string LabelBarcodeFromSettings(AppSettings s, string code)
    {
        // The code is reduced to its GTIN, and the first catalogue item with that GTIN is used.
        // Without a match the result is "".
        string gtin = CisCode.Gtin(code);
        var g = s.Goods.FirstOrDefault(x => x.Gtin == gtin);
        if (g == null) return "";
        // Barcodes are normalised and filtered. The first 14-character one wins, otherwise the
        // first that passed, otherwise "".
        var codes = g.Barcodes.Select(BarcodeGtin.NormalizeBarcode).Where(BarcodeGtin.LabelCodeOk).ToList();
        return codes.FirstOrDefault(x => x.Length == 14) ?? codes.FirstOrDefault() ?? "";
    }

    /// <summary>Ручной ввод КИЗ: проверка, сохранение, замена, очистка.</summary>
    public static int RunKiztest(Action<string> W, AppSettings s, string[] args, string thumb, string outFile, StringBuilder sb)
    {
        W("");
        W("--- Ручные КИЗ: ввод, хранение, проверка ---");

        // Каталог данных отдельный: иначе проба писала бы в настоящий файл.
        string dir = Path.Combine(Path.GetTempPath(), "zendetro-kiztest");
        // The folder is wiped first so records from an earlier run cannot make the storage checks
        // pass. A failed delete is ignored.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        Directory.CreateDirectory(dir);
        // The previous value is kept so the finally block can restore it. Setting null there
        // removes a variable that was not set before.
        string? envOld = Environment.GetEnvironmentVariable("ZENDETRO_DATA_DIR");
        Environment.SetEnvironmentVariable("ZENDETRO_DATA_DIR", dir);
        bool all = false;
        try
        {
            const string gtinA = "04659168193640";
            string codeA = "01" + gtinA + "215TEST000000001";
            string codeWrongGtin = "0104659168193633215LoH.m)BqBoSa"; // не тот товар
            // Drops cached store state so the first reads come from the temp folder.
            ManualKizStore.Invalidate();
            var c = new FbsCheck { OrderId = 5815304291L, Gtin = gtinA };

            // Shows whether a code was accepted, whether it is marked manual, and the validation
            // error text.
            void Show(string name)
            {
                W($"  {name,-38} Kiz='{(c.Kiz.Length > 0 ? "есть" : "пусто")}' " +
                  $"ручной={c.KizManual} ошибка='{c.KizError}'");
            }

            // 1. пусто
            c.KizInput = "";
            Show("1. пусто");

            // 2. слишком короткий
            c.KizInput = "0104659168193640";
            Show("2. короткий");

            // 3. без GTIN
            c.KizInput = "abcdefghijklmnopqrstuvwxyz";
            Show("3. без GTIN");

            // 4. GTIN чужого товара
            c.KizInput = codeWrongGtin;
            Show("4. GTIN чужого товара");

            // 5. свой код сохраняется
            c.KizInput = codeA;
            Show("5. свой код");

            // 6. после перезапуска программы — код на месте
            ManualKizStore.Invalidate();
            var saved = ManualKizStore.All();
            bool afterRestart = saved.TryGetValue("5815304291", out var keptCode) && keptCode == codeA;
            W($"  6. после перезапуска: {(afterRestart ? "ок" : "ОШИБКА")} (записей {saved.Count})");

            // 7. замена: другой код встаёт на то же место
            string codeB = "01" + gtinA + "215TEST000000002";
            c.KizInput = codeB;
            ManualKizStore.Invalidate();
            bool replaced = ManualKizStore.All().TryGetValue("5815304291", out var k) && k == codeB;
            W($"  7. замена кода: " + (replaced ? "ок" : "ОШИБКА"));

            // 8. очистка: пустое поле убирает запись
            c.KizInput = "";
            ManualKizStore.Invalidate();
            // Clearing must remove the stored record and also leave the check with no code.
            bool cleared = !ManualKizStore.All().ContainsKey("5815304291") && !c.HasKiz;
            W($"  8. очистка: {(cleared ? "ок" : "ОШИБКА")} (записей {ManualKizStore.All().Count})");

            // Only steps 6–8 decide the outcome.
            all = afterRestart && replaced && cleared;
            W("  ИТОГ: " + (all ? "всё сошлось" : "ОШИБКА"));
        }
        finally
        {
            // Restores the variable even when a step throws, and invalidates again so later code
            // does not read cached state from the temp folder.
            Environment.SetEnvironmentVariable("ZENDETRO_DATA_DIR", envOld);
            ManualKizStore.Invalidate();
        }
        // A failed check counts as one issue for the caller.
        return all ? 0 : 1;
    }
}
