/*
 * Builds the cell templates for the main window's task grid. Each static template is a
 * FuncDataTemplate that ignores its arguments and calls CellText or CellCheck to make a new
 * control per cell. That control binds by property name to the row object it gets as its data
 * context. Text cells share one immutable foreground brush, font size 12 and 6-pixel side margins,
 * while checkbox cells bind two-way so a toggle edits the row directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GalviVik;

public partial class MainWindow : Window
{
    // ---- Шаблоны ячеек грида заданий ----
    private static readonly IBrush CellForeground = new ImmutableSolidColorBrush(Color.FromUInt32(CellForegroundArgb));

    /// <summary>
    /// Creates a vertically centred text cell whose Text follows the named row property; trim
    /// decides whether values too long for the column end in an ellipsis.
    /// </summary>
    private static TextBlock CellText(string path, bool trim)
    {
        var tb = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = CellForeground,
            Margin = new Thickness(6, 0, 6, 0),
            FontSize = 12
        };
        // Identifier columns such as Id, TaskId and Gtin pass false, so their values are never cut
        // short.
        if (trim) tb.TextTrimming = TextTrimming.CharacterEllipsis;
        tb.Bind(TextBlock.TextProperty, new Binding(path));
        return tb;
    }

    private static CheckBox CellCheck(string path, string tip, string? tag)
    {
        var cb = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0)
        };
        // Only the favourite template passes a tag ("fav"), so the Selected checkbox keeps a null
        // Tag.
        if (tag != null) cb.Tag = tag;
        // TwoWay lets a click write straight back to the row property. For FavoriteDraft, the tooltip
        // says it takes effect only on Apply.
        cb.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(cb, tip);
        return cb;
    }

    /// <summary>
    /// Each template builds a fresh control for every cell, so no control instance is shared
    /// between rows.
    /// </summary>
    internal static readonly IDataTemplate UrgencyCellTemplate =
        new FuncDataTemplate<object>((_, _) => CellText("Urgency", true));

    internal static readonly IDataTemplate SpecialFlagsCellTemplate =
        new FuncDataTemplate<object>((_, _) => CellText("SpecialFlags", true));

    internal static readonly IDataTemplate PostDatetimeCellTemplate =
        new FuncDataTemplate<object>((_, _) => CellText("PostDatetimeStr", true));

    public static readonly IDataTemplate FavoriteCellTemplate =
        new FuncDataTemplate<object>((_, _) =>
            CellCheck("FavoriteDraft", "Закрепить: применится по кнопке «Применить»", "fav"));

    public static readonly IDataTemplate SelectedCellTemplate =
        new FuncDataTemplate<object>((_, _) =>
            CellCheck("Selected", "Отметить задание в работу", null));

    internal static readonly IDataTemplate IdCellTemplate =
        new FuncDataTemplate<object>((_, _) => CellText("Id", false));

    internal static readonly IDataTemplate TaskIdCellTemplate =
        new FuncDataTemplate<object>((_, _) => CellText("TaskId", false));

    internal static readonly IDataTemplate ProductGroupCellTemplate =
        new FuncDataTemplate<object>((_, _) => CellText("ProductGroup", true));

    public static readonly IDataTemplate GtinCellTemplate =
        new FuncDataTemplate<object>((_, _) => CellText("Gtin", false));

    internal static readonly IDataTemplate Text48CellTemplate =
        new FuncDataTemplate<object>((_, _) => CellText("Text48", true));

    internal static readonly IDataTemplate PackPhotoCellTemplate =
        new FuncDataTemplate<object>((_, _) => CellText("PackPhotoUrl", true));

    internal static readonly IDataTemplate StatusCellTemplate =
        new FuncDataTemplate<object>((_, _) => CellText("Status", true));
}
