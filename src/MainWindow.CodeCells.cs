/*
 * Builds the cell controls for data-bound columns, each bound to a property path on the cell's
 * DataContext. Every text cell starts from CreateCellText, which fixes colour, margin, font size
 * and the Text binding. The variants then add ellipsis trimming, right alignment or a monospace
 * font. The selection cell is a centred CheckBox whose two-way binding lets the user change the
 * bound value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GalviVik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Packed ARGB, so FF is full opacity and the colour is a dark grey.
        /// </summary>
        private const uint CellForegroundArgb = 0xFF1A1A1A;

        /// <summary>
        /// Shared base for every text cell, so the variants differ only in what they set after this
        /// returns.
        /// </summary>
        private static TextBlock CreateCellText(string path)
        {
            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(CellForegroundArgb),
                Margin = new Thickness(6, 0, 6, 0),
                FontSize = 12
            };
            // The binding resolves against the control's DataContext at run time, so one factory
            // serves any item with a property at that path.
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        }

        private static Control CreateTextCell1(string path)
        {
            var text = CreateCellText(path);
            // Long values end with "…" inside the column instead of spilling over.
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        private static Control CreateTextCell2(string path)
        {
            var text = CreateCellText(path);
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        private static Control CreateTextCell3(string path)
        {
            var text = CreateCellText(path);
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        private static Control CreateRightTextCell1(string path)
        {
            var text = CreateCellText(path);
            // Right-aligned and left untrimmed.
            text.HorizontalAlignment = HorizontalAlignment.Right;
            return text;
        }

        private static Control CreateRightTextCell2(string path)
        {
            var text = CreateCellText(path);
            text.HorizontalAlignment = HorizontalAlignment.Right;
            return text;
        }

        private static Control CreateTextCell4(string path)
        {
            var text = CreateCellText(path);
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        private static Control CreateSelectCell(string path)
        {
            var check = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0)
            };
            // TwoWay, so ticking the box writes back to the bound property, not just reads it.
            check.Bind(CheckBox.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            // Style class that selectors in the window's styles can target.
            check.Classes.Add("galka");
            ToolTip.SetTip(check, "Взять этот КИЗ в печать или ввод в оборот");
            return check;
        }

        private static Control CreateCodeCell(string path)
        {
            var text = CreateCellText(path);
            // Comma-separated fallback: Consolas if installed, otherwise the generic monospace
            // family, so code characters keep equal width.
            text.FontFamily = new FontFamily("Consolas,monospace");
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }
    }
}
