/*
 * An Avalonia user control with no logic beyond loading its markup.
 */
using Avalonia.Controls;

namespace Alrovio.App.Views;

public partial class MusicView : UserControl
{
    /// <summary>
    /// Controls named in the markup exist only after this call.
    /// </summary>
    public MusicView() { InitializeComponent(); }
}
