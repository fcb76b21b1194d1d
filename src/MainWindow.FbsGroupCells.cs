using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GalviVik {

    public partial class MainWindow : Avalonia.Controls.Window {

        private partial class XamlClosure_6
        {
            /// <summary>
            /// Returns null when no provider is supplied or the root object is not a MainWindow.
            /// </summary>
            private static MainWindow GetRoot(IServiceProvider serviceProvider)
            {
                var provider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
                return provider?.RootObject as MainWindow;
            }

            /// <summary>
            /// Every cell shares the same colour, margin and font size. Trimmed cells end in an
            /// ellipsis instead of overflowing the column.
            /// </summary>
            private static TextBlock CreateCellText(string path, bool trimmed)
            {
                var textBlock = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new ImmutableSolidColorBrush(CellForegroundArgb),
                    Margin = new Thickness(6, 0, 6, 0),
                    FontSize = 12
                };
                if (trimmed)
                    textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                // The binding path is resolved against the row's DataContext.
                textBlock.Bind(TextBlock.TextProperty, new Binding(path));
                return textBlock;
            }

            public static object Build_30(IServiceProvider param)
            {
                return CreateCellText("w", true);
            }

            public static object Build_31(IServiceProvider param)
            {
                return CreateCellText("w", true);
            }

            public static object Build_32(IServiceProvider param)
            {
                var checkBox = new CheckBox
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(0, 0, 0, 0)
                };
                // Two-way, so ticking the box writes back to the row item and is not only
                // displayed.
                checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("w") { Mode = BindingMode.TwoWay });
                ToolTip.SetTip(checkBox, "Пускать этот товар в работу");
                return checkBox;
            }

            public static object Build_33(IServiceProvider param)
            {
                var button = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                button.Bind(ContentControl.ContentProperty, new Binding("BtnFbsText"));
                button.Classes.Add("btnMini");
                // The click handler is attached only when the root window is found. Without it the
                // button still renders but does nothing.
                var root = GetRoot(param);
                if (root != null)
                    button.Click += root.FbsGroupsExpand_Click;
                ToolTip.SetTip(button, "Показать единицы товара по номерам печати — чтобы найти нужную и напечатать её заново");
                return button;
            }

            public static object Build_34(IServiceProvider param)
            {
                var textBlock = CreateCellText("w", false);
                ToolTip.SetTip(textBlock, "Нужен КИЗ — заказ кодов (тратит деньги). КИЗ есть — нужно только проставить и напечатать.");
                return textBlock;
            }

            public static object Build_35(IServiceProvider param)
            {
                return CreateCellText("w", false);
            }

            public static object Build_36(IServiceProvider param)
            {
                var textBlock = CreateCellText("w", true);
                // The tooltip is bound to the same path as the text, so a value cut off by the
                // ellipsis can still be read in full.
                textBlock.Bind(ToolTip.TipProperty, new Binding("w"));
                return textBlock;
            }

            public static object Build_37(IServiceProvider param)
            {
                return CreateCellText("w", true);
            }

            public static object Build_38(IServiceProvider param)
            {
                return CreateCellText("w", true);
            }

            public static object Build_39(IServiceProvider param)
            {
                return CreateCellText("w", true);
            }

            public static object Build_40(IServiceProvider param)
            {
                return CreateCellText("w", true);
            }
        }
    }
}
