using System;
using System.Collections.Generic;
using System.IO;
using Alrovio.App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
namespace Alrovio.App.ViewModels;

public partial class MenuScreenPageViewModel : ObservableObject
{
	/// <summary>Whether a tile's lettering is fixed and can't be changed.</summary>
	public bool TileWordsFixed => Tile is { IsWords: true } t && t.Piece.Source != "text";
	/// <summary>Whether a tile's lettering is the theme's and can be changed.</summary>
	public bool TileWordsChangeable => Tile is { IsWords: true, Piece.Source: "text" };
	public bool HasWordsWarning => WordsWarning.Length > 0;
	/// <summary>The theme's entry for the selected tile's piece, or null when the theme has none.</summary>
	private JsonObject? WordsEntry => Tile is { } t ? Entry(t.Piece) : null;
	/// <summary>Whether the theme gives these words a colour of its own, or names the highlight as their colour.</summary>
	public bool WordsNormalOwn => WordsEntry is { } e && (MenuThemePictures.Rgb(e["colour"]) is not null || IsOldHighlight(e));
	/// <summary>
	/// Theme is always the opposite of Own, so exactly one of the two choices is on.
	/// </summary>
	public bool WordsNormalTheme => !WordsNormalOwn;
	/// <summary>
	/// Own colour first, then the highlight when the entry names it, then the combo or normal
	/// colour; a tile with no entry uses that same last step.
	/// </summary>
	private (int, int, int) WordsNormal => WordsEntry is { } e
		? MenuThemePictures.Rgb(e["colour"]) ?? (IsOldHighlight(e) ? HighlightNow : (WordsIsCombo ? ComboNow : NormalNow))
		: (WordsIsCombo ? ComboNow : NormalNow);
	/// <summary>Whether these words come from the game's own combo lines: then the colour that shows is the combo default.</summary>
	public bool WordsIsCombo => Tile is { IsWords: true } t
		&& (t.Line ?? [t.Piece]).Any(p => MenuScreenDraw.IsCombo(p.Name));
	/// <summary>What to call the game's own colour here: its plain lines, or its combo ones, which that screen colours differently.</summary>
	public string WordsNormalLabel => WordsIsCombo ? "Combo" : "Normal";
	public IBrush WordsNormalBrush => Brush(WordsNormal);
	public string WordsNormalText => Hex(WordsNormal);
	public bool WordsHighOwn => WordsEntry is { } e && MenuThemePictures.Rgb(e["highlighted"]) is not null;
	public bool WordsHighTheme => !WordsHighOwn;
	private (int, int, int) WordsHigh => WordsEntry is { } e ? MenuThemePictures.Rgb(e["highlighted"]) ?? HighlightNow : HighlightNow;
	public IBrush WordsHighBrush => Brush(WordsHigh);
	public string WordsHighText => Hex(WordsHigh);
	/// <summary>Whether there is a highlight on this screen at all to include the letters in.</summary>
	public bool WordsCanHighlight => !WordsIsCombo
		&& Tile is { IsWords: true } t && (t.Line ?? [t.Piece]).Any(p => MenuScreenDraw.CanHighlight(p.Name));
	/// <summary>Whether there is a shadow on this screen at all.</summary>
	public bool WordsHasShadow => Tile is { IsWords: true } t && (t.Line ?? [t.Piece]).Any(p => MenuScreenDraw.HasShadow(p.Name));
	/// <summary>
	/// Only a true or false counts; a missing or other value reads as null, meaning the theme
	/// decides.
	/// </summary>
	private bool? WordsShadowOwn => WordsEntry?["shadow"] is JsonValue v && v.TryGetValue<bool>(out var on) ? on : null;
	public bool WordsShadowTheme => WordsShadowOwn is null;
	public bool WordsShadowOn => WordsShadowOwn == true;
	public bool WordsShadowOff => WordsShadowOwn == false;

	/// <summary>
	/// Each part is cast to a byte, so values must lie in 0–255.
	/// </summary>
	private static IBrush Brush((int r, int g, int b) c) =>
		new SolidColorBrush(Color.FromRgb((byte)c.r, (byte)c.g, (byte)c.b));

	/// <summary>Whether an entry's colour is the word for the highlight rather than a colour of its own.</summary>
	private static bool IsOldHighlight(JsonObject e) =>
		e["colour"] is JsonValue v && v.TryGetValue<string>(out var c) && c == HighlightRow;

	/// <summary>
	/// When nothing would change no edit is made, so no undo step is added.
	/// </summary>
	[RelayCommand]
	private void WordsNormalAsTheme() => EditOwnWords(e => e.Remove("colour"), WordsNormalOwn);

