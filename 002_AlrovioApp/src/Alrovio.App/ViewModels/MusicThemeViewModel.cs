/*
 * Backs the editor page for one music theme: a working State holds song replacements (a game song
 * key mapped to a file name), the story fight setting and the song box visibility, and it is
 * compared against the saved Item. Every edit goes through Change. Change copies the state into an
 * Editing, pushes the old State on the undo stack and calls Changed, which recomputes Dirty and
 * rebuilds the song list, the detail panel and the checks. Picking a line sets _pickedKey; all
 * detail panel properties derive from it and are re-announced together through PanelNames. A
 * separate choose overlay lists library files for the picked song and applies the chosen one
 * through Change.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Media.Imaging;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class MusicThemeViewModel : ObservableObject
{
    readonly MainViewModel _main;
    /// <summary>
    /// _state is replaced, not mutated in place, so the instances kept on the undo and redo stacks
    /// remain valid snapshots.
    /// </summary>
    State _state;
    /// <summary>
    /// Library files keyed by name, ignoring case; rebuilt on construction, in Refresh and in
    /// Choose so that files added later can be found.
    /// </summary>
    Dictionary<string, MusicFileItem> _files;

    public MusicThemeItem Item { get; private set; }

    /// <summary>
    /// Any new Change clears _redo, so redo only holds states undone since the last edit.
    /// </summary>
    readonly Stack<State> _undo = new();
    readonly Stack<State> _redo = new();

    public ObservableCollection<MusicListLine> Lines { get; } = new();
    [ObservableProperty] private string _search = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowAll))] private bool _onlyChanged;
    /// <summary>
    /// Holds either a catalogue song key or a line Kind such as "fight" or "box"; for the latter
    /// PickedSong is null.
    /// </summary>
    string _pickedKey;
    [ObservableProperty] private byte[] _pickedPeaks;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreview))] private MusicPreview? _preview;
    [ObservableProperty] private Bitmap? _boxMenu;
    [ObservableProperty] private Bitmap? _boxMatch;
    /// <summary>
    /// Numbers each DrawBox call; a render whose number no longer matches was overtaken by a later
    /// call and is dropped.
    /// </summary>
    int _boxAsk;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSave))] private bool _dirty;
    [ObservableProperty] private bool _askingLeave;
    /// <summary>
    /// Held while the leave question is shown and run once the user saves successfully or discards.
    /// </summary>
    Action? _afterLeave;
    [ObservableProperty] private bool _choosing;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUseChoice))] private MusicFileRow? _choice;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUseChoice), nameof(GameChoicePicked))] private bool _choiceIsGame;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGameChoicePreview))] private MusicPreview? _gameChoicePreview;

    public MusicThemeViewModel(MainViewModel main, MusicThemeItem item)
    {
        _main = main;
        Item = item;
        // Entries are copied so that edits never touch the saved Item's dictionary, which Changed
        // compares against to set Dirty.
        _state = new State(new Dictionary<string, string>(item.Entries), item.Fight, item.SongBox);
        _files = Files();
        // Starts on the first catalogue song that already has a replacement; with none replaced it
        // falls back to the fixed key "do-sumptin".
        _pickedKey = MusicCatalogue.Songs.FirstOrDefault(s => _state.Entries.ContainsKey(s.Key))?.Key ?? "do-sumptin";
        Show();
        ShowPicked();
        RunChecks();
    }

    /// <summary>
    /// ToDictionary throws if two library files have names that differ only by case.
    /// </summary>
    Dictionary<string, MusicFileItem> Files() => MusicFileLibrary.List(_main.Home, _main.Link)
        .ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);

    public string Name => Item.Name;
    /// <summary>
    /// Saves from earlier days show the day and short month name before the time instead of
    /// "today".
    /// </summary>
    public string SavedText => Item.Saved.Date == DateTime.Today ? "saved today " + Item.Saved.ToString("HH:mm") : "saved " + Item.Saved.ToString("d MMM HH:mm");
    public string ChangedTag => _state.Entries.Count switch { 0 => "nothing changed", 1 => "1 song changed", var n => $"{n} songs changed" };
    public bool BoxHidden => !_state.Box;
    public string AllText => "All · " + MusicCatalogue.Songs.Count;
    public string ChangedText => "Changed · " + _state.Entries.Count;
    public bool ShowAll => !OnlyChanged;

    [RelayCommand] void PickAll() => OnlyChanged = false;
    [RelayCommand] void PickChanged() => OnlyChanged = true;

    /// <summary>
    /// Three outcomes: "original" when the song has no entry, the file's title when the named file
    /// is in the library, or the file name plus " · missing" when it is not.
    /// </summary>
    string StateOf(GameSong s) => _state.Entries.TryGetValue(s.Key, out var f)
        ? (_files.TryGetValue(f, out var file) ? file.Title : f + " · missing")
        : "original";

    MusicFileItem? ReplacingFile(GameSong s) => _state.Entries.TryGetValue(s.Key, out var f) ? _files.GetValueOrDefault(f) : null;

    void Show()
    {
        Lines.Clear();
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Lines.Add(new MusicListLine { Heading = $"SONGS · {MusicCatalogue.Songs.Count}", Page = this });
        foreach (var s in MusicCatalogue.Songs)
        {
            if (OnlyChanged && !_state.Entries.ContainsKey(s.Key)) continue;
            // Every search word must appear, ignoring case, in the joined title, artist, state
            // text and replacing artist. With an empty search, words is empty and All returns
            // true, so every song passes. For example, "rock missing" keeps only songs whose
            // joined text contains both words.
            if (!words.All(w => (s.Title + " " + s.Artist + " " + StateOf(s) + " " + ReplacingFile(s)?.Artist).Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
            Lines.Add(new MusicListLine { Song = s, Kind = "song", Name = s.Title, Second = s.Artist, Length = s.LengthText, Page = this,
                State = StateOf(s), ReplacedArtist = ReplacingFile(s)?.Artist ?? "", ReplacedLength = ReplacingFile(s)?.Length ?? "",
                IsChanged = _state.Entries.ContainsKey(s.Key), IsPicked = _pickedKey == s.Key });
        }
        // The fight and song box rows are listed only when nothing is being searched; OnlyChanged
        // does not hide them.
        if (words.Length == 0)
        {
            Lines.Add(new MusicListLine { Heading = "STORY", Page = this });
            Lines.Add(new MusicListLine { Kind = "fight", Name = "3-ON-1 FIGHT", Second = "FIGHT 25", Page = this,
                IsChanged = _state.Fight == "random", State = _state.Fight == "random" ? "RANDOM" : "ORIGINAL SONG",
                IsPicked = _pickedKey == "fight" });
            Lines.Add(new MusicListLine { Heading = "ALL SONGS", Page = this });
            Lines.Add(new MusicListLine { Kind = "box", Name = "SONG BOX", Page = this, IsChanged = !_state.Box,
                State = _state.Box ? "SHOWN" : "HIDDEN", IsPicked = _pickedKey == "box" });
        }
        // These counters depend on _state, so Show re-announces them whenever the list is rebuilt.
        OnPropertyChanged(nameof(ChangedText));
        OnPropertyChanged(nameof(ChangedTag));
        OnPropertyChanged(nameof(BoxHidden));
    }

    /// <summary>
    /// Song lines are keyed by their song key, the fight and box lines by their Kind.
    /// </summary>
    public void Pick(MusicListLine line) => PickKey(line.Song?.Key ?? line.Kind);

    public void PickKey(string key)
    {
        _pickedKey = key;
        // The IsRow check keeps heading lines unmarked.
        foreach (var l in Lines) l.IsPicked = (l.Song?.Key ?? l.Kind) == key && l.IsRow;
        ShowPicked();
    }

    public GameSong? PickedSong => MusicCatalogue.Find(_pickedKey);
    public bool IsSongPicked => PickedSong != null;
    public bool IsFightPicked => _pickedKey == "fight";
    public bool IsBoxPicked => _pickedKey == "box";
    /// <summary>
    /// Any key that is neither a song nor the fight falls through to "SONG BOX".
    /// </summary>
    public string PickedTitle => PickedFile?.Title ?? PickedSong?.Title ?? (IsFightPicked ? "3-ON-1 FIGHT" : "SONG BOX");
    MusicFileItem? PickedFile => PickedSong != null && _state.Entries.TryGetValue(PickedSong.Key, out var f) ? _files.GetValueOrDefault(f) : null;
    public bool IsPickedChanged => PickedSong != null && _state.Entries.ContainsKey(PickedSong.Key);
    public bool IsPickedGame => IsSongPicked && !IsPickedChanged;
    public bool HasPickedFile => PickedFile?.Info != null;
    public bool CanHearFight => IsFightPicked && FightGame && GameMusic.Available(_main.Link);

    // 20.425 to 124.470 s of FIGHT 25: where the game's track goes around its middle.
    public double FightTotal => 144.881;
    public double FightFrom => 20.425;
    public double FightTo => 124.470;
    public bool CanHearGame => IsPickedGame && GameMusic.Available(_main.Link);
    public bool HasWave => HasPickedFile || CanHearGame;
    public bool ShowGameWords => IsPickedGame && !CanHearGame;
    /// <summary>
    /// Uses the replacing file's length when its info is known, otherwise the game song's own
    /// length when it is unchanged, else 0.
    /// </summary>
    public double PickedTotal => PickedFile?.Info?.Seconds ?? (IsPickedGame ? PickedSong?.Seconds ?? 0 : 0);
    public double PickedFrom => PickedFile?.LoopFrom ?? 0;
    public double PickedTo => PickedFile?.LoopTo ?? -1;
    public string ArtistText => PickedFile?.Artist ?? (IsPickedChanged ? "" : PickedSong?.Artist ?? "");
    public bool HasArtistRow => ArtistText.Length > 0;
    public string AlbumText => PickedFile?.Album ?? "";
    public bool HasAlbumRow => AlbumText.Length > 0;
    public string ReplacesText => IsPickedChanged && PickedSong != null ? PickedSong.Title + " · " + PickedSong.Artist : "";
    public string FileText => PickedSong != null && _state.Entries.TryGetValue(PickedSong.Key, out var f)
        ? (PickedFile == null ? f + " · missing" : f)
        : "";
    public bool HasFileRow => IsPickedChanged;
    public bool FileMissing => IsPickedChanged && PickedFile == null;
    /// <summary>
    /// A replaced song with a found file shows the file length, then " · original " and the game
    /// length; unchanged songs and missing files show only the game length.
    /// </summary>
    public string LengthText => PickedSong == null ? "" : PickedFile == null ? PickedSong.LengthText : PickedFile.Length + " · original " + PickedSong.LengthText;
    public string MatchText => PickedFile?.Parts ?? "";
    public bool HasMatchRow => HasPickedFile;
    /// <summary>
    /// Prefixes a non-empty StoryFight with "always "; null or empty gives an empty string, which
    /// HasStoryRow hides.
    /// </summary>
    public string StoryText => PickedSong?.StoryFight is { Length: >0 } s ? "always " + s : "";
    public bool HasStoryRow => StoryText.Length > 0;
    public string PlaysText => PickedSong?.Number == 12 ? "first, when the game starts" : "";
    public bool HasPlaysRow => PlaysText.Length > 0;
    public string FightPlays => "Story · FIGHT 25";

    public bool FightRandom => _state.Fight == "random";
    public bool FightGame => _state.Fight != "random";
    public bool BoxShown => _state.Box;
    public bool BoxOff => !_state.Box;

    /// <summary>
    /// The samples come from the first file in _files order that any entry uses, with placeholders
    /// when no file is used or the field is empty; DrawBox renders the song box with them.
    /// </summary>
    public string SampleArtist => _files.Values.FirstOrDefault(f => _state.Entries.ContainsValue(f.Name))?.Artist is { Length: >0 } s ? s : "ARTIST";
    public string SampleSong => _files.Values.FirstOrDefault(f => _state.Entries.ContainsValue(f.Name))?.Song is { Length: >0 } s ? s : "SONG";
    public string SampleAlbum => _files.Values.FirstOrDefault(f => _state.Entries.ContainsValue(f.Name))?.Album is { Length: >0 } s ? s : "ALBUM";

    /// <summary>
    /// Every derived detail panel property; ShowPicked raises a change for each name here, so a new
    /// panel property must be added to this list or the view won't refresh it.
    /// </summary>
    static readonly string[] PanelNames = { nameof(PickedSong), nameof(IsSongPicked), nameof(IsFightPicked), nameof(IsBoxPicked),
        nameof(PickedTitle), nameof(IsPickedChanged), nameof(IsPickedGame), nameof(HasPickedFile),
        nameof(CanHearFight), nameof(CanHearGame), nameof(HasWave), nameof(ShowGameWords), nameof(PickedTotal),
        nameof(PickedFrom), nameof(PickedTo), nameof(ArtistText), nameof(HasArtistRow), nameof(AlbumText), nameof(HasAlbumRow),
        nameof(ReplacesText), nameof(FileText), nameof(HasFileRow), nameof(FileMissing), nameof(LengthText),
        nameof(MatchText), nameof(HasMatchRow), nameof(StoryText), nameof(HasStoryRow), nameof(PlaysText),
        nameof(HasPlaysRow), nameof(FightRandom), nameof(FightGame), nameof(BoxShown), nameof(BoxOff),
        nameof(SampleArtist), nameof(SampleSong), nameof(SampleAlbum) };
    public bool HasPreview => Preview != null;

    /// <summary>
    /// Renders the menu and match variants one after the other. Both results are kept only if no
    /// newer DrawBox started meanwhile, and a null render keeps the previous bitmap.
    /// </summary>
    async void DrawBox()
    {
        var ask = ++_boxAsk;
        var menu = await _main.SongBoxAsync(false, SampleArtist, SampleSong, SampleAlbum);
        var match = await _main.SongBoxAsync(true, SampleArtist, SampleSong, SampleAlbum);
        if (ask != _boxAsk) return;
        BoxMenu = menu ?? BoxMenu;
        BoxMatch = match ?? BoxMatch;
    }

    void ShowPicked()
    {
        foreach (var name in PanelNames) OnPropertyChanged(name);
        if (IsBoxPicked && BoxShown) DrawBox();
        // The old preview is disposed before a new one is made, so only the picked item's preview
        // stays open.
        Preview?.Dispose();
        Preview = null;
        PickedPeaks = null;
        // Uses one source: the game track for an unchanged song when game music is available, game
        // track 99 for the fight, or else the picked file's own audio when its info is known. In
        // any other case there is no preview and no waveform.
        if (CanHearGame && PickedSong is { } game)
        {
            // The link is captured now, so the deferred loader uses the link that was current at
            // pick time.
            var link = _main.Link;
            Preview = new MusicPreview(() => MusicPcm.LoadGame(link, game.Number), game.Seconds);
            LoadGamePeaks(game.Number, game.Key);
        }
        else if (CanHearFight)
        {
            var link = _main.Link;
            Preview = new MusicPreview(() => MusicPcm.LoadGame(link, 99), 144.881);
            LoadGamePeaks(99, "fight");
        }
        else if (PickedFile is { Info: { } info } file)
        {
            Preview = new MusicPreview(file.File, info.Seconds);
            // A throwaway row serves only to load the file's peaks; its Picked action does
            // nothing.
            var row = new MusicFileRow { Item = file, Picked = _ => { } };
            row.PropertyChanged += (_, e) =>
            {
                // Only the waveform this row is still showing: another file may have been picked since
                if (e.PropertyName == nameof(MusicFileRow.Peaks) && PickedFile == file)
                    PickedPeaks = row.Peaks;
            };
            row.LoadPeaks(_main.Home);
            // Takes any peaks LoadPeaks filled before returning; later ones arrive through the
            // handler above.
            PickedPeaks = row.Peaks;
        }
    }

    /// <summary>
    /// Loads game peaks off the UI thread and applies them only if the same key is still picked, so
    /// a slow load for an earlier pick can't overwrite the current waveform.
    /// </summary>
    async void LoadGamePeaks(int number, string key)
    {
        var link = _main.Link;
        var peaks = await Task.Run(() => GameMusic.Peaks(link, number));
        if (_pickedKey == key) PickedPeaks = peaks;
    }

    public void Leave()
    {
        MusicPlayback.StopAll();
    }

    [RelayCommand]
    void BackToGame()
    {
        // Returns without change when the picked item isn't a replaced song.
        if (PickedSong is not { } s || !_state.Entries.ContainsKey(s.Key)) return;
        Change(e => e.Entries.Remove(s.Key));
        _main.Message = s.Title + " is original again.";
    }
    [RelayCommand]
    void EditSong()
    {
        if (PickedFile is not { } file) return;
        // Unsaved edits are saved before the song page opens.
        if (Dirty) Save();
        _main.OpenMusicSong(file, MainViewModel.MusicThemePage);
    }

    public void Refresh()
    {
        _files = Files();
        Show();
        ShowPicked();
        RunChecks();
    }

    [RelayCommand] void SetFightRandom() => Change(s => s.Fight = "random");
    [RelayCommand] void SetFightGame() => Change(s => s.Fight = "game");
    [RelayCommand] void SetBoxShown() => Change(s => s.Box = true);
    [RelayCommand] void SetBoxHidden() => Change(s => s.Box = false);

    public bool CanSave => Dirty;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Edits act on an Editing copy. If the result equals the current state, with entries compared
    /// as key-sorted pairs, nothing is pushed; for example, SetBoxShown while the box is already
    /// shown adds no undo step and leaves redo intact.
    /// </summary>
    void Change(Action<Editing> change)
    {
        var edit = new Editing { Entries = new(_state.Entries), Fight = _state.Fight, Box = _state.Box };
        change(edit);
        if (edit.Fight == _state.Fight && edit.Box == _state.Box && edit.Entries.OrderBy(x => x.Key).SequenceEqual(_state.Entries.OrderBy(x => x.Key)))
            return;
        _undo.Push(_state);
        _redo.Clear();
        // The edited dictionary goes into the new State without another copy; the Editing is not
        // kept.
        _state = new State(edit.Entries, edit.Fight, edit.Box);
        Changed();
    }

    void Changed()
    {
        // Dirty is measured against the last saved Item, not the undo history, so undoing back to
        // the saved state clears it.
        Dirty = !_state.Entries.OrderBy(e => e.Key).SequenceEqual(Item.Entries.OrderBy(e => e.Key))
            || _state.Fight != Item.Fight || _state.Box != Item.SongBox;
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        Show();
        ShowPicked();
        RunChecks();
    }

    [RelayCommand]
    void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Push(_state);
        _state = _undo.Pop();
        Changed();
    }

    [RelayCommand]
    void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(_state);
        _state = _redo.Pop();
        Changed();
    }

    [RelayCommand]
    void Save()
    {
        try
        {
            // The returned item becomes the new baseline for Dirty and LeaveDiscard; if Save
            // throws, Item and Dirty stay as they were and only the message changes.
            Item = MusicThemeLibrary.Save(Item, _state.Entries, _state.Fight, _state.Box);
            Dirty = false;
            OnPropertyChanged(nameof(SavedText));
            _main.Message = Item.Name + " is saved.";
        }
        catch (Exception e)
        {
            _main.Message = "It couldn't be saved: " + e.Message;
        }
    }

    public ObservableCollection<string> Problems { get; } = new();
    [ObservableProperty] private string _chooseTitle = "";
    [ObservableProperty] private string _chooseSearch = "";
    public ObservableCollection<MusicFileRow> Choices { get; } = new();

    public bool HasProblems => Problems.Count > 0;
    public string ChecksText => Problems.Count == 0 ? "Checks: all OK" : $"Checks: {Problems.Count} problem{(Problems.Count == 1 ? "" : "s")}";

    public void RunChecks()
    {
        Problems.Clear();
        // Checks run against the unsaved entries, so the problems reflect the current edit.
        foreach (var line in MusicThemeLibrary.Checks(_main.Home, _main.Link, Item, _state.Entries)) Problems.Add(line);
        OnPropertyChanged(nameof(HasProblems));
        OnPropertyChanged(nameof(ChecksText));
    }

    [RelayCommand]
    void Back() => LeaveThen(() => _main.CloseMusicTheme());

    void LeaveThen(Action then)
    {
        // Without unsaved edits the action runs at once; otherwise it waits for LeaveSave or
        // LeaveDiscard.
        if (!Dirty) { then(); return; }
        _afterLeave = then;
        AskingLeave = true;
    }

    [RelayCommand]
    void LeaveSave()
    {
        AskingLeave = false;
        Save();
        // If Save failed, Dirty stays true and the pending action does not run.
        if (!Dirty) _afterLeave?.Invoke();
    }

    [RelayCommand]
    void LeaveDiscard()
    {
        AskingLeave = false;
        // Resets the working state to the saved item before the pending action runs.
        _state = new State(new Dictionary<string, string>(Item.Entries), Item.Fight, Item.SongBox);
        Dirty = false;
        _afterLeave?.Invoke();
    }

    [RelayCommand] void LeaveCancel() => AskingLeave = false;

    [RelayCommand]
    void Export()
    {
        // Unsaved edits are saved before export, so the export uses the stored theme.
        if (Dirty) Save();
        _main.Share.OpenExport(Item);
    }

    public bool HasChoices => Choices.Count > 0;
    public bool NoChoices => Choices.Count == 0;
    public bool GameChoicePicked => ChoiceIsGame;
    public bool CanUseChoice => Choice != null || ChoiceIsGame;
    public bool HasGameChoicePreview => GameChoicePreview != null;
    public string GameChoiceTitle => PickedSong?.Title ?? "";
    public string GameChoiceLine => PickedSong is { } s ? s.Artist + " · " + s.LengthText : "";

    [RelayCommand]
    void Choose()
    {
        if (PickedSong is not { } s) return;
        ChooseTitle = s.Title + " · song";
        ChooseSearch = "";
        Choice = null;
        // The game's own song is preselected when the song has no replacement; otherwise
        // ShowChoices marks the file currently in use.
        ChoiceIsGame = !_state.Entries.ContainsKey(s.Key);
        OnPropertyChanged(nameof(GameChoiceTitle));
        OnPropertyChanged(nameof(GameChoiceLine));
        // Files are reloaded so that files added since the page opened can be chosen.
        _files = Files();
        ShowChoices();
        // Disposes the preview from an earlier Choose before a new one replaces it.
        GameChoicePreview?.Dispose();
        var songLink = _main.Link;
        GameChoicePreview = GameMusic.Available(songLink)
            ? new MusicPreview(() => MusicPcm.LoadGame(songLink, s.Number), s.Seconds)
            : null;
        Choosing = true;
    }

    partial void OnSearchChanged(string value) => Show();
    partial void OnOnlyChangedChanged(bool value) => Show();
    partial void OnChooseSearchChanged(string value) => ShowChoices();

    /// <summary>
    /// The row to mark comes from the pick argument, else the current Choice, else the file now in
    /// use. If the search filters that row out, Choice becomes null.
    /// </summary>
    void ShowChoices(string? pick = null)
    {
        if (PickedSong is not { } s) return;
        var current = _state.Entries.GetValueOrDefault(s.Key);
        pick ??= Choice?.Name ?? current ?? "";
        // Previews of the old rows are disposed before the rows are dropped.
        StopChoices();
        Choices.Clear();
        var words = ChooseSearch.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Newest files come first, by last write time on disk.
        foreach (var f in _files.Values.OrderByDescending(f => File.GetLastWriteTime(f.File)))
        {
            if (!words.All(w => (f.Name + " " + f.Song + " " + f.Artist).Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
            Choices.Add(new MusicFileRow { Item = f, Picked = PickChoice, InUse = f.Name.Equals(current, StringComparison.OrdinalIgnoreCase),
                Preview = f.Info is { } info ? new MusicPreview(f.File, info.Seconds) : null });
        }
        OnPropertyChanged(nameof(HasChoices));
        OnPropertyChanged(nameof(NoChoices));
        // Setting Choice here leaves ChoiceIsGame as it was, so a preselected game song stays
        // selected.
        Choice = Choices.FirstOrDefault(c => c.Name.Equals(pick, StringComparison.OrdinalIgnoreCase));
        foreach (var c in Choices) c.IsPicked = c == Choice;
    }

    void StopChoices()
    {
        foreach (var c in Choices) c.Preview?.Dispose();
    }

    void CloseChoices()
    {
        StopChoices();
        GameChoicePreview?.Dispose();
        GameChoicePreview = null;
        Choosing = false;
    }

    public void PickChoice(MusicFileRow row)
    {
        Choice = row;
        ChoiceIsGame = false;
        foreach (var r in Choices) r.IsPicked = r == row;
    }

    [RelayCommand]
    void PickGameChoice()
    {
        Choice = null;
        ChoiceIsGame = true;
        foreach (var r in Choices) r.IsPicked = false;
    }

    [RelayCommand] void CancelChoose() => CloseChoices();

    [RelayCommand]
    void UseChoice()
    {
        if (PickedSong is not { } s) return;
        CloseChoices();
        // Choosing the game's song removes the entry through BackToGame; otherwise the chosen file
        // name is stored for the song key and replaces any earlier one.
        if (ChoiceIsGame) { BackToGame(); return; }
        if (Choice is not { } c) return;
        Change(e => e.Entries[s.Key] = c.Name);
        _main.Message = s.Title + " plays " + c.Title + ".";
    }

    /// <summary>
    /// Change and Changed compare entries pair by pair because record equality would compare the
    /// dictionary by reference.
    /// </summary>
    sealed record State(Dictionary<string, string> Entries, string Fight, bool Box);
    /// <summary>
    /// Mutable scratch copy handed to Change's action; required makes all three members be set when
    /// it is created.
    /// </summary>
    sealed class Editing
    {
        public required Dictionary<string, string> Entries;
        public required string Fight;
        public required bool Box;
    }
}
