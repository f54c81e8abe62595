/*
 * Code-behind that asks the view's SettingsViewModel to tidy the speed text when the speed box
 * loses focus or Return is pressed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VendettaSettings.ViewModels;

namespace VendettaSettings.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();

    /// <summary>
    /// Does nothing if the DataContext is null or not a SettingsViewModel.
    /// </summary>
    private void SpeedBoxLostFocus(object? sender, RoutedEventArgs e)
        => (DataContext as SettingsViewModel)?.TidySpeedText();

    private void SpeedBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // Other keys are left alone, so tidying never happens while typing.
        if (e.Key == Key.Return)
            (DataContext as SettingsViewModel)?.TidySpeedText();
    }
}
