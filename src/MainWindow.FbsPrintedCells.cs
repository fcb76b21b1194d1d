/*
 * Builds in code the Avalonia controls for the list of printed FBS units: a row grid for one unit,
 * a mark-all checkbox and an expand button for a product, and a product name cell. Each control
 * binds by property name to whatever item is its data context, so it only shows data under an item
 * that has those properties. Text cells share a foreground made from CellForegroundArgb. Only the
 * expand button needs the window instance, because it attaches FbsPrintedExpand_Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GalviVik;

public partial class MainWindow : Window
{
    // ================= список напечатанных единиц FBS =================

    private static IBrush FbsPrintedTextBrush() => new ImmutableSolidColorBrush(Color.FromUInt32(CellForegroundArgb));

    /// <summary>
    /// Строка напечатанной единицы товара: отметка к перепечатке и сведения о единице.
    /// </summary>
    private static Control BuildFbsPrintedUnitRow()
    {
        // The columns are checkbox, number, GTIN, code, print time and status; the star column
        // gives status the remaining width. The background is white with zero alpha, so it is
        // invisible but not null, which lets pointer input anywhere on the row show the RowTip
        // tooltip.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,54,120,220,150,*"),
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
        };
        grid.Bind(ToolTip.TipProperty, new Binding("RowTip"));

        var mark = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0, 0, 0, 0),
        };
        Grid.SetColumn(mark, 0);
        // TwoWay writes the user's tick back to the unit item.
        mark.Bind(CheckBox.IsCheckedProperty, new Binding("IsMarkedForReprint") { Mode = BindingMode.TwoWay });
        // When CanReprint is false the box is disabled, so the unit cannot be marked.
        mark.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding("CanReprint"));
        ToolTip.SetTip(mark, "Отметить эту единицу к перепечатке");
        grid.Children.Add(mark);

        var number = FbsPrintedCell(1, "UnitNumber");
        number.FontWeight = FontWeight.SemiBold;
        grid.Children.Add(number);

        grid.Children.Add(FbsPrintedCell(2, "Gtin"));

        var code = FbsPrintedCell(3, "Code");
        // Long codes are cut with an ellipsis to fit the 220-pixel column.
        code.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(code);

        grid.Children.Add(FbsPrintedCell(4, "PrintedAt"));
        grid.Children.Add(FbsPrintedCell(5, "Status"));

        return grid;
    }

    /// <summary>
    /// Places a 12-point TextBlock in the given grid column and binds its text to bindPath; every
    /// call creates its own brush.
    /// </summary>
    private static TextBlock FbsPrintedCell(int column, string bindPath)
    {
        var block = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12.0,
            Foreground = FbsPrintedTextBrush(),
        };
        Grid.SetColumn(block, column);
        block.Bind(TextBlock.TextProperty, new Binding(bindPath));
        return block;
    }

    /// <summary>Отметка всех единиц товара к перепечатке.</summary>
    private static Control BuildFbsPrintedMarkAll()
    {
        var markAll = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0, 0, 0, 0),
        };
        // TwoWay, so ticking this box writes Selected back to the product row (and so to every unit).
        markAll.Bind(CheckBox.IsCheckedProperty, new Binding("Selected") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(markAll, "Отметить ВСЕ единицы этого товара для повторной печати");
        return markAll;
    }

    /// <summary>Кнопка раскрытия единиц товара.</summary>
    private Control BuildFbsPrintedExpandButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The button's content comes from the item's Chevron value, so the item decides what the
        // button shows.
        button.Bind(ContentControl.ContentProperty, new Binding("Chevron"));
        button.Classes.Add("btnMini");
        button.Click += FbsPrintedExpand_Click;
        ToolTip.SetTip(button, "Показать единицы товара ПО НОМЕРАМ, как они ушли на печать");
        return button;
    }

    /// <summary>Название товара с подсказкой.</summary>
    private static Control BuildFbsPrintedNameCell()
    {
        var block = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = FbsPrintedTextBrush(),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 0, 6, 0),
            FontSize = 12.0,
        };
        block.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The tooltip comes from NameTip, so a name cut by the ellipsis can still be read in full.
        block.Bind(ToolTip.TipProperty, new Binding("NameTip"));
        return block;
    }
}
