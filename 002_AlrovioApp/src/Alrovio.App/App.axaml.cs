using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Alrovio.App.ViewModels;

namespace Alrovio.App;

/// <summary>
/// Root application class. Owns the singleton <see cref="MainViewModel"/>; the XAML styles come from
/// App.axaml, windows ask the application for the view models.
/// </summary>
public partial class App : Avalonia.Application
{
    public MainViewModel MainViewModel { get; private set; } = null!;

    /// <summary>The active window's page (fallback: the main window), for the Esc key.</summary>
    public PageViewModel ActivePage =>
        Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
        && d.MainWindow?.DataContext is MainWindowViewModel mw
            ? mw.ActivePage : MainViewModel.Main;

    public override void Initialize()
    {
        // Avalonia 12 splits source generation: Build() is empty until the .axaml.cs partial is processed
        // and calls this. Skip it and App loads its .axaml but never its own InitializeComponent, so the
        // suite runs without FluentTheme and the RawImage with no source just renders nothing.
        AvaloniaXamlLoader.Load(this);
        // This runs after Load, so if App.axaml sets one of these keys, the value set here
        // replaces it.
        AddResources();

        // Avalonia comes with a validation plugin that raises a failure node out of the page.
        // The app explains a bad field on the page instead, so those nodes are dropped.
        BindingPlugins.DataValidators.RemoveAll(v => v is DataAnnotationsValidationPlugin);
    }

    /// <summary>The app-wide brushes, the monospace font and the stack panels for item lists.</summary>
    private void AddResources()
    {
        // Colors are ARGB. For 0xFF1A1A1C, alpha is 0xFF (opaque), red and green are 0x1A = 26,
        // and blue is 0x1C = 28.
        Resources["WindowBackgroundBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF1A1A1C));
        Resources["SunkenBackgroundBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF161618));
        Resources["PanelBackgroundBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF232326));
        // This has the same value as PanelBackgroundBrush, so a view looks the same with either
        // key.
        Resources["CardBackgroundBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF232326));
        Resources["PanelBorderBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF2B2B30));
        Resources["HoverBackgroundBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF3A3A40));
        Resources["ControlBorderBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF2B2B30));
        Resources["TextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFE4E4E7));
        Resources["SecondaryTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFC8C8CE));
        Resources["MutedTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF9A9AA2));
        Resources["LabelTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF9A9AA2));
        Resources["FaintTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF5A5A62));
        Resources["AccentBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF4F9CFF));
        Resources["AccentDimBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF2B4D7A));
        Resources["OkBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF4EC98A));
        Resources["OkBackgroundBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF1C2A23));
        Resources["OkBorderBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF2F5C45));
        Resources["OkTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF9FC4B1));
        Resources["WarnBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFE0A83C));
        Resources["ErrorBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFE5533C));
        Resources["ErrorBackgroundBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF453132));
        Resources["ErrorBorderBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF93473E));
        Resources["ErrorTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFEAB9AE));
        // The first installed family in the list is used, and Consolas is the fallback.
        Resources["MonoFont"] = new FontFamily("Cascadia Mono, Consolas");
        // FuncTemplate builds a new StackPanel each time it is used. A control can have only one
        // parent, so several items controls cannot share one panel instance.
        Resources["RowItemsPanel"] = new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
        });
        Resources["ListItemsPanel"] = new FuncTemplate<Panel?>(() => new StackPanel
        {
            Spacing = 8,
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // MainViewModel is created here, after Initialize. Until this line runs the property is
        // null, and the ActivePage fallback would throw.
        MainViewModel = new MainViewModel();

        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d)
        {
            // Only the classic desktop lifetime gets a window. Under any other lifetime the view
            // model is still built, but nothing shows it.
            d.MainWindow = new MainWindow
            {
                DataContext = MainViewModel.Shell,
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
