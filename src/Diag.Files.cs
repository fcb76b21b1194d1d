/*
 * Runs four diagnostics of label output, each ending with a pass/fail total. The first renders one
 * label to PNG and reads its DataMatrix back. The second puts one label per code into a single
 * PDF. The third checks PDF page count and page size for several label sizes. The fourth sends a
 * test label to a printer. Each run logs through W and records checks with Ck, which adds to the
 * shared fail counter by ref. An exception counts as one more failure, and Total reports the
 * result. Every page is built by PageFor from the settings, the code, a 1-based index and all
 * stored WB cards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

/// <summary>Этикетки в файл, PDF и на принтер — настоящими службами печати.</summary>
internal static partial class Diag
{
    /// <summary>Страница этикетки для кода — по правилу окна (каталог и карточки WB).</summary>
    private static LabelPdfService.LabelPage PageFor(AppSettings s, string code, int index) =>
        LabelPdfService.PageFor(s, code, index, WbCardStore.All());

    // ===== Этикетка в PNG: размер по настройкам, DataMatrix читается обратно =====
    public static int RunLabel(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Этикетка в файл ---");
        try
        {
            // The code from args[1] is normalised by CisCode.FullKm, and without it the sample
            // code is used; args[2] can override the temp PNG path.
            string code = args.Length > 1 ? CisCode.FullKm(args[1]) : SampleKiz;
            string path = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "zendetro-label.png");
            var layout = LayoutOf(s);
            var p = PageFor(s, code, 1);
            using (var bmp = LabelRenderer.RenderLabel(layout, p.Code, p.Name, p.Index, p.Extra, p.Barcode, p.Article, p.Color, p.Size, p.Note))
                File.WriteAllBytes(path, LabelRenderer.PngBytes(bmp));
            W($"  этикетка {layout.WidthMm}x{layout.HeightMm} мм, модуль {layout.Module}: {path}");
            W($"  название «{p.Name}», штрих-код {(p.Barcode.Length > 0 ? p.Barcode : "(нет в каталоге)")}");

            // The check decodes the saved file, not the in-memory bitmap, so it covers the PNG
            // encoding as well.
            using var back = SkiaSharp.SKBitmap.Decode(path);
            Ck(W, "размер = точки печати", back != null && back.Width == layout.WidthPx && back.Height == layout.HeightPx,
                back != null ? $"{back.Width}x{back.Height}, ждали {layout.WidthPx}x{layout.HeightPx}" : "файл не читается", ref fail);
            if (back != null)
            {
                // DataMatrix стоит слева вверху: читаем квадраты этого угла (поиск ZXing идёт от центра
                // картинки, текст справа мешает), от меньшего к большему.
                using var bgra = back.Copy(SkiaSharp.SKColorType.Bgra8888);
                // The luminance source reads the BGRA copy's raw bytes, so the declared BGRA32
                // format matches how they are laid out.
                var lum = new ZXing.RGBLuminanceSource(bgra.Bytes, bgra.Width, bgra.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
                var reader = new ZXing.BarcodeReaderGeneric { Options = { PossibleFormats = new[] { ZXing.BarcodeFormat.DATA_MATRIX }, TryHarder = true } };
                string? read = null;
                for (int k = 3; k <= 6 && read == null; k++)
                {
                    // For a 400x240 image, k=3 gives min(90, 200)=90 and k=6 gives min(180,
                    // 200)=180. The square never passes half the width, so the text on the right
                    // stays out. The loop stops at the first square that decodes.
                    int side = Math.Min(bgra.Height * k / 8, bgra.Width / 2);
                    read = reader.Decode(lum.crop(0, 0, side, side))?.Text;
                }
                // The result is compared with the normalised code, so a raw argument that FullKm
                // changed still has to round-trip exactly.
                Ck(W, "DataMatrix читается и равен коду", read == code, read ?? "не прочитан", ref fail);
            }
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Этикетки кодов в один PDF =====
    public static int RunPdf(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Этикетки в PDF ---");
        try
        {
            // Коды: аргументы или файл с кодами; последний аргумент «*.pdf» — куда писать.
            string path = args.Length > 1 && args[^1].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                ? args[^1] : Path.Combine(Path.GetTempPath(), "zendetro-labels.pdf");
            // Every argument equal to the path is removed so it is never read as a code. With the
            // temp path, nothing is removed.
            var codes = CodesFromArgs(args.Where(a => a != path).ToArray(), 1);
            // Without codes the sample keeps the PDF from having zero pages.
            if (codes.Count == 0) { codes.Add(SampleKiz); W("  кодов не дали — этикетка образца"); }
            // Page indices are 1-based, matching the single-label runs.
            var pages = codes.Select((c, i) => PageFor(s, c, i + 1)).ToList();
            LabelPdfService.Save(pages, LayoutOf(s), path);
            int n = CountPdfPages(path);
            W($"  PDF: {path}, кодов {codes.Count}, страниц {n}");
            Ck(W, "страница на каждый код", n == codes.Count, $"страниц {n}, кодов {codes.Count}", ref fail);
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== PDF: число страниц и их размер по настройкам =====
    public static int RunPdftest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- PDF этикеток: страницы и размер ---");
        try
        {
            string dir = args.Length > 1 ? args[1] : Path.GetTempPath();
            // The cases are the configured size with 1 and 3 labels, plus a fixed 43x25 size with
            // 2. Size and count are in the file name, so files don't overwrite each other.
            foreach (var (mm, count) in new[] { (s.LabelSize, 1), (s.LabelSize, 3), ("43x25", 2) })
            {
                var layout = LayoutOf(s);
                // Only LabelSize is parsed from a fresh settings object; the layout keeps every
                // other setting from s.
                var size = new AppSettings { LabelSize = mm }.ParseLabelSize();
                (layout.WidthMm, layout.HeightMm) = (size.w, size.h);
                string path = Path.Combine(dir, $"zendetro-pdftest-{mm}-{count}.pdf");
                LabelPdfService.Save(Enumerable.Range(1, count).Select(i => PageFor(s, SampleKiz, i)).ToList(), layout, path);
                int n = CountPdfPages(path);
                Ck(W, $"{mm} мм, этикеток {count}: страниц {n}", n == count, path, ref fail);

                // Страница в пунктах: мм × 72 / 25,4.
                var box = Regex.Match(Encoding.ASCII.GetString(File.ReadAllBytes(path)), @"/MediaBox\s*\[\s*0\s+0\s+([\d.]+)\s+([\d.]+)");
                // If no MediaBox with origin 0 0 is found, w and h stay 0 and the size check
                // fails. For 43x25 the check expects about 121.9x70.9 pt, within 1 pt.
                double w = box.Success ? double.Parse(box.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                double h = box.Success ? double.Parse(box.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
                Ck(W, $"{mm} мм: размер страницы", Math.Abs(w - size.w * 72 / 25.4) < 1 && Math.Abs(h - size.h * 72 / 25.4) < 1,
                    $"{w}x{h} пт, ждали {size.w * 72 / 25.4:0.#}x{size.h * 72 / 25.4:0.#}", ref fail);
            }
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Пробная этикетка на принтер =====
    public static int RunTestprint(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Пробная печать этикетки ---");
        try
        {
            var printers = PrinterService.ListPrinters();
            // The printer comes from args[1], then the saved name, then the first installed
            // printer, and otherwise is empty.
            string printer = args.Length > 1 ? args[1] : s.PrinterName.Length > 0 ? s.PrinterName : printers.FirstOrDefault() ?? "";
            var layout = LayoutOf(s);
            W($"  принтер: {(printer.Length > 0 ? printer : "(нет)")}, {layout.WidthMm}x{layout.HeightMm} мм, " +
              (layout.ViaDriver ? "картинкой через драйвер" : $"командами принтера, плотность {layout.Density}, скорость {layout.Speed}"));
            Ck(W, "принтер есть в системе", printers.Contains(printer), "принтеры: " + string.Join(", ", printers), ref fail);
            // The printer check is the only one before this point, so printing happens only when
            // that printer is installed.
            if (fail == 0)
            {
                var p = PageFor(s, SampleKiz, 1);
                // The current time is printed as the extra text. A barcode missing from the
                // catalogue is replaced with the sample barcode.
                LabelPrintService.PrintLabel(printer, p.Code, "ПРОБНАЯ ЭТИКЕТКА", "1", DateTime.Now.ToString("dd.MM.yyyy HH:mm"), layout,
                    p.Barcode.Length > 0 ? p.Barcode : SampleBarcode, p.Article, p.Color, p.Size, "");
                // This line only means PrintLabel returned without throwing.
                W("  задание отправлено на принтер");
            }
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }
}
