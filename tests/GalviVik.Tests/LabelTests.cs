/*
 * Prints labels through the printer program in stubs/printer and reads back what it wrote. It also
 * renders a PDF of labels and counts its pages, and inspects a patched pick sticker pixel by
 * pixel. PrinterStandIn, also used by FbsCycleTests, puts stubs/printer first on PATH and points
 * GALVIVIK_PRINT_DIR at a new folder. Each test can then read its first job as
 * Label-Printer-1.job. Pixel checks use Dark, which compares the channel average with 128.
 */
using System.Text;
using System.Text.RegularExpressions;
using GalviVik.Services;
using SkiaSharp;
using Xunit;
using ZXing;

namespace GalviVik.Tests;

// Labels through the printer stand-in (stubs/printer first on PATH), PDF, WB pick sticker.
public class LabelTests
{
    /// <summary>
    /// Groups 01 (GTIN), 21 (serial), then GS-separated 91 and 92. Tests compare it byte for byte,
    /// GS included.
    /// </summary>
    const string Code = "0104601234567890215Abc-DEfgh12\u001D91EE07\u001D92dGVzdHRlc3R0ZXN0dGVzdHRlc3R0ZXN0dGVzdHRlc3Q=";
    static readonly LabelLayout L58 = new() { WidthMm = 58, HeightMm = 40, Module = 4, Density = 10, Speed = 3 };

