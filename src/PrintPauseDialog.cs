/*
 * Shows a square, always-on-top modal window filled by one Continue button and waits for the
 * operator to answer. The window's side is sized from the owner's monitor so that it covers about
 * a tenth of the working area. It returns true for the button, Enter or Space and false for
 * Escape, and any other attempt to close it is cancelled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using System.Threading.Tasks;

namespace GalviVik;

/// <summary>
/// Модальное окно «Отпечатан: &lt;what&gt;», занимающее 10% рабочей области
/// активного монитора.
/// </summary>
public static class PrintPauseDialog
{
    public static async Task<bool> ShowAsync(Window owner, string what)
    {
        // 10% рабочей области монитора, в котором показывается окно (UiScale).
        double winSize = 455;
        try
        {
            var screens = owner.Screens;
            var scr = screens?.ScreenFromWindow(owner) ?? screens?.Primary;
            if (scr is not null)
            {
                // The working area is given in physical pixels, so dividing by the scaling
                // converts it to window units; a non-positive scale is treated as 1.
                double scale = scr.Scaling <= 0 ? 1.0 : scr.Scaling;
                double wa = scr.WorkingArea.Width / scale;
                double ha = scr.WorkingArea.Height / scale;
                // The side is the square root of a tenth of the area: a 1920×1040 area gives
                // sqrt(199680), about 447.
                if (wa > 200 && ha > 200)
                    winSize = System.Math.Sqrt(wa * ha / 10.0);
            }
        }
        catch { }

        // This is a floor for small screens: a 400×400 area would give about 126, which is raised
        // to 260.
        if (winSize < 260) winSize = 260;

        var win = new Window
        {
            Title = string.IsNullOrWhiteSpace(what) ? "Печать по товарам" : "Отпечатан: " + what,
            Width  = winSize,
            Height = winSize,
            SizeToContent = SizeToContent.Manual,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = true,
            Topmost = true,
            Padding = new Thickness(0),
        };

        // The flag is set before every Close call so the Closing handler can tell a real answer
        // from a close by the title bar or system keys.
        bool answered = false;
        var btn = new Button { Content = "Продолжить", HorizontalAlignment = HorizontalAlignment.Stretch,
                               VerticalAlignment = VerticalAlignment.Stretch,
                               HorizontalContentAlignment = HorizontalAlignment.Center,
                               VerticalContentAlignment = VerticalAlignment.Center };
        btn.Classes.Add("btnPause");
        btn.Click += (_, _) => { answered = true; win.Close(true); };

        win.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                e.Handled = true; answered = true; win.Close(true);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true; answered = true; win.Close(false);
            }
        };

        // Unless an answer was given, the close is cancelled and the window is pulled back on top
        // with focus on the button.
        win.Closing += (_, e) =>
        {
            if (!answered)
            {
                e.Cancel = true;
                try { win.Topmost = true; win.Activate(); btn.Focus(); } catch { }
            }
        };

        win.Content = btn;

        win.Opened += (_, _) =>
        {
            try { win.Topmost = true; win.Activate(); btn.Focus(); } catch { }
        };
        win.Activated += (_, _) =>
        {
            try { if (!answered) { win.Topmost = true; btn.Focus(); } } catch { }
        };

        return await win.ShowDialog<bool>(owner);
    }
}
