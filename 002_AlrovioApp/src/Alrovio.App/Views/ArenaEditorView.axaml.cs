using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Linq;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class ArenaEditorView : UserControl
{
    public ArenaEditorView()
    {
        InitializeComponent();
    }

    /// <summary>Open one of the editor's four pickers from outside (a script, for
    /// screenshots): 0 = 3D model, 1 = rings, 2 = fly-ins, 3 = sounds.
    /// Runs the picker's show command and shows the picker anchored to its pick
    /// button.</summary>
    public void ShotPicker(string which)
    {
        // Any other value, including null, falls through to 2, so an unknown name opens the
        // fly-ins picker.
        int index = which == "arenamodel" ? 0 : which == "ring" ? 1 : which == "sounds" ? 3 : 2;
        if (DataContext is ArenaEditorViewModel vm)
            (index switch
            {
                0 => vm.ShowModelsCommand,
                1 => vm.ShowRingsCommand,
                3 => vm.ShowSoundsCommand,
                _ => vm.ShowFlyInsCommand
            }).Execute(null);
        var pickers = this.GetVisualDescendants().OfType<Button>()
            .Where(b => b.Classes.Contains("pick")).ToList();
        // Indexing assumes the "pick" buttons appear in tree order model, rings, fly-ins, sounds;
        // with fewer than four found, no flyout opens, though the show command has already run.
        if (pickers.Count >= 4) pickers[index].Flyout?.ShowAt(pickers[index]);
    }

    // The Copy buttons open their attached flyout here on click, anchored a level
    // up — on the light row, or on the grid row that holds the button and its label.
    private void OnCopy(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b) ShowCopy(b);
    }

    private static void ShowCopy(Button button)
    {
        Control anchor = button;
        foreach (var a in button.GetVisualAncestors())
        {
            // The nearest matching ancestor wins; with no match the button itself stays the
            // anchor.
            if ((a is Border bo && bo.Classes.Contains("lightrow"))
                || (a is Grid g && g.Children.OfType<Button>().Contains(button)
                    && g.Children.OfType<TextBlock>().Any()))
            {
                anchor = (Control)a;
                break;
            }
        }
        FlyoutBase.GetAttachedFlyout(button)?.ShowAt(anchor);
    }

    /// <summary>Screenshot automation (ALROVIO_SHOT_SCROLL and
    /// ALROVIO_SHOT_COPY): scroll the lights to a given offset and/or open a
    /// slot's copy picker, so a script can resume on the lights
    /// without clicking through.</summary>
    public void ShotLights()
    {
        // Snapshot the visible buttons before any flyout opens.
        var buttons = this.GetVisualDescendants().OfType<Button>()
            .Where(b => b.IsEffectivelyVisible).ToList();

        // Invariant culture makes "120.5" parse the same under any locale. An unset or unparseable
        // value leaves the scroll position alone. The horizontal offset is reset to 0.
        if (double.TryParse(Environment.GetEnvironmentVariable("ALROVIO_SHOT_SCROLL"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double y))
            foreach (var s in this.GetVisualDescendants().OfType<ScrollViewer>()
                         .Where(s => s.IsEffectivelyVisible))
                s.Offset = new Avalonia.Vector(0, y);

        var spec = Environment.GetEnvironmentVariable("ALROVIO_SHOT_COPY");
        Button? copy = null;
        // Worked slot: slot 4 with rows 1 and 3 empty gives index 4-1-2 = 1, the second visible
        // "Copy to…" button. An unset, non-numeric or out-of-range value leaves copy null, so
        // nothing opens.
        if (spec == "set")
        {
            // The first visible button whose label starts with "Copy set ".
            copy = buttons.FirstOrDefault(b => b.Content as string is { } t && t.StartsWith("Copy set "));
        }
        else if (int.TryParse(spec, out int slot))
            // 1-based; skips empty rows (which have no copy buttons on screen).
            copy = buttons.Where(b => b.Content as string == "Copy to…").ElementAtOrDefault(slot - 1 - CountEmptyBefore(slot));

        if (copy is not null) ShowCopy(copy);
    }

    private int CountEmptyBefore(int slot)
    {
        if (DataContext is not ArenaEditorViewModel vm) return 0;
        // Counts only rows before the slot; a slot of 0 or less takes no rows and gives 0.
        return vm.LightRows.Take(slot - 1).Count(r => r.IsEmpty);
    }

    /// <summary>Screenshot automation: open the "Start from a game arena…" picker
    /// of the lights panel.</summary>
    public void ShotLightsFrom()
    {
        if (DataContext is not ArenaEditorViewModel vm) return;
        vm.ShowLightsFromCommand.Execute(null);
        var button = this.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.Content as string == "Start from a game arena…");
        // Matched by exact label text, so a changed label means no flyout opens.
        button?.Flyout?.ShowAt(button);
    }

    /// <summary>Screenshot automation: pop the flyout of the "checks" button.
    /// Screenshot the window right after.</summary>
    public void ShotChecks()
    {
        var button = this.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.Classes.Contains("checks"));
        button?.Flyout?.ShowAt(button);
    }

    // A double-tapped stage choice is applied as the setup.
    private void OnStageChoiceDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Button b || b.DataContext is not StagePictureChoice choice
            || DataContext is not ArenaEditorViewModel vm)
            return;
        vm.UseStageChoice(choice);
    }
}
