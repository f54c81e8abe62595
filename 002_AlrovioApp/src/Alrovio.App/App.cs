/*
 * Starts the Avalonia app by loading its XAML, blocking blank tooltips and opening a main window
 * bound to a view model built from ToolHome.Find().
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Alrovio.App.ViewModels;
using Alrovio.App.Views;
using Alrovio.App.Services;

namespace Alrovio.App;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Applies to every Control: a null, empty or whitespace-only string tip cancels the
        // opening, while non-string tips still show.
        ToolTip.ToolTipOpeningEvent.AddClassHandler<Control>((c, e) =>
        {
            if (ToolTip.GetTip(c) is null or string { Length: 0 })
            {
                e.Cancel = true;
                return;
            }
            if (ToolTip.GetTip(c) is string { } tip && string.IsNullOrWhiteSpace(tip))
                e.Cancel = true;
        });
        // Under any other lifetime no main window is created.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainViewModel(ToolHome.Find())
            };

        base.OnFrameworkInitializationCompleted();
    }
}
