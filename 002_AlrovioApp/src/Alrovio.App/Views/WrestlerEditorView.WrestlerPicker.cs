/*
 * Builds the wrestler picker overlay as a control tree in code and handles its leave-empty button.
 * Each changing value comes from a named binding against the inherited DataContext. The view model
 * supplies the title, input chips, context, search text, type choices, hint and items, while this
 * code fixes layout and colors. Choosing to leave the slot empty closes the picker and then, when
 * the DataContext is a WrestlerEditorVm, writes to its SelectedStyle.
 */
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using SkiaSharp;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    /// <summary>
    /// Loads the markup-defined part of the view; BuildWrestlerPicker creates the picker tree
    /// separately.
    /// </summary>
    public WrestlerEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns a fixed 560 by 560 panel. The DockPanel docks the header stack to the top and the
    /// hint row to the bottom before the ListBox. As the last child, the ListBox fills the space
    /// left between them.
    /// </summary>
    private Border BuildWrestlerPicker()
    {
        return new Border
        {
            Width = 560,
            Height = 560,
            Padding = new Thickness(12, 12, 12, 10),
            Background = new SolidColorBrush(Color.Parse("#232325")),
            Child = new DockPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // The header stacks the caption row, the search box, and then the filter
                        // row with the type combo and the PickerFromOptions items, 8 pixels apart.
                        [DockPanel.DockProperty] = Dock.Top,
                        Spacing = 8,
                        Children =
                        {
                            new StackPanel
                            {
                                // The caption row holds the title, then input chips laid out by
                                // BuildChipsPanel and drawn by BuildInputChip, then the context
                                // text.
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // A leading ! in the indexer makes this a binding rather
                                        // than a plain value, so the text follows PickerTitle on
                                        // the DataContext.
                                        [!TextBlock.TextProperty] = new Binding("PickerTitle"),
                                        FontSize = 11,
                                        Foreground = new SolidColorBrush(Color.Parse("#8C8C94")),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PickerInputs"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        ItemsPanel = new FuncTemplate<Panel?>(BuildChipsPanel),
                                        ItemTemplate = new FuncDataTemplate<InputChip>((chip, _) => BuildInputChip(chip)),
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("PickerContext"),
                                        FontSize = 11.5,
                                        Foreground = new SolidColorBrush(Color.Parse("#8C8C94")),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                },
                            },
                            new TextBox
                            {
                                [!TextBox.TextProperty] = new Binding("PickerSearch"),
                                Watermark = "Search",
                            },
                            new WrapPanel
                            {
                                ItemSpacing = 6,
                                LineSpacing = 6,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The label and the ComboBox share the PickerHasTypes
                                        // binding, so both appear or hide together, while the
                                        // from-options list stays visible either way.
                                        Text = "Type",
                                        FontSize = 12,
                                        Foreground = new SolidColorBrush(Color.Parse("#A3A3AA")),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!Visual.IsVisibleProperty] = new Binding("PickerHasTypes"),
                                    },
                                    new ComboBox
                                    {
                                        Classes = { "cell" },
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PickerTypes"),
                                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("PickerType"),
                                        MinWidth = 190,
                                        MaxDropDownHeight = 380,
                                        [!Visual.IsVisibleProperty] = new Binding("PickerHasTypes"),
                                    },
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PickerFromOptions"),
                                        ItemsPanel = new FuncTemplate<Panel?>(BuildFromOptionsPanel),
                                        ItemTemplate = new FuncDataTemplate<MovePicker.FromOption>((option, _) => BuildFromOption(option)),
                                    },
                                },
                            },
                        },
                    },
                    new Grid
                    {
                        [DockPanel.DockProperty] = Dock.Bottom,
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            new TextBlock
                            {
                                // The hint takes the star column and wraps, which leaves the Auto
                                // column to the leave-empty button.
                                [!TextBlock.TextProperty] = new Binding("PickerHint"),
                                FontSize = 12,
                                Foreground = new SolidColorBrush(Color.Parse("#A3A3AA")),
                                TextWrapping = TextWrapping.Wrap,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            BuildLeaveEmptyButton(),
                        },
                    },
                    new ListBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("PickerItems"),
                        Background = Brushes.Transparent,
                        Margin = new Thickness(0, 8, 0, 0),
                        Styles =
                        {
                            new Style(x => x.OfType<ListBoxItem>())
                            {
                                // Zeroing the padding and clearing the background on each
                                // ListBoxItem leaves the look of a row to the control that
                                // BuildPickItem returns.
                                Setters =
                                {
                                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                                },
                            },
                        },
                        ItemTemplate = new FuncDataTemplate<PickItem>((item, _) => BuildPickItem(item)),
                    },
                },
            },
        };
    }

    /// <summary>
    /// The button sits in column 1 of the bottom grid and is shown only while PickerAllowsEmpty is
    /// true.
    /// </summary>
    private Button BuildLeaveEmptyButton()
    {
        var button = new Button
        {
            [Grid.ColumnProperty] = 1,
            Content = "Leave it empty",
            [!Visual.IsVisibleProperty] = new Binding("PickerAllowsEmpty"),
            Margin = new Thickness(8, 0, 0, 0),
        };
        // Wires the button to OnPickerDone, which reads the sender's DataContext; no DataContext
        // is set on this button here.
        button.Click += OnPickerDone;
        return button;
    }

    /// <summary>
    /// Closes the picker first, then stores the choice in the view model's SelectedStyle.
    /// </summary>
    private void OnPickerDone(object? sender, RoutedEventArgs e)
    {
        // The item is null when the sender is not a Button or its DataContext is not a PickItem.
        PickItem? item = (sender as Button)?.DataContext as PickItem;
        CloseWrestlerPicker();
        if (DataContext is WrestlerEditorVm vm)
        {
            // A null item, or one flagged IsEmpty, stores an empty string; any other item stores
            // its Name.
            vm.SelectedStyle.Set(item == null || item.IsEmpty ? "" : item.Name);
        }
    }
}
