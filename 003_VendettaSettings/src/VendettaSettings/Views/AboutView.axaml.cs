using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VendettaSettings.Views;

/// <summary>Explains what this program is and who made it.</summary>
public class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }

    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }

}
