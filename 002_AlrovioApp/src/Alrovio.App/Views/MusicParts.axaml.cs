/*
 * Code-behind for a user control whose visual content is defined in its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Runtime.Versioning;

namespace Alrovio.App.Views;

public partial class MusicThemeRowView : UserControl
{
    /// <summary>
    /// InitializeComponent loads that markup; without it the control shows nothing.
    /// </summary>
    public MusicThemeRowView() => InitializeComponent();
}
