/*
 * Builds the Avalonia controls for the archive grid's cells. Each cell is bound by property name
 * to the row object it receives as its data context. Most cells are read-only text made by one
 * shared helper. The GTIN box and the selection checkbox instead write edits back to the row
 * through two-way bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GalviVik;

public partial class MainWindow : Window
{
    /// <summary>
    /// The binding path has no explicit source, so it resolves against the cell's DataContext and
    /// must name a property of the row object; trimmed adds an ellipsis when the text is wider than
    /// the column.
    /// </summary>
    private static TextBlock CreateCellText(string path, bool trimmed)
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = CellForeground,
            Margin = new Thickness(6, 0, 6, 0),
            FontSize = 12
        };
        if (trimmed)
            text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static Control BuildProductNameCell() => CreateCellText("Name", true);

    private static Control BuildQuantityCell() => CreateCellText("Quantity", false);

    private static Control BuildGtinCell()
    {
        var box = new TextBox
        {
            Margin = new Thickness(2, 1, 2, 1),
            FontSize = 11,
            FontFamily = new FontFamily("Consolas,monospace"),
            VerticalContentAlignment = VerticalAlignment.Center,
            Watermark = "нет — впишите"
        };
        // Typed text is written back to the row's Gtin property.
        box.Bind(TextBox.TextProperty, new Binding("Gtin") { Mode = BindingMode.TwoWay });
        // The hint text comes from the same row's GtinToolTip property.
        box.Bind(ToolTip.TipProperty, new Binding("GtinToolTip"));
        return box;
    }

    private static Control BuildStatusCell() => CreateCellText("Status", false);

    private static Control BuildSelectionCell()
    {
        var check = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0)
        };
        // Ticking the box sets the row's IsSelected.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(check, "Отметить заказ");
        return check;
    }

    private static Control BuildOrderIdCell() => CreateCellText("OrderId", false);

    /// <summary>
    /// The created-at column reads the row property named Ts.
    /// </summary>
    private static Control BuildCreatedAtCell() => CreateCellText("Ts", false);

    private static Control BuildCodesCountCell() => CreateCellText("CodesCount", false);

    private static Control BuildCommentCell() => CreateCellText("Comment", true);

    private static Control BuildArticleCell() => CreateCellText("WbArticle", true);

    private static Control BuildBrandCell() => CreateCellText("Brand", true);
}
