using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>One numbered tile in a kit row. Lit by the pad it sounds.</summary>
public sealed partial class SoundTile : ObservableObject
{
	/// <summary>1-based, in upstream order.</summary>
	public required int Number { get; init; }

	/// <summary>The name the piece is spoken by, e.g. "Morse kick" — TTS
	/// clients read this for folks who can't see the number.</summary>
	public required string Label { get; init; }

	/// <summary>The recording this tile plays — all the kit knows.</summary>
	public required Services.ArenaRecording Recording { get; init; }

	/// <summary>The Source-capture group this recording belongs to, when
	/// the kit came from Source tuning. Lets voicing (V1) keep the other
	/// recordings of the same pass without the voice row understanding
	/// kits.</summary>
	public required SoundGroupRow Group { get; init; }

	/// <summary>
	/// Generates PlayCommand. It reaches the page through Group and Piece, each a required init
	/// member, so the chain is set once when the tile is built and a tile always plays through its
	/// own group's page.
	/// </summary>
	[RelayCommand]
	private void Play() => Group.Piece.Page.PlayTile(this);

	/// <summary>Lit while the piece sounds.</summary>
	[ObservableProperty]
	private bool _isPlaying;

	/// <summary>Brief accent glow from a tap or a beat on the pad — so a
	/// tile lights the moment it's triggered even if playback is short.
	/// Decays on its own; not an ARIA state (aria-pressed is play state).</summary>
	[ObservableProperty]
	private bool _isLit;
}