	[RelayCommand]
	private void WordsNormalAsOwn()
	{
		// The colour showing is read before the edit, so making it the words' own keeps it the
		// same, and the picker opens on it.
		var c = WordsNormal;
		if (!WordsNormalOwn)
		{
			EditOwnWords(e => e["colour"] = new JsonArray(c.Item1, c.Item2, c.Item3), true);
		}
		OpenColour("words", Tile is { } t && t.Tip is not null ? "Every message's colour" : Tile is { } n ? n.Name + "'s colour" : "Its colour", c);
	}

	[RelayCommand]
	private void WordsHighAsTheme() => EditOwnWords(e => e.Remove("highlighted"), WordsHighOwn);

	[RelayCommand]
	private void WordsHighAsOwn()
	{
		var c = WordsHigh;
		if (!WordsHighOwn)
		{
			EditOwnWords(e => e["highlighted"] = new JsonArray(c.Item1, c.Item2, c.Item3), true);
		}
		OpenColour("wordshigh", Tile is { } t ? t.Name + "'s highlighted colour" : "Its highlighted colour", c);
	}

	[RelayCommand]
	private void WordsShadowAsTheme() => EditOwnWords(e => e.Remove("shadow"), WordsShadowOwn is not null);

	[RelayCommand]
	private void WordsShadowAsOn() => EditOwnWords(e => e["shadow"] = true, WordsShadowOwn != true);

	[RelayCommand]
	private void WordsShadowAsOff() => EditOwnWords(e => e["shadow"] = false, WordsShadowOwn != false);

	/// <summary>Whether the highlighted lines' shadow can be chosen: only where there is both a shadow and a highlight.</summary>
	public bool WordsHighShadowShown => WordsHasShadow && WordsCanHighlight;
	private bool? WordsShadowHighOwn => WordsEntry?["shadow highlighted"] is JsonValue v && v.TryGetValue<bool>(out var on) ? on : null;
	public bool WordsShadowHighTheme => WordsShadowHighOwn is null;
	public bool WordsShadowHighOn => WordsShadowHighOwn == true;
	public bool WordsShadowHighOff => WordsShadowHighOwn == false;

	[RelayCommand]
	private void WordsShadowHighAsTheme() => EditOwnWords(e => e.Remove("shadow highlighted"), WordsShadowHighOwn is not null);

	[RelayCommand]
	private void WordsShadowHighAsOn() => EditOwnWords(e => e["shadow highlighted"] = true, WordsShadowHighOwn != true);

	[RelayCommand]
	private void WordsShadowHighAsOff() => EditOwnWords(e => e["shadow highlighted"] = false, WordsShadowHighOwn != false);

	/// <summary>Changes the selected tile's lettering entry, when it has lettering, the change makes a difference, and the window isn't just showing it.</summary>
	private void EditOwnWords(Action<JsonObject> change, bool differs)
	{
		// While ShowWords fills the window in, the toggles it sets make no edit.
		if (Tile is { IsWords: true } t && differs && !_showingWords)
		{
			EditWords(t, change, true);
		}
	}

	private void NotifyWordsColours()
	{
		// Every property that depends on the selected tile's entry must be listed here, or the
		// view keeps showing the old tile's value.
		foreach (var name in new[]
		{
			nameof(WordsNormalOwn), nameof(WordsNormalTheme), nameof(WordsNormalBrush), nameof(WordsNormalText), nameof(WordsIsCombo), nameof(WordsNormalLabel),
			nameof(WordsHighOwn), nameof(WordsHighTheme), nameof(WordsHighBrush), nameof(WordsHighText), nameof(WordsCanHighlight),
			nameof(WordsHasShadow), nameof(WordsShadowTheme), nameof(WordsShadowOn), nameof(WordsShadowOff),
			nameof(WordsHighShadowShown), nameof(WordsShadowHighTheme), nameof(WordsShadowHighOn), nameof(WordsShadowHighOff),
		})
		{
			OnPropertyChanged(name);
		}
	}

	/// <summary>Fills the Words window in from the selected tile without counting that as an edit.</summary>
	private void ShowWords()
	{
		_showingWords = true;
		if (Tile?.Tip is not null)
		{
			WordsText = "";
		}
		else if (Tile is { Line: not null } line)
		{
			// Song box lines show the sample words, not the theme's entry.
			WordsText = _samples[SongLine(line.Piece)];
		}
		else if (Tile is { IsWords: true } t)
		{
			// The theme's words come first, then the game's words, then the tile's own.
			WordsText = Entry(t.Piece) is { } e && MenuThemePictures.WordsOf(e) is { } w ? w : _gameWords.GetValueOrDefault(t.Piece.Name, t.Words);
		}
		foreach (var name in new[] { nameof(TileIsWords), nameof(TileShowsWords), nameof(TileWordsFixed), nameof(TileWordsChangeable) })
		{
			OnPropertyChanged(name);
		}
		NotifyWordsColours();
		WordsWarning = Tile is { IsWords: true } tile ? WarningFor(tile.Piece) : "";
		_showingWords = false;
	}

