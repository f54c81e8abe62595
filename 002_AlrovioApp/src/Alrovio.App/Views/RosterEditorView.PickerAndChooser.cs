using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Alrovio.App.ViewModels;
using System;
using System.Linq;

namespace Alrovio.App.Views;

public partial class RosterEditorView : UserControl
{
    public RosterEditorView()
    {
        InitializeComponent();
    }

    /// <summary>Opens one character's outfit-shot picker programmatically, for screenshot scripting.</summary>
    public void ShotPicker(bool profile)
    {
        // The pairing relies on visual-tree order, with each character's two "pick" buttons
        // adjacent.
        var buttons = this.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("pick"))
            .ToList();
        // env var picks a character (1-based), two picker buttons per character
        int idx = int.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_ATTIRE"), out int a) ? (a - 1) * 2 : 0;
        // Env value 3 gives idx 4, so the profile button is index 5. Zero or negative values fail
        // the guard, and the picker opens only if both of that character's buttons exist.
        if (idx >= 0 && buttons.Count >= idx + 2) buttons[idx + (profile ? 1 : 0)].Flyout?.ShowAt(buttons[idx + (profile ? 1 : 0)]);
    }

    /// <summary>Double-click picks the item in the chooser.</summary>
    private void OnChooserDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is RosterEditorViewModel vm) vm.ConfirmChooserCommand.Execute(null);
    }
}
