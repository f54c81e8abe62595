using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One piece as a tap-to-cycle row: toggle, name, current value, and playing
/// samples of that recording. The cell prefers SPMIDI because choosing a
/// piece in a pass should preview where the kit can fold it; other sets show
/// their own cuts so tuning the next set does not require the file browser.
/// </summary>
public sealed partial class SoundPieceRow : ObservableObject
{
	public required SoundSetEditorViewModel Page { get; init; }
	public required string Label { get; init; }

	/// <summary>The editor's one open picker (<see cref="ChoicePicker"/>) —
	/// shared, so opening another row's closes this one's.</summary>
	public required ChoicePicker? Picker { get; init; }

	[ObservableProperty]
	private string _name = "";

	[ObservableProperty]
	private string _line = "";

	/// <summary>
	/// Becomes an async command. By default it ignores new taps until the Show task finishes, so a
	/// double tap opens the picker once.
	/// </summary>
	[RelayCommand]
	private Task ShowPicker() => Show();

	/// <summary>
	/// The row holds no picker logic of its own; whoever builds the row decides what opening does.
	/// </summary>
	public required Func<Task> Show { get; init; }

	[RelayCommand]
	private void Toggle() => Page.TogglePiece(this);

	/// <summary>
	/// Open means the one choice list is <b>this</b> row's picker — every
	/// open site (tap, Space/Enter) lands there, and item-open changes only
	/// move which list is showing, so they don't move this.
	/// </summary>
	[ObservableProperty]
	private bool _isOpen;

	/// <summary>One row's recordings: its play-alls and tiles.</summary>
	public ObservableCollection<SoundGroupRow> Groups { get; } = [];
	[ObservableProperty]
	private string _countText = "Recordings";

	/// <summary>
	/// Starts true, and CountText starts at "Recordings", so a new row reads as having recordings
	/// until real counts arrive.
	/// </summary>
	[ObservableProperty]
	private bool _hasRecordings = true;

	/// <summary>Set when something's wrong — the row names the next step.</summary>
	[ObservableProperty]
	private string _loadingText = "";
}
