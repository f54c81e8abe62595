/*
 * Builds the arena editor's controls in code: a horizontal row showing a light kind's icon and
 * name, and a stacked panel with 8-unit spacing between items. Both are static factories, and the
 * row's values come from whatever item becomes its data context.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace Alrovio.App.Views
{
    public partial class ArenaEditorView : UserControl
    {
        /// <summary>ライト種別 1 行分のテンプレート。アイコンと名前を項目そのものにバインドする。</summary>
        private static Control BuildLightKindRow()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7d,
            };

            var icon = new Path
            {
                Stroke = new ImmutableSolidColorBrush(0xFFE4E4E7u),
                StrokeThickness = 1.3,
                Width = 16d,
                Height = 16d,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A binding with no path takes the whole item, and the converter turns it into the
            // icon's path geometry.
            icon.Bind(Path.DataProperty, new Binding { Converter = LightKindIcon.Instance });
            row.Children.Add(icon);

            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The empty binding shows the item itself as text, using its string form.
            label.Bind(TextBlock.TextProperty, new Binding());
            row.Children.Add(label);

            return row;
        }

        /// <summary>項目間隔 8 の並びパネル。</summary>
        private static Control BuildSpacedItemsPanel()
        {
            var panel = new StackPanel();
            // Spacing is set at template priority rather than as a local value, so a local value
            // set on the panel still overrides it.
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }
    }
}
