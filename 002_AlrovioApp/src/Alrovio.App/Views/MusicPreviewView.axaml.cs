/*
 * Ties pointer input on Bar to the MusicPreview view model, so a press starts a drag and a release
 * or lost capture ends it.
 */
using Alrovio.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Alrovio.App.Views;

public partial class MusicPreviewView : UserControl
{
    public MusicPreviewView()
    {
        InitializeComponent();
        // Tunnel routing reaches this before Bar handles the press, and true makes it fire even
        // when the event is already handled.
        Bar.AddHandler(InputElement.PointerPressedEvent, (_, _) => (DataContext as Alrovio.App.ViewModels.MusicPreview)?.BeginDrag(), RoutingStrategies.Tunnel, true);
        Bar.AddHandler(InputElement.PointerReleasedEvent, (_, _) => (DataContext as Alrovio.App.ViewModels.MusicPreview)?.EndDrag(), RoutingStrategies.Bubble, true);
        // Capture loss also ends the drag, so it cannot stay open when no release arrives.
        Bar.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => (DataContext as Alrovio.App.ViewModels.MusicPreview)?.EndDrag(), RoutingStrategies.Bubble, true);
    }
}
