/*
 * Avalonia user control whose layout comes entirely from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Alrovio.App.Views;

public partial class UsedByView : UserControl
{
    /// <summary>
    /// InitializeComponent loads that markup; without it the control shows nothing.
    /// </summary>
    public UsedByView() => InitializeComponent();
}
