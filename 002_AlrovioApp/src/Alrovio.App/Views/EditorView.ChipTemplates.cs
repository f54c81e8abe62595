/*
 * Builds the editor's list item templates in code rather than XAML: toggle chips, the hint lines
 * under them, selectable chips, check box rows, and a two-column items panel. Each static field
 * wraps a factory that builds a fresh control tree for every item. The lambdas ignore the item and
 * the name scope, so every item gets the same controls. Item state reaches the controls only
 * through bindings against the item's DataContext and through style classes such as "chipbtn",
 * "on", "hint", "good" and "warn". Because the fields are static, all EditorView instances share
 * these templates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using global::Avalonia.Markup.Xaml;
namespace Alrovio.App.Views
{
    public partial class EditorView : UserControl
    {
        /// <summary>
        /// FuncDataTemplate&lt;object&gt; matches any item type, and its arguments are discarded
        /// because the bindings find the item through DataContext.
        /// </summary>
        static readonly IDataTemplate ToggleChipTemplate =
            new FuncDataTemplate<object>((_, _) => CreateToggleChip());

        static readonly IDataTemplate ToggleHintTemplate =
            new FuncDataTemplate<object>((_, _) => CreateToggleHint());

        /// <summary>
        /// UniformGrid with Columns = 2 fills rows left to right in equal-width cells, so five
        /// items take three rows and leave the last cell empty.
        /// </summary>
        static readonly ITemplate<Panel?> TwoColumnPanelTemplate =
            new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });

        static readonly IDataTemplate SelectChipTemplate =
            new FuncDataTemplate<object>((_, _) => CreateSelectChip());

        static readonly IDataTemplate CheckRowTemplate =
            new FuncDataTemplate<object>((_, _) => CreateCheckRow());

        // Chip button with a coloured status dot and a label.
        static Control CreateToggleChip()
        {
            var button = new Button();
            button.Classes.Add("chipbtn");
            // BindClass adds the "on" class while IsOn is true and removes it when IsOn is false;
            // the null converter passes the bound value through unchanged.
            button.BindClass("on", new Binding("IsOn"), null);
            button.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
            button.Bind(ToolTip.TipProperty, new Binding("Hint"));
            // Opacity comes from the item, so each item sets its own dimming rather than the style
            // doing it.
            button.Bind(Visual.OpacityProperty, new Binding("Opacity"));

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            button.Content = panel;

            var dot = new Ellipse
            {
                Width = 8,
                Height = 8
            };
            // The dot's colour comes from a brush the item exposes, not from a style class.
            dot.Bind(Shape.FillProperty, new Binding("IndicatorBrush"));
            dot.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(dot);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            panel.Children.Add(label);

            return button;
        }

        // Hint line shown only while the item is switched on.
        static Control CreateToggleHint()
        {
            var hint = new TextBlock();
            hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
            hint.Classes.Add("hint");
            // The hint collapses out of layout whenever IsOn is false, and it takes the same Hint
            // text that the chip shows as its tooltip.
            hint.Bind(Visual.IsVisibleProperty, new Binding("IsOn"));
            return hint;
        }

        // Selectable chip with a name and a status detail that is styled as good or warning.
        static Control CreateSelectChip()
        {
            var button = new Button();
            button.Classes.Add("chipbtn");
            button.BindClass("on", new Binding("IsSelected"), null);
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            // Only the right and bottom edges get a margin, so neighbouring chips in the grid are
            // 6 apart without doubled gaps.
            button.Margin = new Thickness(0, 0, 6, 6);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Padding = new Thickness(10, 6);

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            button.Content = panel;

            var name = new TextBlock();
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(name);

            var detail = new TextBlock();
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.FontSize = 11.5;
            detail.VerticalAlignment = VerticalAlignment.Center;
            // The "!" prefix negates HasWarning inside the binding path, so when HasWarning is a
            // bool exactly one of "good" or "warn" is applied.
            detail.BindClass("good", new Binding("!HasWarning"), null);
            detail.BindClass("warn", new Binding("HasWarning"), null);
            panel.Children.Add(detail);

            return button;
        }

        // Check box row with a title and a hint description.
        static Control CreateCheckRow()
        {
            var checkBox = new CheckBox();
            // IsChecked binds two-way by default, so ticking the box writes IsIncluded back to the
            // item.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsIncluded"));

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            checkBox.Content = panel;

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var description = new TextBlock();
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Classes.Add("hint");
            panel.Children.Add(description);

            return checkBox;
        }
    }
}
