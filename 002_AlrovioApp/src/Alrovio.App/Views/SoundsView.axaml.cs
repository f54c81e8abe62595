/*
 * Avalonia user control whose constructor only loads its layout from markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class SoundsView : UserControl
{
    public SoundsView()
    {
        // Without this call, the child controls declared in markup are never created.
        InitializeComponent();
    }
}
