/*
 * Avalonia user control whose constructor builds its view through InitializeComponent.
 */
using Avalonia.Controls;

namespace Alrovio.App.Views;

public partial class ProjectsView : UserControl
{
    public ProjectsView() => InitializeComponent();
}