	private void EditWords(MenuPieceTile tile, Action<JsonObject> change, bool remember = true)
	{
		// Keystrokes are not remembered one by one; the tile being typed in is kept instead.
		if (!remember)
		{
			_typing = tile;
		}
		// A tile with a line changes every piece of that line at once.
		EditPieces(tile.Line ?? [tile.Piece], change, remember);
	}

	/// <summary>Rewrites each piece's entry through the change, dropping entries left empty and filing the rest with the screen they belong to.</summary>
	private void EditPieces(IEnumerable<MenuPiece> pieces, Action<JsonObject> change, bool remember = true)
	{
		if (remember)
		{
			Remember();
		}
		else
		{
			// Even with no undo step, the redo steps no longer fit what is shown, so they are
			// dropped.
			_redo.Clear();
		}
		foreach (var piece in pieces)
		{
			// The entry is copied before it is taken out, so the change works on a copy and the
			// copy is what gets filed.
			var entry = Entry(piece) is { } old ? (JsonObject)old.DeepClone() : new JsonObject();
			// The old entry is removed first, so each piece has only one entry, wherever it is
			// filed again.
			RemoveEntry(piece);
			change(entry);
			// An entry left empty is not filed, so putting everything back leaves no trace in the
			// theme.
			if (entry.Count == 0)
			{
				continue;
			}
			var file = FileFor(piece);
			JsonObject target;
			if (file is null)
			{
				target = _shared;
			}
			else if (!_files.TryGetValue(file, out target))
			{
				// A screen's file is made on its first edit, with the game layout and no pieces
				// yet.
				target = new JsonObject { ["screen"] = file, ["layout"] = "game", ["pieces"] = new JsonObject() };
				_files[file] = target;
			}
			Pieces(target)[piece.Name] = entry;
		}
		Changed(true);
	}

	public bool RowIsTips => Row?.Key == TipsRow;

	public bool ShowsTiles => !RowIsTips;

	/// <summary>Whether the tile's lettering is shown here: not while the row is the tips.</summary>
	public bool TileShowsWords => TileIsWords && !RowIsTips;

	/// <summary>The lines of the selected message, then its answers.</summary>
	public ObservableCollection<MenuTipLine> TipLines { get; } = [];

	private bool TipChanged(System.Collections.Generic.IReadOnlyList<MenuPiece> tip) =>
		tip.Any(p => Entry(p) is { } e && MenuThemePictures.WordsOf(e) is not null);

	private bool TipLineStyled(MenuPiece line) =>
		Entry(line) is { } e && (e["colour"] is not null || e["shadow"] is not null);
	/// <summary>Whether the words of the selected message have been changed.</summary>
	public bool TipIsChanged => Tile?.Tip is { } tip && TipChanged(tip);
	public string TipState => TipIsChanged ? "changed" : "original";
	private void ShowTip()
	{
		string Words(MenuPiece p) => Entry(p) is { } e && MenuThemePictures.WordsOf(e) is { } w ? w : _gameWords.GetValueOrDefault(p.Name, "");
		if (Tile?.Tip is not { } tip)
		{
			TipLines.Clear();
			return;
		}
		var shown = MenuCatalogue.MessageLineCount(Tiles.IndexOf(Tile!));
		// The lines are only rebuilt when their pieces differ, so the line being typed in keeps
		// its box.
		if (TipLines.Count != tip.Count || !TipLines.Select(l => l.Piece.Name).SequenceEqual(tip.Select(p => p.Name)))
		{
			TipLines.Clear();
			for (var i = 0; i < tip.Count; i++)
			{
				TipLines.Add(new MenuTipLine { Piece = tip[i], Label = i < shown ? $"LINE {i + 1}" : $"ANSWER {i - shown + 1}", Page = this });
			}
		}
		foreach (var l in TipLines)
		{
			// The line being typed in is not refilled, so its text isn't changed under the typing.
			if (l != _typingLine)
			{
				l.Show(Words(l.Piece));
			}
			l.Warning = WarningFor(l.Piece);
		}
		OnPropertyChanged(nameof(TipState));
		OnPropertyChanged(nameof(TipIsChanged));
	}

