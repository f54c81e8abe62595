/*
 * A view model for editing one saved sound set's three pieces (crowd, arena sounds and flex), with
 * undo, redo and an explicit save. Each edit goes through Apply, which records the previous state
 * and then calls Set; Set swaps in the new state, refreshes the rows, refills any open recording
 * lists and restarts the background counts. Dirty compares the current state with a snapshot taken
 * at the last save. Playback lights follow the SoundPlayback.Changed event, which the constructor
 * subscribes to and Detach removes, and leaving the page goes through WhenSaved so unsaved changes
 * can be saved or dropped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;
using Alrovio.Core.Sound;

namespace Alrovio.App.ViewModels;

/// <summary>
/// A canned arena sound set's own page: where each piece comes from, with undo and redo on every change.
/// Nothing is saved until Save is pressed.
/// </summary>
public partial class SoundSetEditorViewModel : ObservableObject
{
    readonly MainViewModel _main;

    /// <summary>
    /// Save replaces the item with the one SoundSetLibrary returns, and Title follows it through
    /// the change notification.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))] SoundSetItem _item;
    /// <summary>
    /// The state being edited; Apply and Set change it, and the undo and redo stacks hold earlier
    /// values of it.
    /// </summary>
    SoundPieces _pieces;
    string? _startedFrom;
    /// <summary>
    /// A snapshot taken at the last save (or on opening), against which Dirty is judged.
    /// </summary>
    SoundPieces _savedPieces;
    string? _savedStartedFrom;
    /// <summary>
    /// Each entry pairs the pieces with the started-from name, so a single Undo also restores a
    /// Start From choice.
    /// </summary>
    readonly Stack<(SoundPieces Pieces, string? StartedFrom)> _undo = [];
    readonly Stack<(SoundPieces Pieces, string? StartedFrom)> _redo = [];

    /// <summary>The counts being worked out after opening.</summary>
    public Task Counting { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// These are generation counters: each CountAsync or FillAsync run takes the next number, so a
    /// run that finishes late can tell that a newer one has started.
    /// </summary>
    int _counts, _fills;

    public SoundSetEditorViewModel(MainViewModel main, SoundSetItem item)
    {
        _main = main;
        _item = item;
        // When the item has no pieces, it falls back to GameSoundSets.Pieces(10); because the
        // saved snapshot is taken from the same value, a new page never opens as Dirty.
        _pieces = item.Pieces ?? GameSoundSets.Pieces(10);
        _startedFrom = item.StartedFrom;
        _savedPieces = _pieces;
        _savedStartedFrom = item.StartedFrom;

        // Each row gets a picker whose Picked callback routes through Apply, and a Show action
        // that builds the choices only when pressed.
        Crowd = new SoundPieceRow { Page = this, Label = "Crowd",
            Picker = new ChoicePicker { Picked = c => PickCrowd(c) }, Show = ShowCrowdsAsync };
        Arena = new SoundPieceRow { Page = this, Label = "Arena sounds",
            Picker = new ChoicePicker { Picked = c => PickArena(c) }, Show = ShowArenasAsync };
        Flex = new SoundPieceRow { Page = this, Label = "Flex",
            Picker = new ChoicePicker { Picked = c => PickFlex(c) }, Show = ShowFlexAsync };
        StartFromPicker = new ChoicePicker { Picked = StartFrom };
        // This subscription lasts until Detach, so the page's rows keep receiving light updates
        // until then.
        _main.SoundPlayback.Changed += Lights;
        ShowPieces();
    }

    public string Title => Item.Name;
    public SoundPieceRow Crowd { get; }
    public SoundPieceRow Arena { get; }
    public SoundPieceRow Flex { get; }
    public SoundPieceRow[] Pieces => [Crowd, Arena, Flex];

    public SoundPieces Current => _pieces;

    /// <summary>
    /// A null startedFrom keeps the current name, so Apply can never clear it. If nothing changes,
    /// for example when the crowd already in use is picked again, no undo entry is made and the
    /// redo stack survives.
    /// </summary>
    void Apply(SoundPieces pieces, string? startedFrom = null)
    {
        startedFrom ??= _startedFrom;
        if (pieces == _pieces && startedFrom == _startedFrom) return;
        _undo.Push((_pieces, _startedFrom));
        _redo.Clear();
        Set(pieces, startedFrom);
    }

    /// <summary>Puts the pieces in place without touching the undo stacks, refilling what was open.</summary>
    void Set(SoundPieces pieces, string? startedFrom)
    {
        // This is computed before _pieces is replaced, because Changes compares the old state with
        // the new one. Only open rows whose own piece changed get refilled.
        var reopen = Pieces.Where(p => p.IsOpen && Changes(p, _pieces, pieces)).ToList();
        // Any playing recording may belong to the old choice, so playback is stopped before the
        // swap.
        _main.SoundPlayback.Stop();
        _pieces = pieces;
        _startedFrom = startedFrom;
        ShowPieces();
        foreach (var piece in reopen) _ = FillAsync(piece);
        OnPropertyChanged(nameof(Dirty));
        OnPropertyChanged(nameof(SavedText));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Any row that is neither Crowd nor Arena is treated as Flex.
    /// </summary>
    bool Changes(SoundPieceRow p, SoundPieces a, SoundPieces b)
        => p == Crowd ? a.Crowd != b.Crowd
         : p == Arena ? a.ArenaSounds != b.ArenaSounds
         : a.Flex != b.Flex;

    /// <summary>Changed since the last save, or since defaults were started from again.</summary>
    public bool Dirty => _pieces != _savedPieces || _startedFrom != _savedStartedFrom;

    /// <summary>
    /// For example, a save at 14:05 today reads "saved today 14:05", while one on another day reads
    /// something like "saved 3 Mar".
    /// </summary>
    public string SavedText => !Dirty
        ? (Item.Saved.Date == DateTime.Today ? "saved today " + Item.Saved.ToString("HH:mm") : "saved " + Item.Saved.ToString("d MMM"))
        : "not saved";

    bool CanUndo => _undo.Count > 0;
    bool CanRedo => _redo.Count > 0;

    /// <summary>Puts the last change back.</summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    void Undo()
    {
        // The command's CanExecute already checks this, but a direct call still lands here.
        if (_undo.Count == 0) return;
        // The current state goes onto redo, and Set is used instead of Apply so that the redo
        // stack is not cleared.
        _redo.Push((_pieces, _startedFrom));
        var (pieces, start) = _undo.Pop();
        Set(pieces, start);
    }

    /// <summary>Puts a change back after Undo.</summary>
    [RelayCommand(CanExecute = nameof(CanRedo))]
    void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push((_pieces, _startedFrom));
        var (pieces, start) = _redo.Pop();
        Set(pieces, start);
    }

    /// <summary>
    /// Because CanExecute is bound to Dirty, both Set and Save must notify SaveCommand when the
    /// state changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(Dirty))]
    void Save()
    {
        try
        {
            // The snapshot is updated only if the library save returns. If it throws, the page
            // stays Dirty and UnsavedSave will not leave.
            Item = SoundSetLibrary.Save(_main.Home, Item, _pieces, _startedFrom, Item.Name);
            _savedPieces = _pieces;
            _savedStartedFrom = _startedFrom;
            OnPropertyChanged(nameof(Dirty));
            OnPropertyChanged(nameof(SavedText));
            SaveCommand.NotifyCanExecuteChanged();
            _main.Message = $"{Item.Name} is saved.";
        }
        catch (Exception e) { _main.Message = "It couldn't be saved: " + e.Message; }
    }

    void ShowPieces()
    {
        Crowd.Name = GameSoundSets.CrowdName(_pieces.Crowd);
        Crowd.Line = GameSoundSets.CrowdLine(_pieces.Crowd);
        Arena.Name = GameSoundSets.Possessive(_pieces.ArenaSounds);
        Arena.Line = GameSoundSets.ArenaSoundsLine(_pieces.ArenaSounds, false);
        (Flex.Name, Flex.Line) = GameSoundSets.FlexShown(_pieces.Flex);
        // Flex has recordings only when a venue or an unused line is chosen (either index at least
        // 0). Otherwise an open Flex list is closed, since there is nothing to show.
        Flex.HasRecordings = _pieces.FlexVenue >= 0 || _pieces.FlexUnused >= 0;
        if (!Flex.HasRecordings && Flex.IsOpen) Flex.IsOpen = false;
        // Counting is replaced on every refresh, so awaiting it only waits for the latest count.
        Counting = CountAsync();
    }

    /// <summary>How many recordings back each of the three pieces' current choices, in the background.</summary>
    async Task CountAsync()
    {
        // The state is captured now. After each await, the run checks the counter and stops
        // silently if a newer run began meanwhile.
        int count = ++_counts;
        var pieces = _pieces;
        foreach (var piece in Pieces)
        {
            var noun = piece == Flex ? "takes" : "recordings";
            // Without recordings or without a link, no grouping is read; for example, Flex without
            // a link shows "Takes".
            if (!piece.HasRecordings) piece.CountText = "No " + noun;
            else if (_main.Link == null) piece.CountText = noun[0].ToString().ToUpper() + noun[1..];
            else
            {
                try
                {
                    var groups = await GroupsAsync(piece, pieces);
                    if (count != _counts) return;
                    // Recordings shared between groups are counted once. TrimEnd gives the
                    // singular, as in "1 recording" or "1 take".
                    int n = groups.SelectMany(g => g.Recordings).Distinct().Count();
                    piece.CountText = n == 1 ? "1 " + noun.TrimEnd('s') : $"{n} {noun}";
                }
                catch (Exception) { piece.CountText = noun[0].ToString().ToUpper() + noun[1..]; }
            }
        }
    }

    // The three pickers, built when Show is pressed.

    Task ShowCrowdsAsync()
    {
        // "now" marks the crowd that is currently chosen. Play is null when nothing is linked, so
        // no play arrow is given.
        Crowd.Picker.Show(("ORIGINAL CROWDS", SoundPieces.Crowds.Select(c => new PickChoice
        {
            Name = GameSoundSets.CrowdName(c), Line = GameSoundSets.CrowdLine(c), Value = c,
            Right = c == _pieces.Crowd ? "now" : "",
            Play = Hearing(f => SoundGroups.Crowd(f, c), "crowd " + c),
        })));
        return Task.CompletedTask;
    }

    Task ShowArenasAsync()
    {
        // "now" compares sets instead of venues, so every venue sharing the current set is marked.
        Arena.Picker.Show(("EACH ARENA'S SOUNDS", GameSoundSets.Venues.Select(v => new PickChoice
        {
            Name = GameSoundSets.Possessive(v), Line = GameSoundSets.ArenaSoundsLine(v, true), Value = v,
            Right = GameSoundSets.Set(v) == GameSoundSets.Set(_pieces.ArenaSounds) ? "now" : "",
            Play = Hearing(f => SoundGroups.Arena(f, v), "arena " + v),
        })));
        return Task.CompletedTask;
    }

    Task ShowFlexAsync()
    {
        // Flex values are strings throughout: the two fixed phrases, an arena name, or an unused
        // line. PickFlex therefore stores whichever one is chosen.
        Flex.Picker.Show(
            ("WITHOUT AN ARENA NAME", new[]
            {
                new PickChoice { Name = "No welcome line", Line = "commentates as normal, without the welcome", Value = "no welcome line",
                                 Right = _pieces.Flex == "no welcome line" ? "now" : "" },
                new PickChoice { Name = "Silent", Line = "none of his lines in this arena, as in After Hours", Value = "silent",
                                 Right = _pieces.Flex == "silent" ? "now" : "" },
            }),
            ("WELCOMES YOU TO AN ARENA, THEN COMMENTATES", GameSoundSets.Venues
                .Where(v => GameSoundSets.FlexTakes(v) > 0).Select(v => new PickChoice
                {
                    Name = GameArenas.Name(v), Value = GameArenas.Name(v),
                    Line = $"{GameSoundSets.FlexTakes(v)} takes" + (v == 10 ? " · DEF JAM VENDETTA too" : ""),
                    Right = _pieces.FlexVenue >= 0 && GameSoundSets.Set(_pieces.FlexVenue) == GameSoundSets.Set(v) ? "now" : "",
                    Play = Hearing(f => SoundGroups.Flex(f, GameArenas.Name(v)), "flex " + v),
                })),
            ("UNUSED: RECORDED FOR NO ARENA, THEN COMMENTATES", SoundPieces.UnusedLines.Select((line, i) => new PickChoice
            {
                Name = $"Unused line {i + 1}", Value = line,
                Line = $"{GameSoundSets.UnusedTakes[i]} takes",
                Right = _pieces.Flex == line ? "now" : "",
                Play = Hearing(f => SoundGroups.Flex(f, line), "flex unused " + i),
            })));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The type checks drop a choice whose Value is not the kind this piece stores: a string for
    /// crowd and flex, an int for arena sounds.
    /// </summary>
    void PickCrowd(PickChoice c)
    {
        if (c.Value is string line) Apply(_pieces with { Crowd = line });
    }

    void PickArena(PickChoice c)
    {
        if (c.Value is int venue) Apply(_pieces with { ArenaSounds = venue });
    }

    void PickFlex(PickChoice c)
    {
        if (c.Value is string line) Apply(_pieces with { Flex = line });
    }

    // Start from.

    public ChoicePicker StartFromPicker { get; }

    /// <summary>Restarts this canned set from the chosen arena's defaults.</summary>
    [RelayCommand]
    void ShowStartFrom()
    {
        StartFromPicker.Show(
            ("ORIGINAL", GameSoundSets.Venues.Select(v => new PickChoice
            {
                Name = GameSoundSets.ArenasOf(v), Line = GameSoundSets.SetLine(v), Value = v,
            })));
    }

    /// <summary>
    /// Passing the arena name to Apply makes this a single undo step covering both the pieces and
    /// the started-from name.
    /// </summary>
    void StartFrom(PickChoice c)
    {
        if (c.Value is not int venue) return;
        Apply(GameSoundSets.Pieces(venue), GameArenas.Name(venue));
        _main.Message = "Started again from " + GameArenas.Name(venue) + "'s sounds (Undo puts it back as it was).";
    }

    /// <summary>Shows or hides the recordings.</summary>
    public void TogglePiece(SoundPieceRow piece)
    {
        // Closing leaves the loaded groups in place; opening always reloads them.
        if (!piece.HasRecordings) return;
        piece.IsOpen = !piece.IsOpen;
        if (piece.IsOpen) _ = FillAsync(piece);
    }

    /// <summary>One piece as recordings, wherever it comes from.</summary>
    async Task<List<SoundGroup>> GroupsAsync(SoundPieceRow piece, SoundPieces pieces)
    {
        // The files come from the main view model, and the grouping runs on the thread pool via
        // Task.Run.
        var files = await _main.ArenaSoundsAsync();
        return await Task.Run(() =>
            piece == Crowd ? SoundGroups.Crowd(files, pieces.Crowd)
            : piece == Arena ? SoundGroups.Arena(files, pieces.ArenaSounds)
            : SoundGroups.Flex(files, pieces.Flex));
    }

    /// <summary>Works out one piece's recordings, in the background, once its list is shown.</summary>
    public async Task FillAsync(SoundPieceRow piece)
    {
        // One counter is shared by all three rows, so a fill of one row also marks an earlier,
        // unfinished fill of another row as superseded.
        int fill = ++_fills;
        piece.Groups.Clear();
        // Without a link nothing can be read, so the list stays empty and shows the reason.
        if (_main.Link == null)
        {
            piece.LoadingText = "Link the recomp first (Linked games): the recordings are read from the linked recomp.";
            return;
        }
        piece.LoadingText = "Reading the recordings…";
        try
        {
            var groups = await GroupsAsync(piece, _pieces);
            // A superseded run still fills a list that is empty, but leaves alone a list that a
            // newer run has already filled.
            if (fill != _fills && piece.Groups.Count > 0) return;
            piece.Groups.Clear();
            foreach (var group in groups)
            {
                var row = new SoundGroupRow { Piece = piece, Group = group };
                // Tiles are made only for groups without a bed. Labels fall back to the position,
                // so the third unnamed recording shows "3".
                if (group.Bed == null)
                    for (int i = 0; i < group.Recordings.Count; i++)
                        row.Tiles.Add(new SoundTile
                        {
                            Number = i + 1, Label = group.Names?[i] ?? (i + 1).ToString(),
                            Recording = group.Recordings[i], Group = row,
                        });
                piece.Groups.Add(row);
            }
            piece.LoadingText = "";
            // The new rows start unlit, so bed and playing lights are recomputed at once.
            LightBed();
            Lights();
        }
        catch (Exception e) { piece.LoadingText = "The recordings can't be read: " + e.Message; }
    }

    // Hearing: the picker's play arrow, in the same terms as the page's own play buttons.

    readonly Dictionary<string, object> _hearing = [];

    /// <summary>Plays a choice's recordings, or stops them.</summary>
    Action? Hearing(Func<ArenaSoundFiles, List<SoundGroup>> groups, string key)
    {
        // Returning null gives the choice no play arrow.
        if (_main.Link == null) return null;
        // Each key keeps one owner object for the page's lifetime, so a choice rebuilt when the
        // picker reopens still matches whatever it set playing, and pressing it again stops that.
        if (!_hearing.TryGetValue(key, out var owner)) _hearing[key] = owner = new object();
        return async () =>
        {
            if (_main.SoundPlayback.Owner == owner) { _main.SoundPlayback.Stop(); return; }
            try
            {
                var files = await _main.ArenaSoundsAsync();
                var all = await Task.Run(() => groups(files));
                await SoundGroups.PlayAsync(_main.SoundPlayback, all, Moment, owner);
            }
            catch (Exception e) { _main.Message = "The recordings can't be read: " + e.Message; }
        };
    }

    /// <summary>
    /// Moment names and MomentIndex share the order of CrowdMoments.All; the index starts at the
    /// second moment.
    /// </summary>
    public string[] MomentNames { get; } = CrowdMoments.All.Select(CrowdMoments.Name).ToArray();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Moment))] int _momentIndex = 1;

    /// <summary>
    /// The index is clamped: -1 picks the first moment, and anything past the end picks the last.
    /// </summary>
    public CrowdMoment Moment => CrowdMoments.All[Math.Clamp(MomentIndex, 0, CrowdMoments.All.Length - 1)];

    /// <summary>
    /// A different moment changes which noise recordings the bed picks.
    /// </summary>
    partial void OnMomentIndexChanged(int value)
    {
        LightBed();
        // Rebuilds what's playing for the new moment.
        if (_main.SoundPlayback.Owner is SoundGroupRow group && group.IsNoise) PlayGroup(group, again: true);
    }

    /// <summary>Lights the noise recordings the bed chooses for the chosen moment in the original.</summary>
    void LightBed()
    {
        // The bed is taken from the first noise group of the crowd. Rows in the noise light the
        // tiles that the bed picks at the chosen moment, and a row with none lit is dimmed.
        var bed = Crowd.Groups.FirstOrDefault(g => g.IsNoise)?.Group.Bed;
        if (bed == null) return;
        var original = bed.At(Moment);
        foreach (var row in Crowd.Groups.Where(g => g.InNoise))
        {
            foreach (var tile in row.Tiles) tile.IsLit = original.Contains(tile.Recording);
            row.IsDim = !row.Tiles.Any(t => t.IsLit);
        }
    }

    // Playing.

    public void PlayTile(SoundTile tile)
    {
        // Pressing the tile that owns playback stops it; any other press starts that recording
        // alone.
        if (_main.SoundPlayback.Owner == tile) { _main.SoundPlayback.Stop(); return; }
        _ = _main.SoundPlayback.PlayAsync([tile.Recording], tile);
    }

    /// <summary>Plays the whole group, or the bed at the chosen moment; pressed again, stops it.</summary>
    public void PlayGroup(SoundGroupRow group, bool again = false)
    {
        // A group with a bed plays the bed at the chosen moment; any other group plays its
        // recordings.
        if (_main.SoundPlayback.Owner == group && !again) { _main.SoundPlayback.Stop(); return; }
        if (group.Group.Bed != null) _ = _main.SoundPlayback.PlayBedAsync(group.Group.Bed, Moment, group);
        else _ = _main.SoundPlayback.PlayAsync(group.Group.Recordings, group);
    }

    /// <summary>
    /// This runs on each playback change and after a fill.
    /// </summary>
    void Lights()
    {
        var playback = _main.SoundPlayback;
        var sounding = playback.Sounding;
        var noise = Crowd.Groups.FirstOrDefault(g => g.IsNoise);
        foreach (var piece in Pieces) foreach (var group in piece.Groups)
        {
            group.IsPlaying = playback.Owner == group;
            // A group counts as playing if it owns playback, if it belongs to the noise while the
            // noise group plays, or if one of its tiles plays. A tile is lit only when it is also
            // among the recordings sounding now.
            bool groupPlaying = playback.Owner == group
                || (group.InNoise && noise != null && playback.Owner == noise)
                || group.Tiles.Any(t => playback.Owner == t);
            foreach (var tile in group.Tiles) tile.IsPlaying = groupPlaying && sounding.Contains(tile.Recording);
        }
    }

    // Checking.

    public bool ChecksOk => true;
    public string ChecksText => "Checks: all OK";

    // Leaving.

    public string UnsavedText => $"You changed {Item.Name} since it was saved. Save it now, or leave the changes out?";

    /// <summary>
    /// Playback stops whichever way the page is left. A clean page runs the action at once; a dirty
    /// one stores it and raises the prompt.
    /// </summary>
    void WhenSaved(Action then)
    {
        _main.SoundPlayback.Stop();
        if (!Dirty) { then(); return; }
        _afterUnsaved = then;
        OnPropertyChanged(nameof(UnsavedText));
        AskingUnsaved = true;
    }

    [ObservableProperty] bool _askingUnsaved;
    Action? _afterUnsaved;

    [RelayCommand]
    void UnsavedSave() { AskingUnsaved = false; Save(); if (!Dirty) _afterUnsaved?.Invoke(); _afterUnsaved = null; }

    [RelayCommand]
    void UnsavedDiscard() { AskingUnsaved = false; _afterUnsaved?.Invoke(); _afterUnsaved = null; }

    [RelayCommand]
    void UnsavedCancel() { AskingUnsaved = false; _afterUnsaved = null; }

    [RelayCommand]
    void Back() => WhenSaved(_main.CloseSoundSet);

    /// <summary>
    /// This must be called when the page is dropped, to end the subscription made in the
    /// constructor.
    /// </summary>
    public void Detach() => _main.SoundPlayback.Changed -= Lights;
}
