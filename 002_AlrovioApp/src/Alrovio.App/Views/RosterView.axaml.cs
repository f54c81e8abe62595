/*
 * Avalonia user control that can open its profile button's flyout on demand.
 */
using Avalonia.Controls;

namespace Alrovio.App.Views;

public partial class RosterView : UserControl
{
    public RosterView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing when the button has no flyout attached.
    /// </summary>
    public void ShotPicker() => ProfileButton.Flyout?.ShowAt(ProfileButton);
}
