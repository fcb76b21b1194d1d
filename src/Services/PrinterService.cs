using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace GalviVik.Services;

/// <summary>
/// Принтеры: список и отправка задания. Windows — очередь печати (winspool): команды принтера
/// RAW напрямую, картинка — через драйвер (GDI). Иначе — команды CUPS `lpstat` и `lp`.
/// </summary>
public static class PrinterService
{
    /// <summary>Имена установленных принтеров; пусто, если спросить не у кого.</summary>
    public static List<string> ListPrinters()
    {
        // Any failure gives an empty list, including lpstat not being installed, when
        // Process.Start throws.
        try
        {
            if (OperatingSystem.IsWindows()) return WinPrinters();
            // lpstat -e prints one destination per line. A nonzero exit gives an empty list.
            var (rc, text) = Run("lpstat", new[] { "-e" }, null);
            return rc == 0 ? Lines(text) : new List<string>();
        }
        catch (Exception ex)
        {
            Logger.Warn("Список принтеров не получен: " + ex.Message);
            return new List<string>();
        }
    }

    /// <summary>Команды принтера как есть (RAW), без драйвера.</summary>
    public static void SendRaw(string printer, byte[] data, string docName)
    {
        if (OperatingSystem.IsWindows()) { WinRaw(printer, data, docName); return; }
        Lp(printer, data, docName, "raw");
    }

    /// <summary>Картинка в точках этикетки — через драйвер принтера.</summary>
    public static void SendImage(string printer, SKBitmap bmp, LabelLayout layout, string docName)
    {
        if (OperatingSystem.IsWindows()) { WinImage(printer, bmp, docName); return; }
        // Page size comes from the layout in millimetres. For example, 58 by 40 gives
        // media=Custom.58x40mm. On Windows the layout is not used, and the driver's page decides.
        Lp(printer, LabelRenderer.PngBytes(bmp), docName, $"media=Custom.{layout.WidthMm}x{layout.HeightMm}mm");
    }

    // ─── CUPS ───

    private static void Lp(string printer, byte[] data, string docName, string option)
    {
        var args = new List<string>();
        // A blank name leaves out -d, so lp prints to the default destination.
        if (!string.IsNullOrWhiteSpace(printer)) { args.Add("-d"); args.Add(printer); }
        args.AddRange(new[] { "-o", option, "-t", docName });
        var (rc, text) = Run("lp", args, data);
        if (rc != 0) throw new InvalidOperationException($"Печать на «{printer}» не принята: {text}");
        Logger.Info($"Печать на «{printer}»: {text}");
    }

    private static (int rc, string text) Run(string file, IEnumerable<string> args, byte[]? input)
    {
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = false, RedirectStandardInput = input != null,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(file + " не запустился");
        // Both streams are read asynchronously before input is written and before WaitForExit. If
        // they were read only after the exit, a full pipe buffer could block the child and the
        // wait forever.
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        if (input != null)
        {
            p.StandardInput.BaseStream.Write(input);
            // Closing stdin tells lp that the data has ended. Without it lp keeps waiting for more
            // input.
            p.StandardInput.Close();
        }
        p.WaitForExit();
        // Output and error are joined with no separator. This text goes into the log or into the
        // exception.
        return (p.ExitCode, (o.Result + e.Result).Trim());
    }

    private static List<string> Lines(string text)
        => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    // ─── Windows: winspool и GDI ───

