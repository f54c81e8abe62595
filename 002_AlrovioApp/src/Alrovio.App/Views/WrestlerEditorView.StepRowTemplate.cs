/*
 * Builds in code the control tree for one step row of the wrestler editor. The row has a label, a
 * wide button that shows the step's current selection and opens a search flyout, and a remove
 * button. Every value comes through bindings resolved against the row's data context, so one built
 * tree fits whichever item it is bound to. The flyout's open and close events go to handlers on
 * the owning view, which is why BuildRow takes the view instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views
{
    public partial class WrestlerEditorView : Avalonia.Controls.UserControl
    {
        private static partial class StepRowTemplate
        {
            /// <summary>
            /// A single immutable grey brush is shared by the summary and chevron of every row, so
            /// building more rows creates no new brushes.
            /// </summary>
            private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(0xFF8C8C94);

            public static Control BuildRow(WrestlerEditorView view)
            {
                // Column 0 holds the label at a fixed 170 width, column 1 the picker, which takes
                // the remaining space, and column 2 the remove button, sized to its content.
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("170,*,Auto"),
                    ColumnSpacing = 10
                };

                var label = new TextBlock();
                label.Classes.Add("rowlabel");
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                row.Children.Add(label);

                var picker = new Button();
                Grid.SetColumn(picker, 1);
                picker.Classes.Add("movebox");
                picker.Bind(Button.CommandProperty, new Binding("OpenPicker"));

                // Each row gets its own flyout, so the view's handlers are subscribed once per
                // built row.
                var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
                flyout.Opened += view.OnPickerOpened;
                flyout.Closed += view.OnPickerClosed;
                flyout.FlyoutPresenterClasses.Add("picker");
                // The search box control itself comes from the bound SearchBox property, and the
                // ContentControl only hosts it.
                var searchHost = new ContentControl();
                searchHost.Bind(ContentControl.ContentProperty, new Binding("SearchBox"));
                flyout.Content = searchHost;
                picker.Flyout = flyout;

                var face = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                    ColumnSpacing = 10
                };

                // The chip list is laid out by a horizontal StackPanel. BuildChip is not given the
                // chip, and the built control takes the chip as its data context.
                var chips = new ItemsControl
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    ItemsPanel = new FuncTemplate<Panel>(BuildChipsPanel),
                    ItemTemplate = new FuncDataTemplate<InputChip>((chip, _) => BuildChip())
                };
                chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Selected"));
                face.Children.Add(chips);

                var headline = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(headline, 1);
                headline.Bind(TextBlock.TextProperty, new Binding("Headline"));
                face.Children.Add(headline);

                // The summary sits in the star column, so ellipsis trimming applies when the row
                // is too narrow.
                var summary = new TextBlock
                {
                    FontSize = 11.5,
                    Foreground = MutedBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(summary, 2);
                summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
                face.Children.Add(summary);

                var chevron = new TextBlock
                {
                    Text = "⌄",
                    Foreground = MutedBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(chevron, 3);
                face.Children.Add(chevron);

                picker.Content = face;
                row.Children.Add(picker);

                // Binding IsVisible to CanRemove hides the button instead of disabling it.
                var remove = new Button { Content = new TextBlock { Text = "✕" } };
                Grid.SetColumn(remove, 2);
                remove.Classes.Add("icon");
                remove.Bind(Button.CommandProperty, new Binding("Remove"));
                remove.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
                ToolTip.SetTip(remove, "Remove this step (a combo needs at least 2)");
                row.Children.Add(remove);

                return row;
            }

            /// <summary>
            /// Avalonia calls this factory to create the panel for the chip list.
            /// </summary>
            public static Panel BuildChipsPanel()
            {
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4
                };
            }
        }
    }
}
