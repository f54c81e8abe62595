/*
 * Code-behind for the wrestler editor control: it loads the XAML, filters typed input and pastes
 * for boxes that FindDigitsBox recognises, resizes the side column by dragging a handle, and
 * builds panels and templates for message and option lists. The three drag handlers share one
 * captured dragging flag.
 */
using System;
using System.Linq;
using Alrovio.App.AI;
using Alrovio.App.Models;
using Alrovio.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    public WrestlerEditorView() => InitializeComponent();

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private static void ConfigureDigitsOnlyTextBox(object? sender, TextInputEventArgs e)
    {
        // Text with any non-ASCII-digit character is rejected; an empty or null string passes,
        // since All is true on empty input.
        if (e.Source is not Visual tb || FindDigitsBox(tb) is null) return;
        var text = e.Text ?? "";
        if (!text.All(char.IsAsciiDigit)) e.Handled = true;
    }

    private static void Paste(object? sender, RoutedEventArgs e)
    {
        // Pastes into a recognised box are dropped whole, so only typed digits get in.
        if (e.Source is Visual tb && FindDigitsBox(tb) is not null) e.Handled = true;
    }

    private void AttachSideHandleDrag()
    {
        var dragging = false;
        SideHandle.PointerPressed += (_, e) =>
        {
            // Capturing the pointer keeps move and release events coming after the pointer leaves
            // the handle.
            dragging = true; e.Pointer.Capture(SideHandle); e.Handled = true;
        };
        SideHandle.PointerMoved += (_, e) =>
        {
            if (dragging == false) return;
            var x = e.GetPosition(Body).X;
            // Width runs from the pointer to Body's right edge, capped at 760 and leaving 420 for
            // the rest. Body 1200, x 700 gives 500. The Max keeps the upper bound at least 360, so
            // Math.Clamp never gets min above max.
            _sideWidth = Math.Clamp(Body.Bounds.Width - x, 360, Math.Max(360, Math.Min(760, Body.Bounds.Width - 420)));
            Body.ColumnDefinitions[2].Width = new GridLength(_sideWidth);
        };
        SideHandle.PointerReleased += (_, e) =>
        {
            dragging = false; e.Pointer.Capture(null);
        };
    }

    private static ITemplate<Panel?> CreateMessagePanel() => new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 6 });

    /// <summary>
    /// Each item binds as its own text; brushes are looked up whenever an item is built.
    /// </summary>
    private IDataTemplate CreateMessageTemplate() => new FuncDataTemplate<object>((_, _) => new Border
    {
        Padding = new Thickness(10, 8),
        CornerRadius = new CornerRadius(6),
        Background = this.FindResource("VBadBg") as IBrush,
        BorderBrush = this.FindResource("VBadLine") as IBrush,
        BorderThickness = new Thickness(1),
        Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5
        }
    });

    private static IDataTemplate CreateOptionTemplate() => new FuncDataTemplate<object>((_, _) => new CheckBox
    {
        [!ToggleButton.IsCheckedProperty] = new Binding("IsChecked"),
        [!ContentControl.ContentProperty] = new Binding("Label"),
        FontSize = 12.5
    });

    private static ITemplate<Panel?> CreateSectionPanel() => new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 10 });
}
