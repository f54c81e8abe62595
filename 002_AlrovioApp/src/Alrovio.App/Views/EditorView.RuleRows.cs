/*
 * Builds one row of a rule editor in code as a two-row grid: a fixed-width label on the left, an
 * effect drop-down and a numeric text box sharing the right cell, and a problem message beneath
 * them. Each control binds by property name to RuleRowViewModel, so the row holds no state and the
 * view model's flags decide which parts appear.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Alrovio.App.ViewModels;
namespace Alrovio.App.Views
{
    public partial class EditorView : UserControl
    {
        /// <summary>
        /// The bindings name no source, so they resolve against whatever data context the returned
        /// grid receives.
        /// </summary>
        private static Control BuildRuleRow()
        {
            var grid = new Grid();
            var columns = new ColumnDefinitions();
            // The label column stays 64 pixels wide, and the star column takes the rest of the
            // row's width.
            columns.Add(new ColumnDefinition(64D, GridUnitType.Pixel));
            columns.Add(new ColumnDefinition(1D, GridUnitType.Star));
            grid.ColumnDefinitions = columns;
            grid.ColumnSpacing = 6D;
            var rows = new RowDefinitions();
            // Both rows are Auto, so a hidden problem message lets the second row shrink to zero
            // height.
            rows.Add(new RowDefinition(0D, GridUnitType.Auto));
            rows.Add(new RowDefinition(0D, GridUnitType.Auto));
            grid.RowDefinitions = rows;

            var label = new TextBlock();
            grid.Children.Add(label);
            label.Classes.Add("hint");
            label[!TextBlock.TextProperty] = new Binding(nameof(RuleRowViewModel.Text));
            label.VerticalAlignment = VerticalAlignment.Center;
            label[!ToolTip.TipProperty] = new Binding(nameof(RuleRowViewModel.Help));

            var effectPicker = new ComboBox();
            grid.Children.Add(effectPicker);
            // The picker and the value box both sit in row 0, column 1, and only their visibility
            // bindings keep them apart; if both flags are true they overlap.
            Grid.SetColumn(effectPicker, 1);
            effectPicker.Classes.Add("cell");
            effectPicker[!ItemsControl.ItemsSourceProperty] = new Binding(nameof(RuleRowViewModel.EffectOptions));
            effectPicker[!SelectingItemsControl.SelectedItemProperty] = new Binding(nameof(RuleRowViewModel.SelectedEffect));
            effectPicker[!Visual.IsVisibleProperty] = new Binding(nameof(RuleRowViewModel.HasEffectPicker));
            effectPicker.HorizontalAlignment = HorizontalAlignment.Stretch;
            effectPicker.MaxDropDownHeight = 460D;
            effectPicker[!ToolTip.TipProperty] = new Binding(nameof(RuleRowViewModel.Help));

            var valueBox = new TextBox();
            grid.Children.Add(valueBox);
            Grid.SetColumn(valueBox, 1);
            valueBox.Classes.Add("cell");
            valueBox.Classes.Add("int");
            valueBox.Width = 84D;
            valueBox.HorizontalAlignment = HorizontalAlignment.Left;
            valueBox[!TextBox.TextProperty] = new Binding(nameof(RuleRowViewModel.IntText));
            valueBox[!Visual.IsVisibleProperty] = new Binding(nameof(RuleRowViewModel.HasIntValue));
            valueBox.HorizontalContentAlignment = HorizontalAlignment.Center;
            // The font comes from the "VMono" resource through an observable, so it follows that
            // resource once the box is in a tree that defines it.
            valueBox.Bind(TemplatedControl.FontFamilyProperty, valueBox.GetResourceObservable("VMono"));
            valueBox[!ToolTip.TipProperty] = new Binding(nameof(RuleRowViewModel.Help));

            var problem = new TextBlock();
            grid.Children.Add(problem);
            // Row 1 puts the message under the editor rather than beside the label.
            Grid.SetRow(problem, 1);
            Grid.SetColumn(problem, 1);
            problem.Classes.Add("problem");
            problem[!TextBlock.TextProperty] = new Binding(nameof(RuleRowViewModel.EffectProblem));
            problem[!Visual.IsVisibleProperty] = new Binding(nameof(RuleRowViewModel.HasEffectProblem));

            return grid;
        }
    }
}
