/*
 * Builds, in code, the text cells and check boxes of the orders grid, each bound by path to the
 * row object it shows, and loads the window's markup. Every text cell shares one foreground brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Data;

namespace GalviVik
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Immutable, so one instance can be shared by every cell instead of a new brush per cell.
        /// </summary>
        private static readonly IBrush OrderCellForeground = new ImmutableSolidColorBrush(CellForegroundArgb);

        // Text cell of the orders grid; the tooltip repeats a bound value when a path is given
        private static TextBlock BuildOrderCellText(string textPath, bool trimmed = true, string tipPath = null)
        {
            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = OrderCellForeground,
                Margin = new Thickness(6, 0, 6, 0),
                FontSize = 12
            };
            // With trimmed set to false, long text is not shortened with an ellipsis.
            if (trimmed)
                text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            if (tipPath != null)
                text.Bind(ToolTip.TipProperty, new Binding(tipPath));
            return text;
        }

        // Check box that takes the order into printing or circulation
        private static CheckBox BuildOrderTakeCheckBox(string checkedPath)
        {
            var box = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 0, 0, 0)
            };
            // Style class through which the window's styles can target these boxes.
            box.Classes.Add("galka");
            // Two-way, so a tick is written back to the row's property as well as shown from it.
            box.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath) { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(box, "Взять этот заказ в печать или ввод в оборот");
            return box;
        }

        /// <summary>
        /// Loads the XAML paired with this window into this instance.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
