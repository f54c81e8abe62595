using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>One recording group: a play-all header and its tiles.</summary>
public sealed partial class SoundGroupRow : ObservableObject
{
	public required SoundPieceRow Piece { get; init; }
	/// <summary>
	/// Init-only, so the read-only projections below always read the same group and raise no change
	/// notification.
	/// </summary>
	public required Services.SoundGroup Group { get; init; }
	/// <summary>
	/// Never replaced, so a bound view stays attached and sees tiles added later.
	/// </summary>
	public ObservableCollection<SoundTile> Tiles { get; } = [];

	public string Title => $"{Group.Name} · {Group.Recordings.Count}";

	/// <summary>"just now" / "1h ago" / "Jan 05" — from the filename clock.
	/// Names the play-all; each tile spells out its own time for a screen
	/// reader.</summary>
	public string When => Group.When;

	/// <summary>Which section this group opens, if it opens one.</summary>
	public string? HeadingAbove => Group.HeadingAbove;

	/// <summary>A real section break—firm divider, roomier push.</summary>
	public bool HasHeading => Group.HeadingAbove is not null;

	/// <summary>Ambience group: a horizontally scrolling lane of beds as
	/// contexts. No play-all—beds are contexts, not an audition verb.</summary>
	public bool IsNoise => Group.Bed is not null;

	/// <summary>Inside the ambience run—a little tighter after the key.</summary>
	public bool InNoise => Group.InNoise;

	/// <summary>The opposite of <see cref="IsNoise"/> — voices of the same
	/// pass are a button grid; a sound's sweeps and takes are a pad lane.</summary>
	public bool HasTiles => !IsNoise;

	[ObservableProperty]
	private bool _isDim;

	/// <summary>A button's verb: ▶ All to play the group, ■ Stop while it
	/// does. The two read as one control with a state, not two stacked.</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(AllText))]
	private bool _isPlaying;
	/// <summary>
	/// Refreshed through the NotifyPropertyChangedFor on _isPlaying. Any other member derived from
	/// IsPlaying needs the same attribute.
	/// </summary>
	public string AllText => IsPlaying ? "■ Stop" : "▶ All";

	/// <summary>
	/// Generates PlayAllCommand. Playback lives on the page, so the row only passes itself.
	/// </summary>
	[RelayCommand]
	private void PlayAll() => Piece.Page.PlayGroup(this, false);
}
