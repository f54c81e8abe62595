/*
 * Accepts file drops on the view and passes the path of the first usable dropped file to the view
 * model to load. It also builds slot cards in code. Each card is a numbered accent badge beside a
 * starter picker, and each picker entry shows a thumbnail and a name. Every binding is relative to
 * the item the control gets as DataContext, so cards and entries show whatever slot or starter
 * they are templated for.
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
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    public ProjectsView()
    {
        InitializeComponent();

        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // 캡처 중이면 PresentOverlay 가 창 전체에 표시 중.
        if (DataContext is ProjectsViewModel vm && vm.IsCapturing)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        // Only data carrying files gets a drop effect, shown as a move; anything else is refused
        // before OnDrop runs.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Move
            : DragDropEffects.None;
    }

    /// <summary>
    /// The handler is async void, so the drop event completes before loading finishes.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (!e.DataTransfer.Contains(DataFormat.File)) return;
        if (DataContext is not ProjectsViewModel vm) return;

        var files = e.DataTransfer.TryGetFiles();
        if (files is null) return;

        foreach (var item in files)
        {
            // Folders and items with no local path are skipped rather than ending the loop.
            if (item is not IStorageFile f || string.IsNullOrEmpty(f.Path.LocalPath)) continue;
            await vm.LoadFromPathAsync(f.Path.LocalPath);
            // Stops after one load, so dropping several files opens only the first usable one.
            break;
        }
    }

    private static Panel CreateWrapPanel() => new WrapPanel();

    /// <summary>
    /// Builds a 190 by 42 bordered card whose grid puts the badge in the Auto column and the picker
    /// in the star column. The card's DataContext must expose Number, Starters and SelectedStarter
    /// for the bindings to fill it.
    /// </summary>
    private Control CreateSlotCard()
    {
        var badge = new Panel
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The dot and the number share one Panel, which stacks its children, so the text sits
        // centred over the circle; a missing VAccent resource leaves the dot unfilled.
        var dot = new Ellipse
        {
            Fill = this.FindResource("VAccent") as IBrush,
        };
        badge.Children.Add(dot);

        var number = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        badge.Children.Add(number);

        // The zero-alpha background and zero border let the card's dark fill show through. The
        // item template ignores its arguments and builds a fresh row per starter, which then binds
        // to that StarterOption.
        var starters = new ComboBox
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            MaxDropDownHeight = 420,
            Padding = new Thickness(6, 0, 4, 0),
            ItemTemplate = new FuncDataTemplate<StarterOption>((_, _) => CreateStarterOption()),
        };
        // Column 1 is the star column, so the picker takes all width the badge leaves.
        Grid.SetColumn(starters, 1);
        starters.Bind(ItemsControl.ItemsSourceProperty, new Binding("Starters"));
        starters.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedStarter"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(8, 0, 2, 0),
        };
        grid.Children.Add(badge);
        grid.Children.Add(starters);

        return new Border
        {
            Width = 190,
            Height = 42,
            Margin = new Thickness(0, 0, 10, 6),
            CornerRadius = new CornerRadius(6),
            Background = new ImmutableSolidColorBrush(0xFF1D1D20),
            BorderBrush = this.FindResource("VLine") as IBrush,
            BorderThickness = new Thickness(1),
            Child = grid,
        };
    }

    /// <summary>
    /// Builds a Gap-sized (26 by 26) clipped square holding the bound Thumbnail, cropped to fill it
    /// by UniformToFill, followed by the bold bound Name.
    /// </summary>
    private static Control CreateStarterOption()
    {
        var thumbnail = new Image
        {
            Stretch = Stretch.UniformToFill,
        };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));

        var frame = new Border
        {
            Width = Gap,
            Height = Gap,
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true,
            Background = new ImmutableSolidColorBrush(0xFF141416),
            Child = thumbnail,
        };

        var name = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        row.Children.Add(frame);
        row.Children.Add(name);
        return row;
    }
}
