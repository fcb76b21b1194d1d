/*
 * Runs checks that need a real Avalonia window: opening the main window, verifying tabs and named
 * controls, cycling tabs, taking PNG snapshots and testing the maximize fix. OpenWindow sets up
 * Avalonia once per process, shows a MainWindow and makes log lines reach both the report and the
 * window. Each pass closes its window through CloseWindow. Shot saves a snapshot and counts
 * sampled colours, and the snapshot passes treat 8 or fewer colours as blank. Failures are counted
 * as in the service passes, except that the whole exception is written, not only its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

/// <summary>Прогоны с настоящим окном (на Linux — под X, например xvfb-run): проверка, снимки, развёртка.</summary>
internal static partial class Diag
{
    /// <summary>
    /// Set after the first setup, so SetupWithoutStarting runs only once for all passes in one
    /// process.
    /// </summary>
    private static bool _uiReady;
    /// <summary>
    /// RunUitest compares these with SequenceEqual, so both the order and the exact header text
    /// matter.
    /// </summary>
    private static readonly string[] Tabs = { "Заказ", "Печать", "Архив", "FBS", "Товары", "Кабинет", "Настройки" };

    /// <summary>Avalonia без цикла приложения, окно — открыто и отрисовано. Журнал идёт и в окно, и в отчёт.</summary>
    private static MainWindow OpenWindow(Action<string> W)
    {
        if (!_uiReady) { Program.BuildAvaloniaApp().SetupWithoutStarting(); _uiReady = true; }
        // The sink is read once before the window is constructed and again after it, so the second
        // read picks up whatever the MainWindow constructor installed. The combined sink forwards
        // every line to both, skipping either one that is null.
        var report = Logger.Sink;
        var w = new MainWindow();
        var window = Logger.Sink;
        Logger.Sink = line => { report?.Invoke(line); window?.Invoke(line); };
        w.Show();
        Settle();
        W($"  окно: {w.Title}, {w.Bounds.Width:0}x{w.Bounds.Height:0}, состояние {w.WindowState}");
        return w;
    }

    private static void CloseWindow(Window w)
    {
        // Errors while closing are swallowed, so a close failure cannot turn passed checks into a
        // failure.
        try { w.Close(); Settle(); } catch { }
    }

    /// <summary>Снимок окна в PNG; число разных цветов на снимке (пустой снимок — 1).</summary>
    private static int Shot(Window w, string path)
    {
        // Width and height are clamped to at least one pixel, so a window with zero bounds still
        // gives a valid bitmap.
        var size = new PixelSize(Math.Max(1, (int)w.Bounds.Width), Math.Max(1, (int)w.Bounds.Height));
        using (var rtb = new RenderTargetBitmap(size, new Vector(96, 96)))
        {
            rtb.Render(w);
            // The target folder is created when missing. A bare file name has no folder part here,
            // so nothing is created for it.
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            rtb.Save(path);
        }
        using var bmp = SkiaSharp.SKBitmap.Decode(path);
        var colors = new HashSet<uint>();
        // Every fourth pixel in each direction is sampled. A 1200x800 snapshot gives 300x200, or
        // 60,000 samples, and a one-colour image gives 1.
        for (int y = 0; y < bmp.Height; y += 4)
            for (int x = 0; x < bmp.Width; x += 4)
                colors.Add((uint)bmp.GetPixel(x, y));
        return colors.Count;
    }

    // ===== Окно: вкладки, таблицы, журнал, переключение разделов =====
    public static int RunUitest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Окно: вкладки, таблицы, журнал ---");
        try
        {
            // The crash count is taken before the window opens, so only crashes during this pass
            // fail the later check.
            int crashes = CrashLog.Count();
            var w = OpenWindow(W);
            Ck(W, "окно открыто", w.IsVisible && w.Bounds.Width > 0, "", ref fail);
            var nav = w.FindControl<TabControl>("NavTabs");
            // Headers are read as text. A missing NavTabs control gives an empty list, which fails
            // the header check.
            var headers = nav?.Items.OfType<TabItem>().Select(t => t.Header?.ToString() ?? "").ToList() ?? new List<string>();
            Ck(W, "разделы: " + string.Join(", ", headers), headers.SequenceEqual(Tabs), "ждали " + string.Join(", ", Tabs), ref fail);
            // Each named control must be found. The detail lists the names that are missing.
            var missing = new[] { "OrderGrid", "GoodsGrid", "ArchGrid", "FbsGrid", "TxtLog" }.Where(n => w.FindControl<Control>(n) == null).ToList();
            Ck(W, "таблицы и журнал на месте", missing.Count == 0, "нет: " + string.Join(", ", missing), ref fail);
            string log = w.FindControl<TextBox>("TxtLog")?.Text ?? "";
            // The log must contain the startup line. The detail shows at most 120 characters of
            // the log.
            Ck(W, "журнал окна пишет", log.Contains("Приложение запущено"), log.Length > 120 ? log[..120] : log, ref fail);

            if (nav != null)
                foreach (var tab in nav.Items.OfType<TabItem>())
                {
                    // Each tab is selected in turn and left to settle, so every section is shown
                    // once before the crash count is compared.
                    nav.SelectedItem = tab;
                    Settle();
                }
            Ck(W, "переключение разделов без сбоев", CrashLog.Count() == crashes, CrashLog.Tail(5), ref fail);
            CloseWindow(w);
        }
        catch (Exception ex) { W("  FAIL: " + ex); fail++; }
        return Total(W, fail);
    }

    // ===== Снимок окна =====
    public static int RunUishot(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Снимок окна ---");
        try
        {
            string path = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "zendetro-ui.png");
            var w = OpenWindow(W);
            int colors = Shot(w, path);
            W($"  снимок: {path}, цветов {colors}");
            Ck(W, "снимок не пустой", colors > 8, "цветов " + colors, ref fail);
            CloseWindow(w);
        }
        catch (Exception ex) { W("  FAIL: " + ex); fail++; }
        return Total(W, fail);
    }

    // ===== Снимок раздела FBS =====
    public static int RunFbshot(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Снимок раздела FBS ---");
        try
        {
            string path = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "zendetro-fbs.png");
            var w = OpenWindow(W);
            var nav = w.FindControl<TabControl>("NavTabs");
            var fbs = w.FindControl<TabItem>("TabFbs");
            Ck(W, "раздел FBS есть", nav != null && fbs != null, "", ref fail);
            if (nav != null && fbs != null)
            {
                // Вход в FBS запускает синхронизацию с WB — даём ей время дойти до таблицы.
                nav.SelectedItem = fbs;
                Settle(); Settle();
                // Waits for up to 60 Settle rounds while the status text still contains the
                // reading word. The snapshot is therefore taken after the sync leaves that state
                // or after the wait runs out.
                for (int i = 0; i < 60 && (w.FindControl<TextBlock>("TxtStatus")?.Text ?? "").Contains("читаю"); i++) Settle();
                int colors = Shot(w, path);
                // The row count comes from the grid's ItemsSource, and is 0 when the grid or its
                // source is missing.
                W($"  снимок: {path}, цветов {colors}, строк в таблице FBS {w.FindControl<DataGrid>("FbsGrid")?.ItemsSource?.Cast<object>().Count() ?? 0}");
                Ck(W, "снимок не пустой", colors > 8, "цветов " + colors, ref fail);
            }
            CloseWindow(w);
        }
        catch (Exception ex) { W("  FAIL: " + ex); fail++; }
        return Total(W, fail);
    }

    // ===== Развёртка окна: состояние, рабочая область, возврат в «развёрнуто» =====
    public static int RunWinstest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Окно: развёртка и рабочая область ---");
        try
        {
            var w = OpenWindow(W);
            // Falls back to the primary screen when the window's own screen is unknown. scr can
            // still be null, and is then printed as none.
            var scr = w.Screens.ScreenFromWindow(w) ?? w.Screens.Primary;
            W($"  экран: {(scr == null ? "(нет)" : $"{scr.Bounds.Width}x{scr.Bounds.Height}, рабочая область {scr.WorkingArea.Width}x{scr.WorkingArea.Height}, масштаб {scr.Scaling}")}");
            W($"  главное окно: {w.WindowState}, менять размер: {(w.CanResize ? "можно" : "нельзя")}");
            Ck(W, "главное окно не свёрнуто", w.WindowState != WindowState.Minimized && w.Bounds.Width > 0, w.WindowState.ToString(), ref fail);
            CloseWindow(w);

            // Поправка развёртки — на отдельном окне: возвращает «развёрнуто» не больше fixBudget раз.
            var t = new Window { Width = 400, Height = 300, Title = "Проверка развёртки" };
            WindowChrome.DisableWindowMode(t);
            WindowChrome.HookMaximizedToWorkArea(t);
            t.Show(); Settle();
            // On Windows, MaxHeight must equal the working area height in logical units, to within
            // one unit. For example, a 1040-pixel area at scaling 1.25 gives 832. Elsewhere,
            // MaxWidth must keep its default of positive infinity.
            if (OperatingSystem.IsWindows() && scr != null)
                Ck(W, "развёрнутое окно — по рабочей области", Math.Abs(t.MaxHeight - scr.WorkingArea.Height / scr.Scaling) < 1, $"{t.MaxWidth}x{t.MaxHeight}", ref fail);
            else
                Ck(W, "вне Windows рамка окна не трогается", double.IsPositiveInfinity(t.MaxWidth), t.MaxWidth.ToString(), ref fail);

            // fixBudget caps how many times the fix may switch the window back to maximized. The
            // budget starts at 2 here.
            var fix = new MaximizeFix { Owner = t, fixBudget = 2 };
            t.PropertyChanged += fix.OnPropertyChanged;
            t.WindowState = WindowState.Normal;
            // Apply is called directly after forcing Normal. The check expects Maximized and at
            // least one unit of budget spent.
            fix.Apply();
            Settle();
            Ck(W, "окно вернулось в «развёрнуто»", t.WindowState == WindowState.Maximized && fix.fixBudget < 2, $"{t.WindowState}, осталось {fix.fixBudget}", ref fail);
            // Three more switches to Normal go through the PropertyChanged handler. Once the
            // budget is used up, the window must stay Normal with zero left.
            for (int i = 0; i < 3; i++) { t.WindowState = WindowState.Normal; Settle(); }
            Ck(W, "поправок не больше бюджета", fix.fixBudget == 0 && t.WindowState == WindowState.Normal, $"{t.WindowState}, осталось {fix.fixBudget}", ref fail);
            // With guard set and one unit restored, Apply must change neither the window state nor
            // the budget.
            fix.fixBudget = 1; fix.guard = true;
            fix.Apply();
            Ck(W, "защита от повторного входа", t.WindowState == WindowState.Normal && fix.fixBudget == 1, "", ref fail);
            CloseWindow(t);
        }
        catch (Exception ex) { W("  FAIL: " + ex); fail++; }
        return Total(W, fail);
    }
}
