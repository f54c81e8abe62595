using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

/// <summary>
/// Code-behind for FlyInsView.axaml.
/// </summary>
public partial class FlyInsView : UserControl
{
    /// <summary>
    /// Opens the over picker from the fly-in pane's button.
    /// </summary>
    public void ShotOverPicker()
    {
        if (DataContext is FlyInsViewModel vm)
            vm.Fly.ShowOverPickerCommand.Execute(null);
        OverButton.Flyout?.ShowAt(OverButton);
    }
}
