/*
 * Builds the main window and, once it opens, runs the opening work of its view model
 * asynchronously.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using VendettaSettings.ViewModels;

namespace VendettaSettings.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Opened += async (_, _) =>
        {
            // Skipped when no MainViewModel is set as DataContext.
            if (DataContext is MainViewModel vm)
                await vm.OnOpenedAsync();
        };
    }
}
