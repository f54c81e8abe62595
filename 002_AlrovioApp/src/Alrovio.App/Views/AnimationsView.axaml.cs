using Avalonia.Controls;
using Avalonia.Interactivity;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class AnimationsView : UserControl
{
    public AnimationsView() => InitializeComponent();

    /// <summary>Toolbar shortcut — run the preview's picker command and open the model menu
    /// attached to the preview's model button.</summary>
    public void ShotPreviewPicker()
    {
        (DataContext as AnimationsViewModel)?.Preview?.ShowAttackerPickerCommand.Execute(null);
        // The menu still opens when the command is skipped for a missing view model or preview.
        PreviewModelButton.Flyout?.ShowAt(PreviewModelButton);   // show Model … menu
    }
}
