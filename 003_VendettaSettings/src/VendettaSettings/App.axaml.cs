/*
 * Starts the Avalonia app: the XAML markup is loaded first, then a desktop lifetime gets a main
 * window whose view model is built from the found game folder, editable.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using VendettaSettings.ViewModels;

namespace VendettaSettings;

public partial class App : Avalonia.Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window; any other lifetime starts with none.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new Views.MainWindow { DataContext = new MainViewModel(Services.GameFolder.Find(), readOnly: false) };
        base.OnFrameworkInitializationCompleted();
    }
}
