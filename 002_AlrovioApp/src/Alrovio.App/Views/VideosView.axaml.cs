/*
 * Avalonia user control code-behind; the constructor loads its markup.
 */
using Avalonia.Controls;

namespace Alrovio.App.Views;

public partial class VideosView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the control tree from the paired markup.
    /// </summary>
    public VideosView() { InitializeComponent(); }
}
