using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Alrovio.App.Views;

public class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
