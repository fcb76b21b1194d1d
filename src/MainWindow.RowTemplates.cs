/*
 * Builds Avalonia controls in code for list rows and grid cells, each binding its content by
 * property name to the data context it ends up in. BuildReprintRow lays out a Grid with a
 * selection checkbox and text cells made by MakeCellText, while the other builders each return one
 * standalone cell or button. All text cells share the CellTextBrush foreground.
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
    /// <summary>
    /// Built once from CellForegroundArgb and shared by every text cell these builders create.
    /// </summary>
    private static readonly IBrush CellTextBrush = new ImmutableSolidColorBrush(CellForegroundArgb);

    // Строка единицы в списке перепечатки: отметка + шесть колонок данных
    private Control BuildReprintRow()
    {
        // Seven columns: a 36-wide checkbox column, five fixed widths, then a star column that
        // absorbs leftover width. The fully transparent (alpha 0) background still counts as a
        // background, so empty parts of the row are hit-tested and show the tooltip.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,54,100,110,230,130,*"),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        };
        grid.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        var check = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
        };
        Grid.SetColumn(check, 0);
        // TwoWay so ticking the box writes back into IsSelected on the row item.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(check, "Отметить эту единицу к перепечатке");
        grid.Children.Add(check);

        var index = MakeCellText("Index", 1, 12);
        index.FontWeight = FontWeight.SemiBold;
        grid.Children.Add(index);

        grid.Children.Add(MakeCellText("Article", 2, 12));
        grid.Children.Add(MakeCellText("Size", 3, 12));

        var code = MakeCellText("Code", 4, 11);
        code.FontFamily = new FontFamily("Consolas,monospace");
        // Long codes are cut with an ellipsis inside the 230-wide column rather than spilling into
        // Status.
        code.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(code);

        grid.Children.Add(MakeCellText("Status", 5, 12));
        return grid;
    }

    /// <summary>
    /// Creates a vertically centred text block in the given grid column with Text bound to path.
    /// The caller adds it to the grid and may adjust weight, font or trimming afterwards.
    /// </summary>
    private static TextBlock MakeCellText(string path, int column, double fontSize)
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = fontSize,
            Foreground = CellTextBrush,
        };
        Grid.SetColumn(text, column);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    // Ячейка с текстом по центру
    private Control BuildCenteredCell()
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = CellTextBrush,
            FontSize = 12,
        };
        text.Bind(TextBlock.TextProperty, new Binding("Count"));
        return text;
    }

    // Ячейка с текстом, обрезаемым многоточием
    private Control BuildTrimmedCell()
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = CellTextBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 0, 6, 0),
            FontSize = 12,
        };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    // Кнопка-карандаш редактирования кабинета
    private Control BuildCabPencilButton()
    {
        var button = new Button { Content = "✎" };
        button.Classes.Add("btnMini");
        // A Binding with no path puts the row's data context itself into Tag, where the Click
        // handler can read it from the sender.
        button.Bind(Control.TagProperty, new Binding());
        button.Click += CabPencil_Click;
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(button, "Изменить кабинет: реквизиты, токен WB, подпись");
        return button;
    }

    // Отметка для массового скрытия/показа
    private Control BuildHideToggle()
    {
        var check = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
        };
        // TwoWay, so the tick is stored in Marked on the bound item.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("Marked") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(check, "Отметить для массового скрытия или показа");
        return check;
    }
}
