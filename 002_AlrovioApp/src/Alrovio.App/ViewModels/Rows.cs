namespace Alrovio.App.ViewModels;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>One player combo step: its move, where it sits, and the picker it opens.</summary>
public sealed partial class ComboStepRow : FieldRow
{
    /// <summary>
    /// The picker binds these, so a new list must be assigned for the view to update.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<InputChip> _chips = [];
    [ObservableProperty] private string _moveName = "";
    [ObservableProperty] private string _where = "";
    public required int Number { get; init; }
    public required Func<ComboStepRow, MovePicker> MakePicker { get; init; }
    public required IRelayCommand Remove { get; init; }
    public required bool CanRemove { get; init; }
    [ObservableProperty] private bool _playing;
    [ObservableProperty] private MovePicker? _picker;
    /// <summary>
    /// Each open asks MakePicker for a new picker for this row. Setting Picker to null closes it.
    /// </summary>
    [RelayCommand] private void OpenPicker() => Picker = MakePicker(this);
    // The step was changed from the picker: it closes, the next click rebuilds it.
    public void ChangeStep(int step) => Picker = null;
}

/// <summary>A button that runs one action.</summary>
public sealed partial class ButtonRow : FieldRow
{
    /// <summary>
    /// Runs the action given at creation, so one row type serves every button.
    /// </summary>
    [RelayCommand] private void Click() => Run();
    public bool Icon { get; init; } = true;
    public required string Text { get; init; }
    public required Action Run { get; init; }
}
