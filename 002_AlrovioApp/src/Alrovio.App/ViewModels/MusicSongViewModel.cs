using System;
using System.Collections.Generic;
using System.IO;
using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

// The fine marker set. The kept part of a generated music
// file is unmoved, keeping the peaks that draw the music,
// and the start and end are bent on the timeline.
public partial class MusicSongViewModel : ObservableObject
{
	readonly MainViewModel _main;
	readonly int _backPage;
	readonly Stack<State> _undo = new();
	readonly Stack<State> _redo = new();
	State _saved;
	MusicPlayback _play;
	DispatcherTimer _timer;
	bool _quiet;
	[ObservableProperty] private Bitmap _boxMenu;
	[ObservableProperty] private Bitmap _boxMatch;
	int _boxAsk;
	[ObservableProperty] private byte[] _peaks;
	[ObservableProperty] private short[] _pcm;
	[ObservableProperty] private double _total;
	[ObservableProperty] private double _loopFrom;
	[ObservableProperty] private double _loopTo;
	[ObservableProperty] private double _viewFrom;
	[ObservableProperty] private double _viewTo;
	[ObservableProperty] private double _position;
	[ObservableProperty] private double _zoom;
	double _focus;
	bool _scrubbing;
	bool _wasPlaying;
	/// <summary>
	/// Seconds heard on each side of a cut.
	/// </summary>
	const double Heard = 3;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanSave))] private bool _dirty;
	[ObservableProperty] private bool _askingLeave;
	[ObservableProperty] private string _loopFromText = "";
	[ObservableProperty] private string _loopToText = "";
	[ObservableProperty] private string _artist = "";
	[ObservableProperty] private string _song = "";
	[ObservableProperty] private string _album = "";
	[ObservableProperty] private string _playGlyph = "▶";
	DateTime _lastNameChange;

	public MusicFileItem Item { get; private set; }
	public System.Collections.ObjectModel.ObservableCollection<string> Problems { get; } = new();

	/// <summary>
	/// One undo step, and the saved baseline that Dirty is measured against.
	/// </summary>
	sealed record State(string Artist, string Song, string Album, double From, double To);

	public MusicSongViewModel(MainViewModel main, MusicFileItem item, int backPage)
	{
		_main = main;
		Item = item;
		_backPage = backPage;
		Total = item.Info?.Seconds ?? 0;
		_saved = new State(item.Artist, item.Song, item.Album,
			item.LoopFrom ?? 0, item.LoopTo ?? Total);
		// While quiet, the change handlers push no undo step and don't read the mark texts back.
		_quiet = true;
		Artist = item.Artist; Song = item.Song; Album = item.Album;
		LoopFrom = _saved.From; LoopTo = _saved.To;
		LoopFromText = MusicMarks.Exact(LoopFrom);
		LoopToText = MusicMarks.Exact(LoopTo);
		_quiet = false;
		// The keyed and saved peaks first, while the raw
		// stream loads behind.
		Peaks = MusicFileLibrary.KeptPeaks(main.Home, item);
		ViewTo = Total;
		RunChecks();
		DrawBox();
		_ = LoadAsync();
	}

	async void DrawBox()
	{
		// Each call bumps the counter. Only a call still the newest after 150 ms draws, and only
		// one still the newest after drawing shows its boxes.
		var ask = ++_boxAsk;
		await System.Threading.Tasks.Task.Delay(150);
		if (ask != _boxAsk) return;
		// Read once, so both boxes use the same names while typing goes on.
		var album = Album;
		var song = Song;
		var artist = Artist;
		var menu = await _main.SongBoxAsync(false, artist, song, album);
		var match = await _main.SongBoxAsync(true, artist, song, album);
		if (ask != _boxAsk) return;
		// A box that couldn't be drawn keeps the one shown before.
		BoxMenu = menu ?? BoxMenu;
		BoxMatch = match ?? BoxMatch;
	}

	async System.Threading.Tasks.Task LoadAsync()
	{
		var file = Item.File;
		// Without the game's FFmpeg nothing can be decoded: no waveform then.
		if (!VideoFfmpeg.Ready(_main.Link)) return;
		var pcm = await System.Threading.Tasks.Task.Run(() => MusicPcm.Load(file));
		if (pcm == null) return;
		// Read before Total takes the decoded length. An end within half a millisecond of the old
		// length counts as no end mark.
		var wasEnding = LoopTo >= Total - 0.0005;
		Pcm = pcm;
		_play = new MusicPlayback(pcm);
		Total = _play.Seconds;
		// A file with no end marked keeps its end at its
		// real end, whatever the loaded length is.
		if (wasEnding)
		{
			// The saved state moves too, so the new length alone doesn't mark the song as changed.
			_saved = _saved with { To = Total };
			SetMarks(LoopFrom, Total, push: false);
		}
		// A zoomed view of the earlier length would overhang
		// the new end.
		if (ViewTo <= 0 || !Zoomed) ViewTo = Total;
		// Kept peaks win. The 2000 from the decoded sound are only made when none were kept.
		Peaks ??= MusicMedia.Peaks(pcm, 2000);
		Refresh();
	}

	public string Name => Item.Title;
	public string Length => VideoShapes.Clock(Total);
	public string FileText => Item.Name;
	public string SoundText => Item.Info?.Line ?? "";
	public string SavedText =>
		"saved " + File.GetLastWriteTime(Path.Combine(_main.Home.MusicFiles, "_songs.json"))
			.ToString("d MMM HH:mm");

	// The zoom is a scale in logarithmic steps: each step
	// divides the width the hundredth of it.
	public bool Zoomed => Zoom > 0.001;
	public string TimeText => VideoShapes.Clock(Position) + " / " + Length;

	void ApplyView()
	{
		// Example: Total 200 s and Zoom 0.5 give a 20 s span. With the focus at 195 s the start
		// clamps to 180, so the view is 180–200 s. The span is at least 1 s, or the whole track if
		// that is shorter.
		var span = Total * Math.Pow(0.01, Zoom);
		span = Math.Clamp(span, Math.Min(1, Total), Total);
		var from = Math.Clamp(_focus - span / 2, 0, Math.Max(Total - span, 0));
		ViewFrom = from;
		ViewTo = from + span;
	}

	// Shifts the shown span along the time, a positive step
	// onwards. A whole track needs no panning.
	public void Pan(double seconds)
	{
		if (!Zoomed) return;
		// Measured from the middle of the current view.
		_focus = Math.Clamp((ViewFrom + ViewTo) / 2 + seconds, 0, Total);
		ApplyView();
	}

	void Refresh()
	{
		foreach (var property in new[]
		{
			nameof(StartText), nameof(HasStart), nameof(LoopText),
			nameof(EndText), nameof(HasEnd), nameof(Tag),
			nameof(CanClear), nameof(CanHearEnding), nameof(CanHearStart),
			nameof(Length), nameof(TimeText)
		}) OnPropertyChanged(property);
		// Record equality: names and marks exactly as saved.
		Dirty = Current() != _saved;
		OnPropertyChanged(nameof(CanUndo));
		OnPropertyChanged(nameof(CanRedo));
		RunChecks();
	}

	// What is cut off the start and the end down to — so the
	// main part of the track reads as what it is, and a
	// timecode is on each part.
	public string StartText => VideoShapes.Clock(LoopFrom);
	/// <summary>
	/// Under half a millisecond counts as no cut, so Save and the checks pass no mark.
	/// </summary>
	public bool HasStart => LoopFrom > 0.0005;
	public string LoopText => VideoShapes.Clock(LoopTo - LoopFrom);
	public string EndText => VideoShapes.Clock(Total - LoopTo);
	public bool HasEnd => LoopTo < Total - 0.0005;
	public bool CanClear => HasStart || HasEnd;
	public bool CanHearEnding => HasEnd;
	public bool CanHearStart => HasStart;
	public bool NoNames => Artist.Length == 0 && Song.Length == 0 && Album.Length == 0;
	public bool HasNames => !NoNames;
	public string Tag =>
		Artist.Length == 0 && Song.Length == 0 && Album.Length == 0 ? "no names"
		: (HasStart, HasEnd) switch
		{
			(true, true) => "start, loop and end marked",
			(true, false) => "start marked",
			(false, true) => "end marked",
			_ => "no marks",
		};

	State Current() => new(Artist, Song, Album, LoopFrom, LoopTo);
	void Push()
	{
		// Pushed before the change, so undo returns to it. Any new edit ends the redo chain.
		_undo.Push(Current());
		_redo.Clear();
	}

	// A name changes a character at a time, so a run of them
	// is a marker or two instead of one per letter. A moment
	// of pausing is what a run of changes is measured by.
	void NameChanged()
	{
		if (_quiet) return;
		OnPropertyChanged(nameof(NoNames));
		OnPropertyChanged(nameof(HasNames));
		Refresh();
		DrawBox();
	}

	public void BeforeName()
	{
		// Runs before the value changes, so the pushed state holds the old name. Only the first
		// change after a pause of over a second pushes, so steady typing is one undo step.
		if ((DateTime.Now - _lastNameChange).TotalSeconds > 1) Push();
		_lastNameChange = DateTime.Now;
	}

	void SetMarks(double from, double to, bool push)
	{
		if (push) Push();
		from = Math.Clamp(from, 0, Total);
		to = Math.Clamp(to, 0, Total);
		// The two never cross or meet: one of them moves aside
		// before that can happen.
		if (to < from + 0.05)
		{
			// Whichever mark moved gives way, keeping a 0.05 s gap. Start 10 with the end moved to
			// 10.02 gives an end of 10.05.
			if (from != LoopFrom) from = Math.Max(0, to - 0.05);
			else to = Math.Min(Total, from + 0.05);
		}
		// Quiet, so setting the texts doesn't come back through OnLoopFromTextChanged as a second
		// edit.
		_quiet = true;
		LoopFrom = from; LoopTo = to;
		LoopFromText = MusicMarks.Exact(from);
		LoopToText = MusicMarks.Exact(to);
		_quiet = false;
		Refresh();
	}

	/// <summary>
	/// One undo step for a whole drag, since MarkMoved pushes none.
	/// </summary>
	public void DragStarted() { Push(); }

	public void ScrubStarted()
	{
		_scrubbing = true;
		// Playback halts while scrubbing. If it was playing, it resumes from the new position when
		// the scrub ends.
		_wasPlaying = _play?.Playing == true;
		_play?.Stop();
	}

	public void ScrubEnded()
	{
		_scrubbing = false;
		if (_wasPlaying)
		{
			Run((Position, Total));
			return;
		}
		Tick();
	}

	public void DragEnded() { }

	public void MarkMoved(char which, double seconds)
	{
		_focus = seconds;
		// 'f' moves the start and 't' the end.
		SetMarks(which == 'f' ? seconds : LoopFrom,
			which == 't' ? seconds : LoopTo,
			push: false);
	}
	public void SeekTo(double seconds)
	{
		_play?.Seek(seconds);
		_focus = seconds;
		Position = seconds;
	}

	[RelayCommand]
	void LoopFromHere() { SetMarks(Position, LoopTo, true); }
	[RelayCommand]
	void LoopToHere() { SetMarks(LoopFrom, Position, true); }
	[RelayCommand]
	void ClearMarks() { SetMarks(0, Total, true); }

	void Run(params (double From, double To)[] stretches)
	{
		if (_play == null) return;
		_play.Play(stretches);
		Tick();
		// One timer for the page's life, about 30 ticks a second. Close stops it.
		if (_timer == null)
		{
			_timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
			_timer.Tick += (_, _) => Tick();
			_timer.Start();
		}
	}

	void Tick()
	{
		if (_play == null || _scrubbing) return;
		// The position follows the player while it plays, and on the one tick after it stops while
		// the glyph still shows pause. After that, a seek or scrub position is left as it is.
		if (_play.Playing || PlayGlyph != "▶") Position = _play.Position;
		PlayGlyph = _play.Playing ? "❚❚" : "▶";
	}

	[RelayCommand]
	void Toggle()
	{
		if (_play is { Playing: true })
		{
			_play.Stop();
			Tick();
			return;
		}
		// Within 10 ms of the end, playing starts over from 0.
		Run((Position >= Total - 0.01 ? 0 : Position, Total));
	}

	// Listening where a cut lands on both sides of it: the
	// ending of the part that plays, then the start of the
	// part that plays now — so a join that sounds right on
	// paper is checked, not assumed.
	[RelayCommand]
	void HearStart()
	{
		// With LoopFrom 12 this plays 0–12 s, then 12–15 s.
		Run((0, LoopFrom),
			(LoopFrom, Math.Min(LoopTo, LoopFrom + Heard)));
	}
	[RelayCommand]
	void HearJoin()
	{
		// Both stretches stay inside the loop, so a loop under 3 s is heard in full on each side.
		Run((Math.Max(LoopFrom, LoopTo - Heard), LoopTo),
			(LoopFrom, Math.Min(LoopTo, LoopFrom + Heard)));
	}
	[RelayCommand]
	void HearEnding()
	{
		Run((Math.Max(LoopFrom, LoopTo - Heard), LoopTo),
			(LoopTo, Total));
	}

	public bool CanSave => Dirty;
	public bool CanUndo => _undo.Count > 0;
	public bool CanRedo => _redo.Count > 0;

	void Restore(State s)
	{
		// Quiet skips NameChanged, so the name flags are raised by hand below.
		_quiet = true;
		Artist = s.Artist; Song = s.Song; Album = s.Album;
		LoopFrom = s.From; LoopTo = s.To;
		LoopFromText = MusicMarks.Exact(s.From); LoopToText = MusicMarks.Exact(s.To);
		_quiet = false;
		OnPropertyChanged(nameof(NoNames)); OnPropertyChanged(nameof(HasNames));
		Refresh();
		DrawBox();
	}

	[RelayCommand]
	void Undo()
	{
		if (_undo.Count == 0) return;
		_redo.Push(Current()); Restore(_undo.Pop());
	}

	[RelayCommand]
	void Redo()
	{
		if (_redo.Count == 0) return;
		_undo.Push(Current()); Restore(_redo.Pop());
	}

	[RelayCommand]
	void Save()
	{
		try
		{
			var home = _main.Home;
			var m = Item;
			var artist = Artist;
			var song = Song;
			var album = Album;
			// A mark within half a millisecond of its edge is saved as none.
			double? from = HasStart ? LoopFrom : null;
			double? to = HasEnd ? LoopTo : null;
			MusicFileLibrary.SaveSong(home, m, artist, song, album,
				from, to);
			// Read again so the title reflects the saved names. The old item stays if it can't be
			// found.
			Item = MusicFileLibrary.Find(_main.Home, _main.Link, Item.Name) ?? Item;
			_saved = Current();
			Dirty = false;
			OnPropertyChanged(nameof(SavedText)); OnPropertyChanged(nameof(Name));
			_main.Message = Item.Title + " is saved.";
		}
		catch (Exception e)
		{
			_main.Message = "It couldn't be saved: " + e.Message;
		}
	}

	public bool HasProblems => Problems.Count > 0;
	public string ChecksText => Problems.Count == 0
		? "Checks: all OK"
		: $"Checks: {Problems.Count} problem{(Problems.Count == 1 ? "" : "s")}";
	void RunChecks()
	{
		Problems.Clear();
		var from = HasStart ? LoopFrom : (double?)null;
		var to = HasEnd ? LoopTo : (double?)null;
		foreach (var p in MusicMarks.Problems(Artist, Song, Album, from, to, Total))
			Problems.Add(p);
		OnPropertyChanged(nameof(HasProblems)); OnPropertyChanged(nameof(ChecksText));
	}

	[RelayCommand]
	void Back()
	{
		if (Dirty)
		{
			AskingLeave = true;
			return;
		}
		Close();
	}

	void Close()
	{
		_timer?.Stop();
		_play?.Dispose();
		_play = null;
		_main.CloseMusicSong(_backPage);
	}

	[RelayCommand]
	void LeaveSave()
	{
		AskingLeave = false;
		Save();
		// A failed save leaves the page dirty and open, with the message shown.
		if (!Dirty) Close();
	}

	[RelayCommand]
	void LeaveDiscard()
	{
		AskingLeave = false;
		Dirty = false;
		Close();
	}

	[RelayCommand]
	void LeaveCancel() => AskingLeave = false;

	public void Leave() => _play?.Stop();

	partial void OnPositionChanged(double value) => OnPropertyChanged(nameof(TimeText));

	partial void OnLoopFromTextChanged(string value)
	{
		// Text that doesn't parse, or is within half a millisecond of the mark (as the text Exact
		// writes back is), is ignored. The typed start is held 0.05 s below the end, and the end
		// isn't moved.
		if (_quiet || !MusicMarks.TryParse(value, out var seconds) || Math.Abs(seconds - LoopFrom) < 0.0005) return;
		Push();
		_quiet = true;
		LoopFrom = Math.Clamp(seconds, 0, Math.Max(LoopTo - 0.05, 0));
		_quiet = false;
		Refresh();
	}

	partial void OnLoopToTextChanged(string value)
	{
		if (_quiet || !MusicMarks.TryParse(value, out var seconds) || Math.Abs(seconds - LoopTo) < 0.0005) return;
		Push();
		_quiet = true;
		// The typed end is held 0.05 s above the start and never past the track's end.
		LoopTo = Math.Clamp(seconds, Math.Min(LoopFrom + 0.05, Total), Total);
		_quiet = false;
		Refresh();
	}

	partial void OnArtistChanging(string value) { if (!_quiet) BeforeName(); }
	partial void OnArtistChanged(string value) => NameChanged();
	partial void OnSongChanging(string value) { if (!_quiet) BeforeName(); }
	partial void OnSongChanged(string value) => NameChanged();
	partial void OnAlbumChanging(string value) { if (!_quiet) BeforeName(); }
	partial void OnAlbumChanged(string value) => NameChanged();

	partial void OnZoomChanged(double value) => ApplyView();
}
