using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class EditorView : UserControl
{
    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (DataContext is not EditorViewModel vm) return;
        if (e.Key == Key.Escape && vm.PoseDragging) { vm.CancelPose(); e.Handled = true; return; }
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            bool pose = vm.IsPoseTab && e.Source is not TextBox and not ComboBox;
            switch (e.Key)
            {
                case Key.S: vm.SaveCommand.Execute(null); break;
                case Key.Y: vm.RedoCommand.Execute(null); break;   // Ctrl+Y, with Ctrl+Shift+Z below
                case Key.Z:
                    if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) vm.RedoCommand.Execute(null);
                    else vm.UndoCommand.Execute(null);
                    break;
                case Key.C:
                    if (!pose) return;
                    vm.CopyPose();
                    break;
                case Key.V:
                    if (pose && e.KeyModifiers.HasFlag(KeyModifiers.Shift)) vm.PasteMirrored();
                    else if (pose) vm.PastePose();
                    else return;
                    break;
                default: return;
            }
            e.Handled = true;
            return;
        }
        // Timeline shortcuts only while focus is outside any text/dropdown box.
        if (e.Source is TextBox or ComboBox) return;
        switch (e.Key)
        {
            case Key.Space: vm.TogglePlayCommand.Execute(null); break;
            case Key.Left: vm.StepBackCommand.Execute(null); break;
            case Key.Right: vm.StepForwardCommand.Execute(null); break;
            case Key.Home: vm.ToStartCommand.Execute(null); break;
            case Key.End: vm.ToEndCommand.Execute(null); break;
            default: return;
        }
        e.Handled = true;
    }


    /// <summary>The timeline hint only shows while the view is at least 640 wide.</summary>
    private void OnShellSize(object? sender, SizeChangedEventArgs e)
    {
        TimelineHint.IsVisible = e.NewSize.Width >= 640;
    }

    private void OnBarSize(object? sender, SizeChangedEventArgs e) => FitPlayBar(e.NewSize.Width);

    /// <summary>Refit the play bar once the current layout pass is over, using its measured width.</summary>
    private void OnBarAfterSize(object? sender, SizeChangedEventArgs e)
        => Dispatcher.UIThread.Post(() => FitPlayBar(PlayBar.Bounds.Width));
    private void OnBarAfterLayout(object? sender, SizeChangedEventArgs e)
        => Dispatcher.UIThread.Post(() => FitPlayBar(PlayBar.Bounds.Width));

    /// <summary>Clicking elsewhere must not leave an edit box silently pending.</summary>
    private void OnFriendFocusChanged(object? sender, FocusChangedEventArgs e) => (DataContext as EditorViewModel)?.CancelFrameBox();

    /// <summary>Sound off and on without finding the icon: right-click the button itself.</summary>
    private void OnSoundRightClick(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(SoundNarrow).Properties.IsRightButtonPressed) return;
        if (DataContext is EditorViewModel vm) { vm.SoundOn = !vm.SoundOn; e.Handled = true; }
    }

}
