/*
 * Code-behind for the wrestler editor page that adds the interactive behaviour the markup alone
 * does not give. It filters typing and pasting in digit-only boxes and maps Ctrl shortcuts to the
 * view model's save, undo and redo commands. It also runs a draggable splitter for the side panel,
 * and Fold hides that panel behind a toggle in narrow windows. It opens move-search flyouts per
 * slot and tracks the open one so a pick can close it. A storage-provider file picker is passed to
 * the view model as its PickRecording callback.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class WrestlerEditorView : UserControl
{
    /// <summary>
    /// Side column width used in wide layouts; the drag handler updates it and Fold restores it
    /// when the window widens again.
    /// </summary>
    private double _sideWidth = 480;
    /// <summary>
    /// Set when a picker flyout opens so OnPickerDone can hide it after a choice.
    /// </summary>
    private FlyoutBase? _openPicker;

    public WrestlerEditorView()
    {
        InitializeComponent();

        // Numbers-only boxes: block non-digit typing and pasting on every
        // digits-class TextBox.
        AddHandler(TextInputEvent, (_, e) =>
        {
            // FindDigitsBox walks up from the event source, so text is blocked only when every
            // typed character is not an ASCII digit.
            if (e.Source is Visual v && FindDigitsBox(v) is not null &&
                e.Text is { } t && !t.All(char.IsAsciiDigit))
                e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(TextBox.PastingFromClipboardEvent, (_, e) =>
        {
            // Pasting into a digits box is refused outright, whatever the clipboard holds.
            if (e.Source is Visual v && FindDigitsBox(v) is not null) e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Keyboard shortcuts: Ctrl+S save, Ctrl+Z undo, Ctrl+Shift+Z / Ctrl+Y
        // redo (works from anywhere in the editor page).
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Without Ctrl held, or before a WrestlerEditorViewModel is set, keys pass through
            // untouched.
            if (DataContext is not WrestlerEditorViewModel vm || (e.KeyModifiers & KeyModifiers.Control) == 0) return;
            switch (e.Key)
            {
                case Key.S: vm.SaveCommand.Execute(null); break;
                // This Shift-guarded case must stay above the plain Z case, or Ctrl+Shift+Z would
                // undo instead of redo.
                case Key.Z when (e.KeyModifiers & KeyModifiers.Shift) != 0: vm.RedoCommand.Execute(null); break;
                case Key.Z: vm.UndoCommand.Execute(null); break;
                case Key.Y: vm.RedoCommand.Execute(null); break;
                // Unmapped Ctrl keys leave Handled false so other handlers still see them.
                default: return;
            }
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Draggable splitter between the main column and the side panel.
        var dragging = false;
        SideHandle.PointerPressed += (_, e) =>
        {
            dragging = true;
            // Capture keeps PointerMoved arriving at the handle while the pointer is dragged past
            // it.
            e.Pointer.Capture(SideHandle);
            e.Handled = true;
        };
        SideHandle.PointerMoved += (_, e) =>
        {
            if (!dragging) return;
            var x = e.GetPosition(Body).X;
            // The side panel spans from the pointer to the right edge, clamped to 360 up to
            // min(760, width − 420). Example: width 1400 with x 900 gives 500; at width 700 the
            // limit collapses to 360.
            _sideWidth = Math.Clamp(Body.Bounds.Width - x, 360,
                Math.Max(360, Math.Min(760, Body.Bounds.Width - 420)));
            Body.ColumnDefinitions[2].Width = new GridLength(_sideWidth);
        };
        SideHandle.PointerReleased += (_, e) =>
        {
            dragging = false;
            e.Pointer.Capture(null);
        };

        // Preview folds into a toggle in narrow windows.
        SizeChanged += (_, _) => Fold();
        PreviewToggle.IsCheckedChanged += (_, _) => Fold();
        DataContextChanged += (_, _) =>
        {
            // Lets the view model ask for a file without touching any UI types.
            if (DataContext is WrestlerEditorViewModel vm) vm.PickRecording = PickRecordingAsync;
        };
    }

    private void Fold()
    {
        // A zero width before the first layout counts as wide, so the panel is not folded away at
        // startup.
        var narrow = Bounds.Width > 0 && Bounds.Width < 1100;
        var show = !narrow || PreviewToggle.IsChecked == true;
        PreviewToggle.IsVisible = narrow;
        SideHandle.IsVisible = !narrow;
        Side.IsVisible = show;
        // A narrow window shows the panel at half its width, capped at 420: 1000 gives 420, 700
        // gives 350.
        Body.ColumnDefinitions[2].Width = new GridLength(
            !show ? 0 : narrow ? Math.Min(420, Bounds.Width * 0.5) : _sideWidth);
    }

    private static TextBox? FindDigitsBox(Visual v)
    {
        for (var p = v; p is not null; p = p.GetVisualParent())
            if (p is TextBox tb) return tb.Classes.Contains("digits") ? tb : null;
        return null;
    }

    // ------- quick-pick panel -------
    //
    // Each move box opens a search panel in a flyout. _openPicker tracks
    // the open flyout so a pick can close it.

    private void OnPickerOpened(object? sender, EventArgs e) => _openPicker = sender as FlyoutBase;
    private void OnPickerClosed(object? sender, EventArgs e)
    {
        // Clears only when the tracked flyout is the one closing, so a late close of an older one
        // keeps the newer reference.
        if (_openPicker == sender) _openPicker = null;
        if ((sender as Flyout)?.Content is ContentControl { Content: MovePicker p }) p.Closed();
    }

    /// <summary>Open the search panel for a slot's move box.</summary>
    public void ShotPick(int slot)
    {
        // Negative slots address combo steps: -1 is the first step box,
        // -2 the second, and so on.
        int combo = 0;
        // Buttons are visited in visual order; combo counts the combo-step move boxes seen, so
        // slot −n matches the nth one.
        foreach (var tb in this.GetVisualDescendants().OfType<Button>().ToList())
        {
            if (tb.Classes.Contains("movebox") && tb.DataContext is SlotRow sr && sr.Slot == slot)
            {
                sr.OpenPickerCommand.Execute(null);
                tb.Flyout?.ShowAt(tb);
                return;
            }
            if (tb.Classes.Contains("movebox") && tb.DataContext is ComboStepRow step &&
                ++combo == -slot)
            {
                step.OpenPickerCommand.Execute(null);
                tb.Flyout?.ShowAt(tb);
                return;
            }
        }
    }

    private void OnPickItemEntered(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        // Hovering a result calls Try on it.
        if ((sender as Control)?.DataContext is PickItem i) i.Try();
    }

    private void OnPickerDone(object? sender, RoutedEventArgs e)
    {
        // A result runs its pick command, while the picker itself runs its empty command; either
        // way the tracked flyout is then hidden.
        if ((sender as Control)?.DataContext is PickItem i) i.PickCommand.Execute(null);
        else if ((sender as Control)?.DataContext is MovePicker p) p.EmptyCommand.Execute(null);
        _openPicker?.Hide();
    }

    /// <summary>Runs the copy command, then closes the popup the
    /// button sits in.</summary>
    private void OnCopyDone(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WrestlerEditorViewModel vm) vm.CopyCommand.Execute(null);
        // Closes the nearest enclosing Popup found up the visual tree.
        for (Visual? v = sender as Visual; v is not null; v = v.GetVisualParent())
            if (v is Avalonia.Controls.Primitives.Popup po) { po.Close(); return; }
    }

    private async Task<string?> PickRecordingAsync()
    {
        // Without a top level or storage provider, no dialog opens and null is returned.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } sp) return null;
        var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a recording",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("A recording (WAV, MP3, M4A, WMA …)")
                { Patterns = RecordingReader.Patterns },
            ],
        });
        // Null when the dialog is cancelled or the chosen file has no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
