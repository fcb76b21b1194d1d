/*
 * Builds the Avalonia controls for the batch table's cells and for a legend panel. Each cell
 * factory starts from one shared styled TextBlock whose Text is bound by property name to the
 * row's data context, then adds bold weight, trimming or a tooltip. The legend panel stacks a hint
 * line, a header grid and an ItemsControl bound to LegendRows inside a bordered box. Every call
 * creates new controls, and nothing is shared between calls.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalviVik.Services;

namespace GalviVik;

public partial class MainWindow : Window
{
    // ===================== ЯЧЕЙКИ ТАБЛИЦЫ ПАРТИЙ =====================

    /// <summary>Общий вид текстовой ячейки строки партии.</summary>
    private static TextBlock CreateBatchCellText(string path)
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush.Parse("#1A1A1A"),
            Margin = new Avalonia.Thickness(6, 0, 6, 0),
            FontSize = 12
        };
        // The binding has no explicit source, so the path resolves against the cell's DataContext,
        // which is the row's item.
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static Control CreateBatchCodeCell()
    {
        return CreateBatchCellText("Code");
    }

    private static Control CreateBatchUnitsCell()
    {
        var text = CreateBatchCellText("UnitsCount");
        text.FontWeight = FontWeight.SemiBold;
        // This tooltip is fixed text, the same for every row, unlike the bound tips in the cells
        // below.
        ToolTip.SetTip(text, "Число единиц товара в этой партии");
        return text;
    }

    private static Control CreateBatchGtinCell()
    {
        return CreateBatchCellText("Gtin");
    }

    private static Control CreateBatchProductCell()
    {
        // Длинное название обрезается, полностью видно в подсказке
        var text = CreateBatchCellText("ProductName");
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tip is bound to the same property as the text, so a trimmed name can still be read
        // in full.
        text.Bind(ToolTip.TipProperty, new Binding("ProductName"));
        return text;
    }

    private static Control CreateBatchStatusCell()
    {
        var text = CreateBatchCellText("Status");
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip shows StatusHint, a separate property, not the status text itself.
        text.Bind(ToolTip.TipProperty, new Binding("StatusHint"));
        return text;
    }

    /// <summary>Расшифровка партии: единицы товара с номерами, как на ярлыке.</summary>
    private static Control CreateFbsLegendPanel()
    {
        var panel = new StackPanel { Spacing = 3 };

        panel.Children.Add(new TextBlock
        {
            Text = "Единицы товара: № — как на ярлыке. Отметьте те, что надо напечатать заново.",
            FontSize = 11,
            Opacity = 0.65
        });

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,54,120,220,150,*"),
            Background = Brush.Parse("#00FFFFFF")
        };
        var titles = new[] { "№", "Задание", "КИЗ", "Напечатан", "Код откуда" };
        for (int i = 0; i < titles.Length; i++)
        {
            var title = new TextBlock
            {
                Text = titles[i],
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Opacity = 0.7
            };
            // Titles are shifted by one column: column 0 (36 wide) stays empty, "№" lands in
            // column 1 (54 wide), and the fifth title takes the star column, which fills the
            // remaining width.
            Grid.SetColumn(title, i + 1);
            header.Children.Add(title);
        }
        panel.Children.Add(header);

        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FbsLegendRow>((row, _) => CreateFbsLegendRowView())
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("LegendRows"));
        panel.Children.Add(rows);

        // A thickness of (0,1,0,1) draws only the top and bottom edges of the border.
        return new Border
        {
            Background = Brush.Parse("#F4F7FB"),
            BorderBrush = Brush.Parse("#CFD8E3"),
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 1),
            Padding = new Avalonia.Thickness(10, 6, 10, 6),
            Child = panel
        };
    }
}
