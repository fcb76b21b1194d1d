using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;

namespace GalviVik;

/// <summary>
/// Диалог подтверждения. Высота окна ограничена рабочей областью экрана, длинный текст
/// прокручивается, а кнопки «Отмена» и подтверждения всегда остаются внизу окна.
/// </summary>
public static class ConfirmDialog
{
    /// <param name="okLabel">Подпись подтверждающей кнопки — лучше глагол самого действия, а не общее «Да».</param>
    public static async Task<bool> Ask(Window owner, string title, string text,
        string okLabel = "Да", string cancelLabel = "Отмена")
    {
        // Высота окна ограничена рабочей областью экрана, где стоит окно-владелец.
        double maxHeight = 600; // запасное значение, если экран определить не удалось
        try
        {
            Screen? screen = owner.Screens.ScreenFromWindow(owner) ?? owner.Screens.Primary;
            if (screen is not null)
            {
                double scaling = screen.Scaling <= 0 ? 1 : screen.Scaling;
                // Screen.WorkingArea — физические пиксели, переводим в логические
                // и оставляем 80 px запаса под рамку окна.
                double screenH = screen.WorkingArea.Height / scaling;
                if (screenH > 200)
                {
                    maxHeight = screenH - 80;
                }
            }
        }
        catch
        {
            // Экран не определился — остаётся запасное значение.
        }

        bool result = false;
        Window win = new()
        {
            Title = title,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
            MaxHeight = maxHeight
        };

        Button actionButton = new()
        {
            Content = okLabel,
            FontWeight = FontWeight.SemiBold,
            MinWidth = 130,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        Button cancelButton = new()
        {
            Content = cancelLabel,
            MinWidth = 110,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        actionButton.Click += (_, _) => { result = true; win.Close(); };
        cancelButton.Click += (_, _) => win.Close();

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(actionButton);

        // Кнопки прижаты к низу, остальное место заполняет тело.
        DockPanel root = new()
        {
            Margin = new Thickness(18),
            LastChildFill = true
        };
        DockPanel.SetDock(buttons, Dock.Bottom);
        buttons.Margin = new Thickness(0, 12, 0, 0);
        root.Children.Add(buttons);

        // Тело прокручивается — иначе длинный текст выталкивал бы кнопки за край окна.
        TextBlock body = new()
        {
            Text = text ?? "",
            TextWrapping = TextWrapping.Wrap
        };
        ScrollViewer scroll = new()
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        root.Children.Add(scroll);

        win.Content = root;
        await win.ShowDialog(owner);
        return result;
    }
}
