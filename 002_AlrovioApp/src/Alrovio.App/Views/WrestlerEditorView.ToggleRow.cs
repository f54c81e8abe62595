/*
 * Supplies the wrestler editor view with code-built templates and a folder-browse handler. The
 * toggle-row template builds a fresh grid per item whose controls bind by name to the item's
 * properties. The wrap panel lays out items with 6 px gaps. The browse handler opens a file picker
 * and stores the chosen file's directory in the view model's FolderPath.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Alrovio.App.Services;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    public WrestlerEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is unset or of another type, in which case the browse handler changes
    /// nothing.
    /// </summary>
    private WrestlerEditorViewModel? Vm => DataContext as WrestlerEditorViewModel;

    /// <summary>Row with a label, an on/off switch, a preview button and a wrapped hint.</summary>
    private static readonly IDataTemplate ToggleRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildToggleRow());

    /// <summary>Items panel that wraps its children with 6 px spacing.</summary>
    private static readonly ITemplate<Panel?> WrapItemsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel
        {
            ItemSpacing = 6,
            LineSpacing = 6,
        });

    /// <summary>
    /// Column 0 holds the label at a fixed 180 px, column 1 the switch with the hint under it in
    /// row 1, and column 2 the play button. Bindings have no source, so they resolve against each
    /// row's DataContext item.
    /// </summary>
    private static Control BuildToggleRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("180,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };

        var label = new TextBlock();
        label.Classes.Add("rowlabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var toggle = new ToggleSwitch
        {
            OnContent = "on",
            OffContent = "off",
            FontSize = 12.5,
        };
        Grid.SetColumn(toggle, 1);
        toggle.Bind(ToggleSwitch.IsCheckedProperty, new Binding("Value"));
        grid.Children.Add(toggle);

        var playIcon = new Path
        {
            Data = Geometry.Parse("M1,0 L11,6 L1,12 Z"),
            Width = 11,
            Height = 11,
            Stretch = Stretch.Uniform,
        };
        // Binding to the resource observable keeps the icon fill in step with the "VText" resource
        // if it changes.
        playIcon.Bind(Shape.FillProperty, playIcon.GetResourceObservable("VText"));

        var play = new Button
        {
            Margin = new Thickness(10, 0, 0, 0),
            Content = playIcon,
        };
        Grid.SetColumn(play, 2);
        play.Classes.Add("icon");
        play.Bind(Button.CommandProperty, new Binding("PlayCommand"));
        // When CanPlay is false the button is hidden and the Auto column shrinks to nothing.
        play.Bind(Visual.IsVisibleProperty, new Binding("CanPlay"));
        ToolTip.SetTip(play, "Play it in the preview");
        grid.Children.Add(play);

        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(hint, 1);
        Grid.SetColumn(hint, 1);
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        grid.Children.Add(hint);

        return grid;
    }

    private async void OnBrowseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
#pragma warning disable CS0618
        // Without a top level (control not attached) there is no storage provider, so the handler
        // returns.
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
#pragma warning restore CS0618
        if (storage is null) return;
        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select a folder containing wrestler_prof.pfm",
            AllowMultiple = false,
        });
        // Cancelling yields an empty list, so nothing changes. For ".../wrestler_prof.pfm" the
        // folder becomes "...", and a path with no parent is kept as is.
        if (picked is { Count: > 0 } && picked[0].TryGetLocalPath() is { } p && Vm is { } vm)
            vm.FolderPath = System.IO.Path.GetDirectoryName(p) ?? p;
    }
}