    // Puts the printer stand-in first on PATH with a fresh job folder; returns the folder.
    internal static string PrinterStandIn()
    {
        // Walks up from the test binaries to the nearest folder holding stubs/printer.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "stubs", "printer"))) dir = dir.Parent;
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        var stub = Path.Combine(dir.FullName, "stubs", "printer");
        // Prepended only once, so repeated calls do not grow PATH.
        if (!path.StartsWith(stub)) Environment.SetEnvironmentVariable("PATH", stub + Path.PathSeparator + path);
        // A new folder per call, so jobs from other tests never mix in.
        var jobs = Path.Combine(TestSetup.Root, "print-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("GALVIVIK_PRINT_DIR", jobs);
        return jobs;
    }

    /// <summary>
    /// Integer average below 128. The pink (203,17,171) gives 391 / 3 = 130, so it counts as light.
    /// </summary>
    static bool Dark(SKColor c) => (c.Red + c.Green + c.Blue) / 3 < 128;

    [Fact]
    public void RawJobHoldsSizeDensitySpeedAndCode()
    {
        var jobs = PrinterStandIn();
        // The printer program reports exactly this one printer.
        Assert.Equal(new[] { "Label-Printer" }, PrinterService.ListPrinters());
        var layout = new LabelLayout { WidthMm = 43, HeightMm = 25, Module = 3, Density = 12, Speed = 4 };
        LabelPrintService.PrintLabel("Label-Printer", Code, "Снуд детский", "1", "", layout, "4601234567893", "SN430DEV", "бежевый", "5-10 лет", "");

        var job = Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(jobs, "Label-Printer-1.job")));
        Assert.Contains("SIZE 43 mm,25 mm", job);
        Assert.Contains("DENSITY 12", job);
        Assert.Contains("SPEED 4", job);
        // The module size 3 shows as x3, followed by the whole code quoted.
        Assert.Contains(",x3,\"" + Code + "\"", job);
        // RAW jobs carry option=raw, which the driver path in the next test must not.
        Assert.Contains("option=raw", File.ReadAllText(Path.Combine(jobs, "Label-Printer-1.opts")));
    }

    [Fact]
    public void DriverLabelIsImageWhoseDataMatrixDecodesToCode()
    {
        var jobs = PrinterStandIn();
        // ViaDriver sends an image instead of printer commands, so the job file is a bitmap.
        var layout = new LabelLayout { WidthMm = 58, HeightMm = 40, Module = 4, ViaDriver = true };
        LabelPrintService.PrintLabel("Label-Printer", Code, "Снуд детский", "2", "", layout, "04601234567890", "SN430DEV", "бежевый", "5-10 лет", "");

        Assert.DoesNotContain("option=raw", File.ReadAllText(Path.Combine(jobs, "Label-Printer-1.opts")));
        using var bmp = SKBitmap.Decode(File.ReadAllBytes(Path.Combine(jobs, "Label-Printer-1.job")));
        // The image size must equal the layout's pixel size.
        Assert.Equal((layout.WidthPx, layout.HeightPx), (bmp.Width, bmp.Height));
        // Copied to BGRA8888 so the byte layout matches the BGRA32 format given to
        // RGBLuminanceSource.
        using var bgra = bmp.Copy(SKColorType.Bgra8888);
        var src = new RGBLuminanceSource(bgra.Bytes, bgra.Width, bgra.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = new[] { BarcodeFormat.DATA_MATRIX }, TryHarder = true } };
        // ZXing's DataMatrix detector searches from the image centre: read the code's corner (left, top).
        Assert.Equal(Code, reader.Decode(src.crop(0, 0, bgra.Width / 2, bgra.Height * 2 / 3))?.Text);
    }

    [Fact]
    public void PdfOfThreeLabelsHasThreePages()
    {
        // Three pages that differ only in their number text, 1 to 3.
        var pages = Enumerable.Range(1, 3).Select(i => new LabelPdfService.LabelPage(Code, "Снуд детский", i.ToString(), "",
            "4601234567893", "SN430DEV", "бежевый", "5-10 лет", "")).ToList();
        var path = Path.Combine(TestSetup.Root, "labels-" + Guid.NewGuid().ToString("N")[..8] + ".pdf");
        LabelPdfService.Save(pages, L58, path);

        // As Diag.CountPdfPages: the Count of the Pages tree, else the /Type /Page objects.
        string raw = Encoding.ASCII.GetString(File.ReadAllBytes(path));
        // The Count in the Pages dictionary is used first. The fallback pattern excludes "/Pages",
        // so only page objects are counted.
        var m = Regex.Match(raw, @"/Type\s*/Pages[^>]*?/Count\s+(\d+)", RegexOptions.Singleline);
        Assert.Equal(3, m.Success ? int.Parse(m.Groups[1].Value) : Regex.Matches(raw, @"/Type\s*/Page[^s]").Count);
    }

    [Fact]
    public void PickNumberReplacesWbPlateAndCaptionFitsStrip()
    {
        // A WB-like sticker: bars on the left, the pink «WB» plate on the right.
        var plate = new SKRectI(300, 200, 380, 250);
        string stock;
        using (var bmp = new SKBitmap(400, 300, SKColorType.Bgra8888, SKAlphaType.Opaque))
        {
            using (var cv = new SKCanvas(bmp))
            using (var p = new SKPaint { Color = SKColors.Black })
            {
                cv.Clear(SKColors.White);
                // Bars start at x = 20, 29 … 254, 4 px wide and 120 px tall, which makes 27 bars.
                for (int x = 20; x < 260; x += 9) cv.DrawRect(x, 20, 4, 120, p);
                p.Color = new SKColor(203, 17, 171);
                cv.DrawRect(plate, p);
                p.Color = SKColors.White; p.TextSize = 36; p.IsAntialias = true;
                cv.DrawText("WB", 310, 240, p);
            }
            // PNG bytes as base64, the form ApplyPickNoToPng takes and returns.
            stock = Convert.ToBase64String(LabelRenderer.PngBytes(bmp));
        }
        // An empty pick number must return the input string unchanged.
        Assert.Equal(stock, LabelRenderer.ApplyPickNoToPng(stock, ""));

        string patched = LabelRenderer.ApplyPickNoToPng(stock, "7");
        using (var a = SKBitmap.Decode(Convert.FromBase64String(stock)))
        using (var b = SKBitmap.Decode(Convert.FromBase64String(patched)))
        {
            int inDark = 0, inLight = 0, outChanged = 0, pink = 0;
            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                {
                    var c = b.GetPixel(x, y);
                    // Red above 150, green below 100 and blue above 100 matches the plate colour,
                    // so a zero count means the plate was fully repainted.
                    if (c.Red > 150 && c.Green < 100 && c.Blue > 100) pink++;
                    // The plate box is widened by 1 px each side (2 px with strict bounds), so
                    // antialiased edges count as inside. Every pixel outside must equal the
                    // original.
                    bool inside = x > plate.Left - 2 && x < plate.Right + 2 && y > plate.Top - 2 && y < plate.Bottom + 2;
                    if (!inside) { if (c != a.GetPixel(x, y)) outChanged++; }
                    else if (Dark(c)) inDark++; else inLight++;
                }
            Assert.Equal(0, pink);
            Assert.Equal(0, outChanged);
            // The repainted plate must hold both dark and light pixels, that is, the drawn number
            // on its background.
            Assert.True(inDark > 0 && inLight > 0, $"plate: dark {inDark}, light {inLight}");
        }

        // 85% sticker + caption rows in the right strip (as RunPicktest checks), long rows shrunk to fit.
        Assert.Equal(patched, LabelRenderer.BuildPickStickerPng(patched, L58, "", Array.Empty<string>()));
        var rows = new[] { "Снуд детский вязаный шарф-хомут", "песочный бежевый меланж", "5-10 лет" };
        using var s = SKBitmap.Decode(Convert.FromBase64String(LabelRenderer.BuildPickStickerPng(patched, L58, "7", rows)));
        // The caption strip starts at 85% of the width. For a width of 464 px, Math.Round(394.4)
        // gives 394.
        int w = L58.WidthPx, h = L58.HeightPx, strip = (int)Math.Round(w * 0.85f);
        Assert.Equal((w, h), (s.Width, s.Height));
        int left = 0, right = 0, edge = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (!Dark(s.GetPixel(x, y))) continue;
                if (x < strip) left++; else right++;
                // A dark pixel here lies in the strip's first two columns or on the image border
                // inside the strip. None are allowed, so the shrunk caption keeps clear of both.
                if (x >= strip && (x < strip + 2 || x == w - 1 || y == 0 || y == h - 1)) edge++;
            }
        Assert.True(left > 0 && right > 0, $"dark left {left}, right {right}");
        Assert.Equal(0, edge);
    }
}
