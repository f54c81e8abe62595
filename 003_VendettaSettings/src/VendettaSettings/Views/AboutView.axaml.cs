using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VendettaSettings.Views;

/// <summary>Explains what this program is and who made it.</summary>
public partial class AboutView : UserControl
{
    public AboutView()
    {
        // Loads the controls declared in the paired markup, or the view stays empty.
        InitializeComponent();
    }

}
