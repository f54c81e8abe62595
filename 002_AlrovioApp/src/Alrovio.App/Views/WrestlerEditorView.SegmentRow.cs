/*
 * Builds in code the visual tree for one segment row: a 170-pixel caption column beside a
 * star-sized column holding the row's options. Bindings resolve against the row's DataContext
 * (Label, Options), and each option button binds to its own SegmentRow.Option item (IsSelected,
 * Label, SelectCommand). The options flow into a WrapPanel, so they wrap onto further lines when
 * the second column is narrow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaBitmap = Avalonia.Media.Imaging.Bitmap;
using PixelSizeStruct = Avalonia.PixelSize;
using Alrovio.App.ViewModels;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    // One labelled row of segment buttons, laid out as caption | wrapping options.
    private static Grid BuildSegmentRow()
    {
        var grid = new Grid
        {
            ColumnSpacing = 10d,
        };
        grid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(170d, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
        };

        var label = new TextBlock();
        label.Classes.Add("rowlabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var options = new ItemsControl();
        // The label stays in column 0 by default, while the options take the remaining width.
        Grid.SetColumn(options, 1);
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        options.ItemsPanel = new FuncTemplate<Panel?>(BuildSegmentPanel);
        // The template ignores its arguments, because the button reads the option through its
        // inherited DataContext.
        options.ItemTemplate = new FuncDataTemplate<SegmentRow.Option>((_, _) => BuildSegmentButton());
        grid.Children.Add(options);

        return grid;
    }

    private static Panel BuildSegmentPanel()
    {
        var panel = new WrapPanel();
        panel.SetValue(WrapPanel.ItemSpacingProperty, 6d, BindingPriority.Template);
        panel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
        return panel;
    }

    private static Button BuildSegmentButton()
    {
        var button = new Button();
        button.Classes.Add("segment");
        // The "on" class is present only while IsSelected is true, so styles can mark the chosen
        // option.
        button.BindClass("on", new Binding("IsSelected"), null!);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        return button;
    }
}
