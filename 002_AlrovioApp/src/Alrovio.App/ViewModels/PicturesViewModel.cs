using System.Collections.ObjectModel;
using System.IO;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The pictures screen. It shows the tool's own pictures of one kind beside
/// the game's, and adds, replaces, copies, renames and deletes the tool's
/// files.
/// </summary>
public partial class PicturesViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    /// <summary>
    /// The pictures the list is built from, before the search narrows it.
    /// </summary>
    private readonly List<PictureRow> _allRows = new();

    /// <summary>
    /// The three buttons at the top: what kind of picture this screen is about.
    /// </summary>
    public PictureKind[] Kinds { get; }

    public PicturesViewModel(MainViewModel main, bool stages = false)
    {
        _main = main;
        Stages = stages;
        Kinds = stages
            ? [PictureKind.StagePicture, PictureKind.StageThumbnail, PictureKind.StageName]
            : [PictureKind.Render, PictureKind.Icon, PictureKind.Logo];
    }

    /// <summary>
    /// This is the stages screen: it shows three other kinds of picture.
    /// </summary>
    public bool Stages { get; }

    public string Title => Stages ? "Stage pictures" : "Pictures";

    /// <summary>
    /// KindIndex is clamped, so a value outside the three kinds still names one. For example, -1
    /// gives the first.
    /// </summary>
    public PictureKind Kind => Kinds[Math.Clamp(KindIndex, 0, Kinds.Length - 1)];

    public string SizeLine => PictureLibrary.SizeLine(Kind);

    /// <summary>
    /// What the list of the current kind says when it is empty.
    /// </summary>
    public string EmptyText => "No " + PictureLibrary.Words(Kind) + "s yet";

    [ObservableProperty] private int _kindIndex;

    /// <summary>
    /// The game's pictures for the kind that is showing, read out of the image.
    /// Null while the long read is still going, which is what the list waits on.
    /// </summary>
    private IReadOnlyList<GameAttire>? _gameRead;

    /// <summary>
    /// Which read this is, so that an answer that arrives late, after this kind
    /// has been changed again, does not show the wrong kind's rows.
    /// </summary>
    private int _gameLoads;

    /// <summary>
    /// The tool's own pictures of the current kind, as the search leaves them.
    /// </summary>
    public ObservableCollection<PictureRow> Rows { get; } = new();

    /// <summary>
    /// Fills the three lists for the current kind, keeping the selection when
    /// the same screen is shown again.
    /// </summary>
    /// <param name="pick">
    /// Names the picture to select after a change this screen made to the files
    /// itself: what was just added, made, or renamed. Deleting names nothing,
    /// because there is nothing of it left to select.
    /// </param>
    public void Reload(string? pick = null)
    {
        // A picture this screen just made or renamed wins over whatever was selected before.
        var keep = pick ?? Selected?.Item.File;
        // Asking for a list is not being asked to look at a picture in the
        // game's file.
        var keepGame = pick == null ? SelectedGame?.Key : null;

        var attires = Stages
            ? new List<RosterWrestler>()
            : RosterLibrary.List(_main.Home);
        var arenas = Stages
            ? ArenaLibrary.List(_main.Home)
            : new List<ArenaItem>();

        _allRows.Clear();
        foreach (var item in PictureLibrary.List(_main.Home, Kind))
        {
            string? from;
            if (Stages)
            {
                var used = arenas
                    .FirstOrDefault(a => a.From != null && a.Parts.Uses(item.Key));
                // The first downloaded arena that uses the picture gives the source tag. Arenas
                // without a source are passed over.
                from = used == null ? null : DownloadLibrary.Tag(used.From, used.Author);
            }
            else
            {
                // The first downloaded wrestler with any attire using this key, as render, icon or
                // logo, gives the source tag.
                var used = attires.FirstOrDefault(w => w.From != null && w.Attires
                    .Any(a => a.Render == item.Key || a.Icon == item.Key || a.Logo == item.Key));
                from = used == null ? null : DownloadLibrary.Tag(used.From, used.Author);
            }
            _allRows.Add(new PictureRow(
                item,
                PictureRow.Small(item.File, 160),
                Stages
                    ? ArenaLibrary.ArenasUsing(arenas, item.Key)
                    : RosterLibrary.WrestlersUsing(attires, a =>
                        a.Render == item.Key || a.Icon == item.Key || a.Logo == item.Key),
                from));
        }
        // Both selections are dropped before the rows are filtered. The rows are new objects, and
        // the custom pick is found again by its file path below.
        Selected = null;
        SelectedGame = null;
        Filter();
        // The first custom row is chosen only when no game row is to be kept. Otherwise it would
        // take the selection from the game row picked again later.
        Selected = Rows.FirstOrDefault(r => r.Item.File == keep) ??
                   (keepGame == null ? Rows.FirstOrDefault() : null);
        var kinds = Stages
            ? new[] { "Big pictures", "Thumbnails", "Name strips" }
            : new[] { "Renders", "Icons", "Logos" };
        // Kinds, the labels and Tabs each hold three entries in the same order. Each count lists
        // that kind's folder again.
        for (var i = 0; i < 3; i++)
        {
            Tabs[i].Label = kinds[i] + " · " +
                            PictureLibrary.List(_main.Home, Kinds[i]).Count;
        }
        // The empty-state text follows the selected kind, which may have
        // changed while this screen was away.
        foreach (var name in new[]
                     { "HasRows", "IsEmpty", "SizeLine", "EmptyText",
                       "CustomHeading", "NoCustom", "ShowsCustomRows" })
        {
            OnPropertyChanged(name);
        }
        // This is not awaited. The custom rows show at once, and the ORIGINAL group fills in when
        // the read ends.
        ReloadGameAsync(keepGame);
    }

    /// <summary>
    /// Whether the tool has anything of its own for the current kind that the
    /// search leaves on the list.
    /// </summary>
    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// There is always something outside the tool now — the game's own
    /// pictures — so the screen is never empty; empty kinds are covered by the
    /// line above instead.
    /// </summary>
    public bool IsEmpty => false;

    /// <summary>
    /// A name reduced to letters and digits with every capital made small, so
    /// that what is typed does not have to keep the same capitals as what it
    /// is looking for.
    /// </summary>
    private static string Letters(string s) =>
        new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Narrows both lists to what the search box asks for. The selection is
    /// kept when the picture in it is still on the list.
    /// </summary>
    private void Filter()
    {
        // An example: "Big-Show 2" becomes "bigshow2". A search of only spaces or signs leaves
        // nothing, and then every row shows.
        var wanted = Letters(Search);
        var selected = Selected;
        Rows.Clear();
        foreach (var row in _allRows.Where(r =>
                     wanted.Length == 0 || Letters(r.Name).Contains(wanted)))
        {
            Rows.Add(row);
        }
        GameRows.Clear();
        foreach (var row in _allGame.Where(r =>
                     wanted.Length == 0 || Letters(r.SearchText).Contains(wanted)))
        {
            GameRows.Add(row);
        }
        // The selection is put back only if that same row survived the filter.
        if (selected != null && Rows.Contains(selected))
        {
            Selected = selected;
        }
        foreach (var name in new[]
                     { "HasRows", "CustomHeading", "GameHeading", "NoCustom",
                       "ShowsCustomRows", "ShowsGameRows" })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// The list is always split into the tool's own pictures and the game's,
    /// each a group with its arrow.
    /// </summary>
    public bool HasGroups => true;

    [RelayCommand]
    private void ToggleCustom() => CustomOpen = !CustomOpen;

    [RelayCommand]
    private void ToggleGame() => GameOpen = !GameOpen;

    public string CustomArrow => CustomOpen ? "▾" : "▸";

    public string GameArrow => GameOpen ? "▾" : "▸";

    public string CustomHeading => $"CUSTOM · {Rows.Count}";

    /// <summary>
    /// The count is shown only once the game has been read, so the heading never counts an empty
    /// list that is still loading.
    /// </summary>
    public string GameHeading => _main.Link != null && _gameRead != null
        ? $"ORIGINAL · {GameRows.Count}"
        : "ORIGINAL";

    /// <summary>
    /// "Nothing yet" is shown only when the kind truly has no files, not when the search hides them
    /// all.
    /// </summary>
    public bool NoCustom => HasGroups && CustomOpen && _allRows.Count == 0 && Search.Length == 0;

    public bool ShowsCustomRows => CustomOpen && Rows.Count > 0;

    public bool ShowsGameRows => HasGroups && GameOpen && GameRows.Count > 0;

    public bool ShowsGameNotLinked => HasGroups && GameOpen && _main.Link == null;

    public bool ShowsGameReading => HasGroups && GameOpen && _main.Link != null && _gameRead == null;

    /// <summary>
    /// The picture a shot is pointed at after the list is built, found among
    /// the game's rows by its name.
    /// </summary>
    public string? ShotPick { get; set; }

    /// <summary>
    /// Where that picture's file is copied once it is found.
    /// </summary>
    public string? ShotSave { get; set; }

    /// <summary>
    /// Reads the game's pictures for the kind that is showing and fills the
    /// ORIGINAL group of the list with them.
    /// </summary>
    /// <param name="keepKey">
    /// A game picture's key — a part's index, a stage's number, an arena's
    /// name — to keep the selection on, when the list is being built again
    /// rather than a kind being chosen.
    /// </param>
    private async Task ReloadGameAsync(string? keepKey)
    {
        // Each read takes a new number. A read whose number no longer matches _gameLoads when it
        // comes back, or between thumbnails, has been overtaken by a later call and stops without
        // touching the list.
        var g = ++_gameLoads;
        // The kind is taken before the await. The rows are built for the kind that was asked for,
        // even if KindIndex moves during the read; the number check then drops that answer.
        var kind = AttirePictures.Of(Kind);
        var shown = Kind;
        // The old kind's game rows are cleared and filtered away at once. With _gameRead null, the
        // ORIGINAL group shows its reading state until the answer comes.
        _allGame.Clear();
        _gameRead = null;
        Filter();
        OnPropertyChanged(nameof(ShowsGameNotLinked));
        OnPropertyChanged(nameof(ShowsGameReading));
        var read = await _main.TryGameAttiresAsync();
        // A null read leaves the group empty and _gameRead null.
        if (read == null || g != _gameLoads)
        {
            return;
        }
        _gameRead = read;
        var (tw, th) = PictureRow.TileSize(shown);
        var (w, h) = PictureLibrary.GameSize(shown);
        // What is given a Thumb read now is filled in while the rest of the
        // list shows — all of those left, then each one the list is waiting on
        // afterwards.
        if (Stages)
        {
            foreach (var stage in GameArenas.PlaceOrder)
            {
                _allGame.Add(new GamePictureRow
                {
                    Stage = stage,
                    Kind = kind,
                    Name = GameArenas.Name(stage),
                    SizeText = $"{w} × {h}",
                    TileWidth = tw,
                    ThumbHeight = th,
                    Line = "",
                    Thumb = _main.GamePictureNow(kind, stage),
                });
            }
            // The standard arenas, each drawn from its own picture file.
            foreach (var arena in StandardArenas.Names())
            {
                // An arena with no file for this kind of picture gets no row.
                var file = StandardArenas.PictureFile(arena, shown);
                if (file == null)
                {
                    continue;
                }
                _allGame.Add(new GamePictureRow
                {
                    StandardFile = file,
                    Kind = kind,
                    Name = arena,
                    SizeText = PictureLibrary.Size(file) is var size && size != null
                        ? $"{size.Value.width} × {size.Value.height}"
                        : $"{w} × {h}",
                    TileWidth = tw,
                    ThumbHeight = th,
                    Line = "",
                    Thumb = PictureRow.Small(file, 240),
                });
            }
        }
        // One row for each row of the game's table, or for each logo; the
        // stages screen has none of these.
        var missing = Stages ? (IEnumerable<GameAttire>)[] : read
            .Where(a => kind != SelectPictureKind.Logo || a.Logo >= 0)
            .GroupBy(kind == SelectPictureKind.Logo ? (Func<GameAttire, int>)(a => a.Logo) : a => a.Row)
            .Select(g => g.First());
        foreach (var attire in missing)
        {
            _allGame.Add(new GamePictureRow
            {
                Attire = attire,
                Kind = kind,
                Name = InProgress(kind, attire) ? "IN PROGRESS" : attire.Name,
                SizeText = $"{w} × {h}",
                TileWidth = tw,
                ThumbHeight = th,
                Line = attire.Of == 1 || kind == SelectPictureKind.Logo ||
                       InProgress(kind, attire)
                    ? ""
                    : $"Attire {attire.Attire}",
                Thumb = _main.GamePictureNow(kind, attire),
            });
        }
        // The slots no attire uses come after, so there is something to look
        // at for every render and icon the game keeps.
        if (!Stages && kind is SelectPictureKind.Render or SelectPictureKind.Icon)
        {
            // The spare loop counts slots from 0. For renders n runs 0 to 60, and for icons 0 to
            // 63. Slots already shown for an attire are skipped, so no number appears twice.
            var used = missing.Select(a => MainViewModel.GamePictureNumber(kind, a)).ToHashSet();
            var spare = kind == SelectPictureKind.Render ? 61 : 64;
            for (var n = 0; n < spare; n++)
            {
                if (used.Contains(n))
                {
                    continue;
                }
                _allGame.Add(new GamePictureRow
                {
                    Spare = n,
                    Kind = kind,
                    Name = SpareName(kind, n),
                    SizeText = $"{w} × {h}",
                    TileWidth = tw,
                    ThumbHeight = th,
                    Line = "",
                    Thumb = _main.GamePictureNow(kind, n),
                });
            }
        }
        // The new rows go through the search box before they appear in GameRows.
        Filter();
        OnPropertyChanged(nameof(ShowsGameReading));
        // A shot is pointed at one of these after all of them are built: the
        // picture is selected, and saved where the shot asked for it.
        var wanted = ShotPick;
        // The shot's name is matched like a search: letters and digits only, ignoring case, and
        // the first game row containing it wins. This comes before keeping the old selection, and
        // the file is saved only when ShotSave names somewhere.
        if (wanted is { Length: > 0 } &&
            GameRows.FirstOrDefault(r => Letters(r.SearchText).Contains(Letters(wanted))) is { } picked)
        {
            SelectedGame = picked;
            if (ShotSave is { Length: > 0 } save)
            {
                await SaveGameAsync(save);
            }
        }
        else if (keepKey != null &&
                 GameRows.FirstOrDefault(r => r.Key == keepKey) is { } kept)
        {
            SelectedGame = kept;
        }
        else if (Selected == null && GameRows.Count > 0 && _allRows.Count == 0)
        {
            // Nothing of the tool's own anywhere for the kind that is showing,
            // so the first of the game's pictures is selected, when nothing
            // else chose one first.
            SelectedGame = GameRows[0];
        }
        // Every row still without a drawing gets one; the ones that already
        // have theirs are skipped.
        foreach (var row in _allGame.ToList())
        {
            if (g != _gameLoads)
            {
                return;
            }
            // A standard one's image is its own file, already read.
            if (row.StandardFile == null && row.Thumb == null)
            {
                var thumb = await _main.GamePictureAsync(kind, row.Number);
                row.Thumb = thumb;
                // The selection can change during the await. The enlarged picture is only set when
                // this row is still the one selected.
                if (ReferenceEquals(row, SelectedGame))
                {
                    Big = thumb;
                }
            }
            else if (ReferenceEquals(row, SelectedGame))
            {
                Big = row.Thumb;
            }
        }
    }

    public bool HasGameSelected => SelectedGame != null;

    /// <summary>
    /// Reads the drawing of a game row that had none yet, and shows it enlarged
    /// if the row is still the one selected.
    /// </summary>
    private async Task ShowBigLaterAsync(GamePictureRow row)
    {
        // The main loop may have filled this row's thumbnail meanwhile. That one is kept, and the
        // enlarged picture still changes only if the row is still selected.
        var big = await _main.GamePictureAsync(row.Kind, row.Number);
        row.Thumb ??= big;
        if (ReferenceEquals(SelectedGame, row))
        {
            Big = big;
        }
    }

    /// <summary>
    /// The name a spare slot of the game is shown under: a few of them are
    /// the game's own pictures, the rest are unused.
    /// </summary>
    private static string SpareName(SelectPictureKind kind, int n) =>
        (kind, n) switch
        {
            (_, 53) => "ANGEL",
            (SelectPictureKind.Render, 59) => "CHARACTER VIEWER",
            (SelectPictureKind.Render, 60) => "IN PROGRESS",
            (SelectPictureKind.Icon, >= 59 and <= 62) => ((char)('A' + n - 59)).ToString(),
            (SelectPictureKind.Icon, 63) => "IN PROGRESS",
            _ => $"UNUSED {n}",
        };

    /// <summary>
    /// Whether an attire's picture of this kind is the game's in-progress one.
    /// Per kind, because a wrestler in the middle of being made can have
    /// either one ready already.
    /// </summary>
    private static bool InProgress(SelectPictureKind kind, GameAttire a) =>
        kind == SelectPictureKind.Render && a.Render == 60 ||
        kind == SelectPictureKind.Icon && a.Icon == 63;

    /// <summary>
    /// Whether a wrestler's attire uses the picture a game row is showing.
    /// </summary>
    private static bool UsesGame(AttireParts a, GamePictureRow row)
    {
        // Only spare rows have a Spare of zero or more. Every other row is expected to carry a
        // negative one.
        if (row.Spare >= 0)
        {
            // A spare slot belongs to no wrestler.
            return false;
        }
        var slot = row.Kind switch
        {
            SelectPictureKind.Render => a.Render,
            SelectPictureKind.Icon => a.Icon,
            _ => a.Logo,
        };
        // A logo slot is matched through the wrestler its pick parses to. Renders and icons
        // compare the slot with the row's key directly.
        return row.Kind == SelectPictureKind.Logo
            ? GamePick.Parse(slot)?.Wrestler == row.Name
            : slot == row.Key;
    }

    /// <summary>
    /// Where the picture a game row showed was saved to, once that has
    /// happened; set by SaveGameAsync and cleared when another row is chosen,
    /// so the screen says where the last one went and nothing about it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSaved), nameof(SavedLine))] private string _saved = "";

    public bool HasSaved => Saved.Length > 0;

    public string SavedLine => "Saved as " + Path.GetFileName(Saved);

    /// <summary>
    /// Copies the picture a game row shows to a file the box asked for, read
    /// out of the image where the file has only its texels, encoded as PNG.
    /// </summary>
    public async Task SaveGameAsync(string path)
    {
        if (SelectedGame is not { } row)
        {
            return;
        }
        try
        {
            // The order is the arena's own file, then a file the tool keeps for that slot, and
            // only then texels read out of the game and written as PNG.
            if (row.StandardFile is { } standard)
            {
                // An existing file at the chosen path is overwritten.
                File.Copy(standard, path, overwrite: true);
                // Saved is set only if this row is still selected, because the selection can move
                // during a save.
                if (ReferenceEquals(SelectedGame, row))
                {
                    Saved = path;
                }
                _main.Message = Path.GetFileName(path) + " is saved.";
                return;
            }
            if (MainViewModel.StandardFile(row.Kind, row.Number) is { } standardScaled)
            {
                // A picture the tool keeps a file of is copied as it is.
                File.Copy(standardScaled, path, overwrite: true);
                if (ReferenceEquals(SelectedGame, row))
                {
                    Saved = path;
                }
                _main.Message = Path.GetFileName(path) + " is saved.";
                return;
            }
            var texels = await _main.GameTexelsAsync(row.Kind, row.Number);
            if (texels is null)
            {
                _main.Message = "The picture couldn't be read from the game.";
                return;
            }
            var (pixels, w, h) = texels.Value;
            PngFile.Write(path, pixels, w, h);
            if (ReferenceEquals(SelectedGame, row))
            {
                Saved = path;
            }
            _main.Message = Path.GetFileName(path) + " is saved.";
        }
        catch (Exception ex)
        {
            _main.Message = "It couldn't be saved: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenSavedFolder()
    {
        if (Saved.Length > 0 && Path.GetDirectoryName(Saved) is { } folder)
        {
            MainViewModel.OpenFolder(folder);
        }
    }

    /// <summary>
    /// What the last addition or replacement had to say about the files it
    /// was given, until it is closed or another kind is chosen: the line under
    /// the three buttons that says so, without a dialog to close.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasAdded))] private string _added = "";

    /// <summary>
    /// Runs the main window's command for showing the linked game.
    /// </summary>
    [RelayCommand]
    private void ShowLinked() => _main.ShowLinkedCommand.Execute(null);

    public bool HasAdded => Added.Length > 0;

    [RelayCommand]
    private void CloseAdded() => Added = "";

    public bool HasSelected => Selected != null;

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void OpenFolder()
    {
        if (Selected is { } picture)
        {
            MainViewModel.OpenFolder(Path.GetDirectoryName(picture.Item.File)!);
        }
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Naming), nameof(NameTitle), nameof(NameConfirm))]
    private bool _duplicating;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Naming), nameof(NameTitle), nameof(NameConfirm),
        nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private bool _renaming;

    [ObservableProperty] private bool _deleteAsked;

    [ObservableProperty] private string _dialogError = "";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(NameProblem), nameof(HasNameProblem), nameof(CanName))]
    private string _dialogName = "";

    /// <summary>
    /// A new name is being typed in, for a copy or for a rename.
    /// </summary>
    public bool Naming => Duplicating || Renaming;

    public string NameTitle => Duplicating ? "Duplicate " + Selected?.Name
                                : Renaming ? "Rename " + Selected?.Name
                                : "";

    public string NameConfirm => Duplicating ? "Duplicate" : "Rename";

    /// <summary>
    /// Why the name being typed cannot be used, or nothing while it can.
    /// </summary>
    public string NameProblem => DialogName.Trim().Length == 0 || Selected == null
        ? ""
        : PictureLibrary.CheckName(_main.Home, Selected.Item.Kind, DialogName,
            Renaming ? Selected.Item : null) is { } reason
            ? reason
            : "";

    public bool HasNameProblem => NameProblem.Length > 0;

    public bool CanName => DialogName.Trim().Length > 0 && !HasNameProblem;

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDuplicate()
    {
        DialogName = Selected != null ? PictureLibrary.FreeName(_main.Home, Selected.Item) : "";
        DialogError = "";
        Duplicating = true;
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskRename()
    {
        DialogName = Selected?.Item.BareName ?? "";
        DialogError = "";
        Renaming = true;
    }

    [RelayCommand]
    private void CancelName()
    {
        Duplicating = false;
        Renaming = false;
    }

    [RelayCommand]
    private void ConfirmName()
    {
        // The command has no CanExecute, so a name that can't be used is refused here.
        if (Selected is not { } picture || !CanName)
        {
            return;
        }
        try
        {
            if (Duplicating)
            {
                var copy = PictureLibrary.Duplicate(_main.Home, picture.Item, DialogName);
                // The dialog closes before the reload. If Duplicate or Rename throws, it stays
                // open with the error shown.
                CancelName();
                Reload(copy.File);
                _main.Message = copy.Name + " is made, a copy of " + picture.Name + ".";
            }
            else
            {
                var named = PictureLibrary.Rename(_main.Home, picture.Item, DialogName);
                CancelName();
                Reload(named.File);
                _main.Message = "Renamed to " + named.Name + ".";
            }
        }
        catch (Exception ex)
        {
            DialogError = ex.Message;
        }
    }

    /// <summary>
    /// Add a picture
    /// </summary>
    /// <remarks>
    /// Every file handed to it is taken, not just the first. Files the kind
    /// has no way of reading are named in the message and left out, and what
    /// the files that are taken have to say is spelled out next to their name.
    /// </remarks>
    public void AddFiles(IEnumerable<string> paths)
    {
        // The last file that was added gets selected. When none was, Reload keeps the current
        // selection.
        string? last = null;
        var wrong = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                var why = PictureLibrary.Refused(Kind, path, "added");
                if (why != null)
                {
                    wrong.Add(why);
                    continue;
                }
                var item = PictureLibrary.Add(_main.Home, Kind, path);
                last = item.File;
                if (PictureLibrary.AddedText(item) is { } detail)
                {
                    wrong.Add(detail);
                }
            }
            catch (Exception ex)
            {
                // Each failure overwrites the message, so only the last one stays. Refusals and
                // details collect in Added instead.
                _main.Message = Path.GetFileName(path) + " couldn't be added: " + ex.Message;
            }
        }
        // Added is always set, so an empty run clears the previous line.
        Added = string.Join("\n", wrong);
        Reload(last);
    }

    /// <summary>
    /// Replaces the selected picture's file with another.
    /// </summary>
    public void ReplaceFile(string path)
    {
        if (Selected is not { } picture)
        {
            return;
        }
        try
        {
            var why = PictureLibrary.Refused(picture.Item.Kind, path, "used");
            if (why != null)
            {
                // A file this kind can't use is refused, with the reason on
                // the line under the buttons.
                Added = why;
                return;
            }
            PictureLibrary.Replace(picture.Item, path);
            // The reload comes first. The "is added." wording is then reused, with its end changed
            // to name the new file.
            Reload(picture.Item.File);
            Added = PictureLibrary.AddedText(picture.Item)
                ?.Replace(" is added.", " is replaced by " + Path.GetFileName(path) + ".") ?? "";
            _main.Message = picture.Name + " is replaced by " + Path.GetFileName(path) + ".";
        }
        catch (Exception ex)
        {
            _main.Message = "It couldn't be replaced: " + ex.Message;
        }
    }

    /// <summary>
    /// What the confirmation says about what will be left without what is
    /// being deleted.
    /// </summary>
    public string DeleteText
    {
        get
        {
            var row = Selected;
            // The singular wording is used only on the stages screen, with exactly one user.
            return row is { UsedByCount: > 0 } r
                ? Stages && r.UsedByCount == 1
                    ? r.UsedBy + " uses it: it is left with no " + PictureLibrary.Words(r.Item.Kind) + "."
                    : r.UsedBy + " use it: they are left with no " + PictureLibrary.Words(r.Item.Kind) + "."
                : "Nothing uses it.";
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelected))]
    private void AskDelete()
    {
        // DeleteText depends on Selected and is not raised by it, so it is refreshed before the
        // question shows.
        OnPropertyChanged(nameof(DeleteText));
        DeleteAsked = true;
    }

    [RelayCommand]
    private void CancelDelete() => DeleteAsked = false;

    [RelayCommand]
    private void ConfirmDelete()
    {
        // The question closes first, even when nothing is selected or the delete fails.
        DeleteAsked = false;
        if (Selected is not { } picture)
        {
            return;
        }
        try
        {
            PictureLibrary.Delete(_main.Home, picture.Item);
            // No pick is given, so the selection falls back to the first row left.
            Reload();
            _main.Message = picture.Name + " is deleted from the tool.";
        }
        catch (Exception ex)
        {
            _main.Message = "It couldn't be deleted: " + ex.Message;
        }
    }

    /// <summary>
    /// Switching to another kind forgets which one was selected: the list it
    /// showed is not what the preview should keep pointing at.
    /// </summary>
    partial void OnKindIndexChanged(int value)
    {
        // An addition left over from the other kind is not what this one is
        // about, and fixing its complaint is looking at a different list too.
        Added = "";
        Reload();
    }

    partial void OnSearchChanged(string value) => Filter();

    partial void OnSelectedGameChanged(GamePictureRow? value)
    {
        // Saved is cleared on every change, including when the game row is unselected.
        Saved = "";
        if (value == null)
        {
            return;
        }
        // Clearing the custom selection here does not clear Big. OnSelectedChanged returns early
        // while a game row is selected.
        Selected = null;
        Big = value.Thumb;
        if (value.Thumb == null)
        {
            // This is not awaited. The enlarged picture appears when the read ends, if the row is
            // still selected.
            ShowBigLaterAsync(value);
        }
        UsedBy.Clear();
        if (value.IsArena)
        {
            UsedBy.Show([new UsedByGroup
            {
                What = "arena",
                Names = ArenaLibrary.List(_main.Home)
                    .Where(a => a.Parts.Stage(Kind) == value.Key)
                    .Select(a => a.Name)
                    .ToList(),
            }]);
            return;
        }
        UsedBy.Show([new UsedByGroup
        {
            What = "wrestler",
            Names = RosterLibrary.WrestlersUsing(_main.Home, a => UsesGame(a, value)),
        }]);
    }

    partial void OnSelectedChanged(PictureRow? value)
    {
        // The two selections never hold at once. Clearing the custom one while a game row is
        // chosen leaves that row's picture and users showing.
        if (value != null)
        {
            SelectedGame = null;
        }
        else if (SelectedGame != null)
        {
            return;
        }
        // The enlarged picture is read again from the file at a larger size than the list's
        // thumbnail.
        Big = value == null ? null : PictureRow.Small(value.Item.File, 600);
        UsedBy.Clear();
        if (value != null && Stages)
        {
            UsedBy.Show([new UsedByGroup
            {
                What = "arena",
                Names = ArenaLibrary.ArenasUsing(_main.Home, value.Item.Key),
            }]);
            return;
        }
        if (value != null)
        {
            UsedBy.Show([new UsedByGroup
            {
                What = "wrestler",
                Names = RosterLibrary.WrestlersUsing(_main.Home, a =>
                    a.Render == value.Item.Key || a.Icon == value.Item.Key || a.Logo == value.Item.Key),
            }]);
        }
    }

    partial void OnDialogNameChanged(string value) => DialogError = "";

    /// <summary>
    /// Every wrestler or arena that uses the picture being shown, by the same
    /// lookup every other screen makes. Recomputed whenever the selection
    /// changes.
    /// </summary>
    public UsedByList UsedBy { get; } = new();

    /// <summary>
    /// The search box above the list: only what is typed is shown. The rows
    /// themselves stay in _allRows, so clearing the box brings them back
    /// without a reload.
    /// </summary>
    [ObservableProperty] private string _search = "";

    [ObservableProperty] [NotifyCanExecuteChangedFor(
        nameof(AskDeleteCommand), nameof(OpenFolderCommand),
        nameof(AskDuplicateCommand), nameof(AskRenameCommand))]
    [NotifyPropertyChangedFor(nameof(HasSelected))]
    private PictureRow? _selected;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasGameSelected))]
    private GamePictureRow? _selectedGame;

    /// <summary>
    /// Whether the custom part of the list is open, and whether the ORIGINAL
    /// part is — the two collapse the way the lists on every other screen do.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(
        nameof(CustomArrow), nameof(NoCustom), nameof(ShowsCustomRows))]
    private bool _customOpen = true;

    [ObservableProperty] [NotifyPropertyChangedFor(
        nameof(GameArrow), nameof(ShowsGameRows), nameof(ShowsGameNotLinked), nameof(ShowsGameReading))]
    private bool _gameOpen = true;

    /// <summary>
    /// The game's own pictures for the kind being shown, as the search leaves
    /// them — there whether or not the tool has made anything of its own.
    /// </summary>
    public ObservableCollection<GamePictureRow> GameRows { get; } = new();

    private readonly List<GamePictureRow> _allGame = new();

    public PictureTab[] Tabs { get; } =
    [
        new(), new(), new(),
    ];

    /// <summary>
    /// The picture on the right enlarged: the drawing of whichever row is
    /// selected.
    /// </summary>
    [ObservableProperty] private Bitmap? _big;
}
