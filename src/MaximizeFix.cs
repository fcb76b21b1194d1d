using Avalonia;
using Avalonia.Controls;

namespace GalviVik;

/// <summary>Держит развёрнутое окно по рабочей области монитора: после смены состояния или размера
/// возвращает его не больше fixBudget раз.</summary>
internal sealed class MaximizeFix
{
    public Window? Owner;
    public bool guard;
    public int fixBudget;

    public void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Window.WindowStateProperty) Apply();
    }

    public void OnResized(object? sender, WindowResizedEventArgs e) => Apply();

    public void Apply()
    {
        if (Owner is null || guard || fixBudget <= 0 || Owner.WindowState == WindowState.Maximized) return;
        guard = true;
        try
        {
            fixBudget--;
            Owner.WindowState = WindowState.Maximized;
        }
        finally { guard = false; }
    }
}
