using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.Datamatrix.Encoder;
using ZXing.OneD;

namespace GalviVik.Services;

/// <summary>
/// Рисование (SkiaSharp): ярлык КМ — DataMatrix (ZXing), текст, штрих-код; стикер WB —
/// номер листа подбора вместо плашки «WB», стикер подбора 85% + подпись, превью печати.
/// Стикеры ходят строками base64 PNG, как их отдаёт WB.
/// </summary>
public static class LabelRenderer
{
    // Доля ширины под сам стикер; справа — полоса подписи.
    private const float StickerShare = 0.85f;

    private static readonly SKTypeface Face = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;

    // ─── Ярлык КМ ───

    /// <summary>Код с литеральными GS (экранированный «\u001D» — в символ), как его хранит CisCode.</summary>
    internal static string KmText(string code) => (code ?? "").Replace(@"\u001D", "\u001D", StringComparison.Ordinal);

    /// <summary>GS1 DataMatrix кода маркировки: FNC1 в начале, каждый GS — разделитель FNC1. Модуль = 1.</summary>
    public static BitMatrix DataMatrix(string code)
    {
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.GS1_FORMAT] = true,
            [EncodeHintType.DATA_MATRIX_SHAPE] = SymbolShapeHint.FORCE_SQUARE,
        };
        return new DataMatrixWriter().encode(KmText(code), BarcodeFormat.DATA_MATRIX, 0, 0, hints);
    }

    /// <summary>13 цифр с верной контрольной — EAN-13; иначе (ГТИН из 14 цифр) — Code 128.</summary>
    internal static bool IsEan13(string bc) => bc.Length == 13 && BarcodeGtin.LabelCodeOk(bc);

    /// <summary>Полосы линейного штрих-кода (true — чёрный модуль), без полей.</summary>
    private static bool[] Bars(string bc)
        => IsEan13(bc) ? new EAN13Writer().encode(bc) : new Code128Writer().encode(bc);

    /// <summary>Строки текста ярлыка по порядку: название, артикул, цвет/размер, номер, доп. строка, примечание.</summary>
    internal static List<string> TextRows(string name, string index, string extra, string article, string color, string size, string note)
    {
        var rows = new List<string> { name, article, string.Join(", ", new[] { color, size }.Where(x => !string.IsNullOrWhiteSpace(x))),
            string.IsNullOrWhiteSpace(index) ? "" : "№ " + index, extra, note };
        return rows.Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).ToList();
    }

    /// <summary>Ярлык в точках принтера (layout.WidthPx × HeightPx).</summary>
    public static SKBitmap RenderLabel(LabelLayout L, string code, string name, string index, string extra,
        string barcode, string article, string color, string size, string note)
    {
        var bmp = new SKBitmap(L.WidthPx, L.HeightPx, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var cv = new SKCanvas(bmp);
        DrawLabel(cv, L, code, name, index, extra, barcode, article, color, size, note);
        return bmp;
    }

    /// <summary>
    /// Рисует ярлык на холсте в точках принтера: DataMatrix слева вверху (модуль из настроек,
    /// меньше — если не влезает), справа строки текста, внизу штрих-код с цифрами.
    /// </summary>
    public static void DrawLabel(SKCanvas cv, LabelLayout L, string code, string name, string index, string extra,
        string barcode, string article, string color, string size, string note)
    {
        float W = L.WidthPx, H = L.HeightPx, m = 2 * LabelLayout.Dpi / 25.4f;
        using var black = new SKPaint { Color = SKColors.Black, IsAntialias = true, Typeface = Face };
        cv.Clear(SKColors.White);

        string bc = (barcode ?? "").Trim();
        bool[] bars = bc.Length > 0 ? Bars(bc) : Array.Empty<bool>();
        float bcH = bars.Length > 0 ? H * 0.24f : 0, bcTop = H - m - bcH;

        var dm = DataMatrix(code);
        float dmAvail = Math.Min((bars.Length > 0 ? bcTop - m : H) - m, W * 0.45f);
        int mod = Math.Max(1, Math.Min(L.Module, (int)(dmAvail / dm.Width)));
        using (var path = new SKPath())
        {
            for (int y = 0; y < dm.Height; y++)
                for (int x = 0; x < dm.Width; x++)
                    if (dm[x, y]) path.AddRect(SKRect.Create(m + x * mod, m + y * mod, mod, mod));
            black.IsAntialias = false;
            cv.DrawPath(path, black);
            black.IsAntialias = true;
        }

        // Текст справа от кода: название — до трёх строк переносом, остальное — по строке.
        float tx = m + dm.Width * mod + m, tw = W - m - tx, ty = m, bottom = bars.Length > 0 ? bcTop : H - m;
        black.TextSize = H / 12f;
        float lh = black.TextSize * 1.15f;
        var rows = TextRows(name, index, extra, article, color, size, note);
        var lines = new List<string>();
        for (int i = 0; i < rows.Count; i++)
            lines.AddRange(i == 0 && rows[0] == (name ?? "").Trim() ? Wrap(black, rows[0], tw, 3) : new[] { rows[i] });
        foreach (var line in lines)
        {
            if (ty + lh > bottom) break;
            FitText(cv, line, SKRect.Create(tx, ty, tw, lh), black, left: true);
            ty += lh;
        }

        if (bars.Length == 0) return;
        float digitsH = bcH * 0.3f;
        float bw = Math.Max(1, (float)Math.Floor((W - 2 * m) / bars.Length));
        float bx = (W - bw * bars.Length) / 2;
        black.IsAntialias = false;
        for (int i = 0; i < bars.Length; i++)
            if (bars[i]) cv.DrawRect(bx + i * bw, bcTop, bw, bcH - digitsH, black);
        black.IsAntialias = true;
        FitText(cv, bc, SKRect.Create(m, H - m - digitsH, W - 2 * m, digitsH), black, left: false);
    }

    /// <summary>Перенос по словам в ширину; лишнее — в последней строке с многоточием.</summary>
    private static List<string> Wrap(SKPaint p, string text, float width, int maxLines)
    {
        var lines = new List<string>();
        string cur = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string next = cur.Length == 0 ? word : cur + " " + word;
            if (cur.Length > 0 && p.MeasureText(next) > width) { lines.Add(cur); cur = word; }
            else cur = next;
        }
        if (cur.Length > 0) lines.Add(cur);
        if (lines.Count > maxLines) { lines = lines.Take(maxLines).ToList(); lines[^1] += "…"; }
        return lines;
    }

    /// <summary>Текст в прямоугольник: кегль по высоте, уменьшается, пока не влезет по ширине.</summary>
    private static void FitText(SKCanvas cv, string text, SKRect box, SKPaint p, bool left)
    {
        float keep = p.TextSize;
        p.TextSize = box.Height * 0.8f;
        var b = new SKRect();
        p.MeasureText(text, ref b);
        if (b.Width > box.Width) { p.TextSize *= box.Width / b.Width; p.MeasureText(text, ref b); }
        float x = left ? box.Left - b.Left : box.MidX - b.MidX;
        cv.DrawText(text, x, box.MidY - b.MidY, p);
        p.TextSize = keep;
    }

    // ─── Стикер WB ───

    /// <summary>
    /// Номер листа подбора вместо плашки «WB»: плашка — заливка фирменного розово-малинового
    /// цвета (на термопринтере она выходит бледной); её место закрашивается чёрным и в нём белым
    /// пишется номер. Плашки нет или номер пуст — возвращается исходная строка.
    /// </summary>
    public static string ApplyPickNoToPng(string pngB64, string pickNo)
    {
        pickNo = (pickNo ?? "").Trim();
        if (pickNo.Length == 0 || string.IsNullOrEmpty(pngB64)) return pngB64;
        try
        {
            using var bmp = Decode(pngB64);
            var plate = bmp == null ? null : FindWbPlate(bmp);
            if (bmp == null || plate == null) return pngB64;
            using (var cv = new SKCanvas(bmp))
            using (var p = new SKPaint { Color = SKColors.Black, IsAntialias = true, Typeface = Face })
            {
                cv.DrawRect(plate.Value, p);
                p.Color = SKColors.White;
                var r = plate.Value;
                r.Inflate(-r.Width * 0.08f, -r.Height * 0.1f);
                FitText(cv, pickNo, r, p, left: false);
            }
            return Encode(bmp);
        }
        catch (Exception ex)
        {
            Logger.Warn("Номер подбора на стикер не поставлен: " + ex.Message);
            return pngB64;
        }
    }

    /// <summary>Рамка точек цвета плашки WB (оттенок 280–350°, насыщенный, светлый); мало таких — плашки нет.</summary>
    private static SKRect? FindWbPlate(SKBitmap bmp)
    {
        var px = bmp.Pixels;
        int w = bmp.Width, x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1, n = 0;
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].Alpha < 128) continue;
            px[i].ToHsv(out var h, out var s, out var v);
            if (h < 280 || h > 350 || s < 40 || v < 50) continue;
            int x = i % w, y = i / w;
            n++;
            x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
        }
        if (n < Math.Max(30, px.Length / 1000)) return null;
        // +1 точка с каждой стороны — сглаженный край плашки.
        return new SKRect(x0 - 1, y0 - 1, x1 + 2, y1 + 2);
    }

    /// <summary>
    /// Стикер подбора в размер этикетки (точки принтера): стикер ужат до 85% ширины и прижат
    /// влево, в правой полосе — номер подбора сверху и строки подписи вдоль полосы. Без номера и
    /// без строк — исходная строка.
    /// </summary>
    public static string BuildPickStickerPng(string pngB64, LabelLayout layout, string pickNo, IReadOnlyList<string> captionRows)
    {
        pickNo = (pickNo ?? "").Trim();
        var rows = (captionRows ?? Array.Empty<string>()).Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()).ToList();
        if (pickNo.Length == 0 && rows.Count == 0) return pngB64;
        try
        {
            using var src = Decode(pngB64);
            if (src == null) return pngB64;
            int W = layout.WidthPx, H = layout.HeightPx;
            float stripX = (float)Math.Round(W * StickerShare);
            using var bmp = new SKBitmap(W, H, SKColorType.Bgra8888, SKAlphaType.Opaque);
            using (var cv = new SKCanvas(bmp))
            {
                cv.Clear(SKColors.White);
                DrawFit(cv, src, stripX, H, center: false);
                DrawStrip(cv, SKRect.Create(stripX, 0, W - stripX, H), pickNo, rows);
            }
            return Encode(bmp);
        }
        catch (Exception ex)
        {
            Logger.Warn("Стикер подбора не собран: " + ex.Message);
            return pngB64;
        }
    }

    /// <summary>Правая полоса: номер подбора сверху, ниже строки подписи, повёрнутые вдоль полосы.</summary>
    private static void DrawStrip(SKCanvas cv, SKRect strip, string pickNo, List<string> rows)
    {
        float pad = Math.Max(2, strip.Width * 0.08f);
        var inner = new SKRect(strip.Left + pad, strip.Top + pad, strip.Right - pad, strip.Bottom - pad);
        using var p = new SKPaint { Color = SKColors.Black, IsAntialias = true, Typeface = Face };
        float top = inner.Top;
        if (pickNo.Length > 0)
        {
            var box = new SKRect(inner.Left, top, inner.Right, top + Math.Min(inner.Width, inner.Height * 0.3f));
            FitText(cv, pickNo, box, p, left: false);
            top = box.Bottom + pad;
        }
        if (rows.Count == 0 || inner.Bottom - top < pad) return;
        // Поворот на −90° вокруг левого нижнего угла: строка идёт снизу вверх, строки — слева направо.
        float len = inner.Bottom - top, rowH = inner.Width / rows.Count;
        cv.Save();
        cv.Translate(inner.Left, inner.Bottom);
        cv.RotateDegrees(-90);
        for (int i = 0; i < rows.Count; i++)
            FitText(cv, rows[i], SKRect.Create(0, i * rowH, len, rowH), p, left: false);
        cv.Restore();
    }

    /// <summary>
    /// Превью стикера, как его напечатает принтер: с номером подбора, в точках этикетки, чёрно-белый
    /// (термоголова ставит точку или не ставит). Возвращает успех.
    /// </summary>
    public static bool SaveStickerPreview(string pngB64, LabelLayout layout, string outPath, string pickNo)
    {
        try
        {
            using var src = Decode(ApplyPickNoToPng(pngB64, pickNo));
            if (src == null) return false;
            using var bmp = new SKBitmap(layout.WidthPx, layout.HeightPx, SKColorType.Bgra8888, SKAlphaType.Opaque);
            using (var cv = new SKCanvas(bmp))
            {
                cv.Clear(SKColors.White);
                DrawFit(cv, src, bmp.Width, bmp.Height, center: true);
            }
            var px = bmp.Pixels;
            for (int i = 0; i < px.Length; i++)
                px[i] = px[i].Red * 0.299 + px[i].Green * 0.587 + px[i].Blue * 0.114 < 128 ? SKColors.Black : SKColors.White;
            bmp.Pixels = px;
            File.WriteAllBytes(outPath, Convert.FromBase64String(Encode(bmp)));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("Превью стикера не сохранено: " + ex.Message);
            return false;
        }
    }

    /// <summary>Картинка в область w×h с сохранением пропорций: по центру или прижатой влево.</summary>
    private static void DrawFit(SKCanvas cv, SKBitmap src, float w, float h, bool center)
    {
        float k = Math.Min(w / src.Width, h / src.Height);
        float dw = src.Width * k, dh = src.Height * k;
        using var img = SKImage.FromBitmap(src);
        using var p = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        cv.DrawImage(img, SKRect.Create(center ? (w - dw) / 2 : 0, (h - dh) / 2, dw, dh), p);
    }

    private static SKBitmap? Decode(string b64)
    {
        var bmp = SKBitmap.Decode(Convert.FromBase64String(b64));
        if (bmp == null || bmp.ColorType == SKColorType.Bgra8888) return bmp;
        var copy = bmp.Copy(SKColorType.Bgra8888);
        bmp.Dispose();
        return copy;
    }

    /// <summary>PNG картинки.</summary>
    public static byte[] PngBytes(SKBitmap bmp)
    {
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static string Encode(SKBitmap bmp) => Convert.ToBase64String(PngBytes(bmp));
}