    private static List<string> WinPrinters()
    {
        // Lists local printers plus network connections. Level 4 reads only names, with no query
        // sent to each printer.
        const int Local = 2, Connections = 4;
        // This first call passes an empty buffer only to learn the needed size in bytes. Its false
        // result is expected and is ignored.
        EnumPrinters(Local | Connections, null, 4, IntPtr.Zero, 0, out int need, out _);
        // With no printers, need is 0. Allocating at least one byte keeps the second call valid.
        var buf = Marshal.AllocHGlobal(Math.Max(need, 1));
        try
        {
            if (!EnumPrinters(Local | Connections, null, 4, buf, need, out need, out int count))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            int sz = Marshal.SizeOf<PrinterInfo4>();
            var list = new List<string>();
            for (int i = 0; i < count; i++)
                list.Add(Marshal.PtrToStringUni(Marshal.PtrToStructure<PrinterInfo4>(buf + i * sz).pPrinterName) ?? "");
            return list;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    private static void WinRaw(string printer, byte[] data, string docName)
    {
        if (!OpenPrinter(printer, out var h, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Принтер «{printer}» не открылся");
        try
        {
            // With level 1 and datatype RAW, the spooler passes the bytes to the printer
            // unchanged.
            if (StartDocPrinter(h, 1, new DocInfo1 { pDocName = docName, pDataType = "RAW" }) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "StartDocPrinter");
            StartPagePrinter(h);
            bool ok = WritePrinter(h, data, data.Length, out int written);
            // The error code is taken right after WritePrinter, before EndPagePrinter and
            // EndDocPrinter can overwrite it.
            int err = Marshal.GetLastWin32Error();
            // The page and the document are closed even after a short write, so the spooler job is
            // not left open. The failure is thrown after that.
            EndPagePrinter(h);
            EndDocPrinter(h);
            if (!ok || written != data.Length) throw new Win32Exception(err, $"WritePrinter: {written} из {data.Length} байт");
        }
        finally { ClosePrinter(h); }
    }

    private static void WinImage(string printer, SKBitmap bmp, string docName)
    {
        var hdc = CreateDC("WINSPOOL", printer, null, IntPtr.Zero);
        if (hdc == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), $"Принтер «{printer}» не открылся");
        try
        {
            if (StartDoc(hdc, new DocInfoGdi { lpszDocName = docName }) <= 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "StartDoc");
            StartPage(hdc);
            // Вся печатная область страницы драйвера = этикетка; картинка BGRA сверху вниз.
            var bi = new BitmapInfoHeader
            {
                biSize = Marshal.SizeOf<BitmapInfoHeader>(), biWidth = bmp.Width, biHeight = -bmp.Height,
                biPlanes = 1, biBitCount = 32,
            };
            // HORZRES (8) and VERTRES (10) give the printable area in device pixels. The whole
            // bitmap is stretched to fill it, whatever its aspect ratio. Usage 0 is DIB_RGB_COLORS
            // and 0x00CC0020 is SRCCOPY.
            StretchDIBits(hdc, 0, 0, GetDeviceCaps(hdc, 8), GetDeviceCaps(hdc, 10), 0, 0, bmp.Width, bmp.Height,
                bmp.GetPixels(), ref bi, 0, 0x00CC0020);
            EndPage(hdc);
            EndDoc(hdc);
        }
        finally { DeleteDC(hdc); }
    }

    /// <summary>
    /// The layout must match PRINTER_INFO_4, because entries are read at a stride of its size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo4 { public IntPtr pPrinterName; public IntPtr pServerName; public int Attributes; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1 { public string? pDocName; public string? pOutputFile; public string? pDataType; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfoGdi
    {
        /// <summary>
        /// StartDoc requires cbSize to hold the size of this structure.
        /// </summary>
        public int cbSize = Marshal.SizeOf<DocInfoGdi>();
        public string? lpszDocName; public string? lpszOutput; public string? lpszDatatype; public int fwType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        /// <summary>
        /// The field order and sizes must match BITMAPINFOHEADER: 3×4 + 2×2 + 6×4 = 40 bytes.
        /// </summary>
        public int biSize, biWidth, biHeight; public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buf, int cb, out int needed, out int returned);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr h, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr h);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr h, int level, [In] DocInfo1 di);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr h, byte[] buf, int count, out int written);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateDC(string? driver, string device, string? output, IntPtr init);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDoc(IntPtr hdc, [In] DocInfoGdi di);
    [DllImport("gdi32.dll")]
    private static extern int StartPage(IntPtr hdc);
    [DllImport("gdi32.dll")]
    private static extern int EndPage(IntPtr hdc);
    [DllImport("gdi32.dll")]
    private static extern int EndDoc(IntPtr hdc);
    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr hdc, int index);
    [DllImport("gdi32.dll")]
    private static extern int StretchDIBits(IntPtr hdc, int xDest, int yDest, int wDest, int hDest, int xSrc, int ySrc,
        int wSrc, int hSrc, IntPtr bits, ref BitmapInfoHeader bmi, uint usage, uint rop);
}