	public (double x, double w)? WordsPlace(string piece) =>
		_wordsBoxes.TryGetValue(piece, out var b) ? b : null;
    public void TipLineTyped(MenuTipLine line)
	{
		// Only the first keystroke on a line makes an undo step; later keystrokes on the same line
		// join it.
		var firstOfTyping = _typingLine != line;
		_typingLine = line;
		var game = _gameWords.GetValueOrDefault(line.Piece.Name, "");
		var text = line.Text;
		EditPieces([line.Piece], e =>
		{
			// Typing the game's own words back removes the text, so the line counts as unchanged.
			if (text == game)
			{
				e.Remove("text");
			}
			else
			{
				e["text"] = text;
			}
		}, firstOfTyping);
	}

	private string WarningFor(MenuPiece piece)
	{
		// Only lettering the theme can change and has words for is checked.
		if (Entry(piece) is not { } e || MenuThemePictures.WordsOf(e) is not { } words || piece.Source != "text")
		{
			return "";
		}
		var game = _gameWords.GetValueOrDefault(piece.Name, "");
		// The codes must be the game's, in the same order.
		if (MenuThemePictures.Codes(words) != MenuThemePictures.Codes(game))
		{
			var codes = MenuThemePictures.Codes(game);
			return "Original words have " + (codes is not null && codes.Length > 0 ? codes.Replace("|", " ").Trim() : "no codes") + " in that order; these need the same, or the game keeps its own words.";
		}
		// The screen is 640 wide: a box from -10 to 700 is 710 wide and too wide; one from 600 to
		// 700 is 100 wide where 40 fits.
		if (_wordsBoxes.TryGetValue(piece.Name, out (double left, double right) box))
		{
			if (box.right - box.left > 640)
			{
				return $"Too wide for the screen: {box.right - box.left:0} of 640";
			}
			// Half a unit past either edge is let through.
			if (box.left < -0.5 || box.right > 640.5)
			{
				return $"Runs off the side of the screen: {box.right - box.left:0} wide where {Math.Max(0, 640 - Math.Max(0, box.left)):0} fits";
			}
		}
		return "";
	}

	/// <summary>Adds a check for every screen's lettering that is too wide, runs off the side of the screen or doesn't carry the game's codes, and for every chosen font that is missing from the theme's folder.</summary>
	private void WordsChecks()
	{
		foreach (var row in ThisOnly.Concat(OnOthers))
		{
			foreach (var piece in row.Pieces.Where(p => p.IsWords))
			{
				if (WarningFor(piece) is not { Length: > 0 } w)
				{
					continue;
				}
				var what = TileName(row, piece);
				if (row.Key == TipsRow)
				{
					// A tips piece is named by its message and line, both counted from 1.
					var t = MenuCatalogue.Tips.ToList().FindIndex(m => m.Any(p => p.Name == piece.Name));
					what = $"MESSAGE {t + 1}, LINE {MenuCatalogue.Tips[t].ToList().FindIndex(p => p.Name == piece.Name) + 1}";
				}
				var text = what + ": " + w;
				// Width problems go under looks and the rest under fixes; the message's first
				// letter is lowered, so "Too wide" reads "too wide".
				if (w.StartsWith("Too wide") || w.StartsWith("Runs off"))
				{
					LookChecks.Add(new ArenaCheck($"{what}: {w.ToLowerInvariant()[..1]}{w[1..]}, so part of it isn't seen.", Fix: false));
				}
				else
				{
					FixChecks.Add(new ArenaCheck(text, Fix: true));
				}
			}
		}
		if (_shared["fonts"] is JsonObject fonts)
		{
			foreach (var (which, f) in fonts)
			{
				// Only fonts named by a string are checked, at the place Where gives for them.
				if (f is JsonValue v && v.TryGetValue<string>(out var name) && !File.Exists(Where(name)))
				{
					FixChecks.Add(new ArenaCheck(
						(which == "header" ? "Header font" : which == "banner" ? "Banner font" : "Menu font") + ": " + Path.GetFileName(name) + " isn't in the theme's folder, so the original font is drawn: choose it again.",
						Fix: true));
				}
			}
		}
	}

	public IBrush ColourNewBrush => Brush(ColourNow);
	public Avalonia.Media.IBrush ColourGameBrush => new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb((byte)(_colourGame.Item1), (byte)(_colourGame.Item2), (byte)(_colourGame.Item3)));
	/// <summary>
	/// The game's own colours are called "Original"; any other colour is called "Before".
	/// </summary>
	public string ColourGameLabel => _colourFor == HighlightRow || _colourFor == "normal" || _colourFor == "combo" ? "Original" : "Before";
}
