/*
 * On Windows, hooks a window's Opened event: one call strips the maximize box and the resizable
 * frame, and the other caps the window's size to its screen's working area. On other systems both
 * calls return without doing anything.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace GalviVik.Services;

/// <summary>Окно, развёрнутое на рабочую область (Windows): без рамки изменения размера и без «восстановить».
/// В других системах окно разворачивает сам Avalonia — здесь ничего не делается.</summary>
public static class WindowChrome
{
    private const int GWL_STYLE = -16;
    private const long WS_MAXIMIZEBOX = 0x00010000, WS_MINIMIZEBOX = 0x00020000, WS_THICKFRAME = 0x00040000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr value);

    public static void DisableWindowMode(Window w)
    {
        if (!OperatingSystem.IsWindows()) return;
        w.Opened += delegate
        {
            var h = w.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (h == IntPtr.Zero) return;
            long style = GetWindowLongPtr(h, GWL_STYLE).ToInt64();
            // Clears the maximize and thick-frame bits, then sets minimize. Because & binds
            // tighter than |, minimize is set whatever the old style held.
            SetWindowLongPtr(h, GWL_STYLE, new IntPtr(style & ~(WS_MAXIMIZEBOX | WS_THICKFRAME) | WS_MINIMIZEBOX));
        };
    }

    public static void HookMaximizedToWorkArea(Window w)
    {
        if (!OperatingSystem.IsWindows()) return;
        w.Opened += delegate
        {
            var scr = w.Screens.ScreenFromWindow(w) ?? w.Screens.Primary;
            if (scr is null) return;
            // WorkingArea is in physical pixels and MaxWidth in device-independent units, so a
            // 1920-pixel area at scaling 1.5 gives 1280. A scaling of zero or less is treated as
            // 1.
            double scale = scr.Scaling <= 0 ? 1.0 : scr.Scaling;
            w.MaxWidth = scr.WorkingArea.Width / scale;
            w.MaxHeight = scr.WorkingArea.Height / scale;
        };
    }
}
