/*
 * Closes the nearest enclosing popup on copy, then asks the bound CopyPicker to copy.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class CopyPickerView : UserControl
{
    public CopyPickerView() => InitializeComponent();

    private void OnCopy(object? sender, RoutedEventArgs e)
    {
        // A DataContext that isn't a CopyPicker gives null, so the popup still closes but nothing
        // is copied.
        var vm = DataContext as CopyPicker;
        this.FindLogicalAncestorOfType<Popup>()?.Close();
        vm?.Copy();
    }
}
