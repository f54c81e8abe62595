using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.ViewModels;

/// <summary>
/// Add a library wrestler to a project's roster: in place of a game
/// wrestler, or as a new slot.
/// </summary>
public partial class AddToProjectViewModel : ObservableObject
{
    MainViewModel _main;
    List<TakenSpot> _taken = [];
    RosterWrestler? _item;
    WrestlerFacts? _facts;

    // The copy that already carries this wrestler here, and the spot
    // it took (null when he wears his own).
    InstalledCopy? _own;
    /// <summary>
    /// Its Replaces is null when the copy puts the wrestler in a slot of his own.
    /// </summary>
    PlacedWrestler? _ownPlaced;
    /// <summary>
    /// While true, setting Project or IsReplace does not run StartAtPlace or Refresh.
    /// </summary>
    bool _quiet;

    public ObservableCollection<string> Projects { get; } = [];
    public ObservableCollection<SpotTile> Tiles { get; } = [];
    public ObservableCollection<DetailLine> Rows { get; } = [];     // attires when replacing
    public ObservableCollection<DetailLine> NewRows { get; } = [];  // attires when added as new
    public ObservableCollection<NewSlotRow> NewSlots { get; } = []; // the whole new list

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _newSlotsHeading = "";
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private bool _checksBad;
    [ObservableProperty] private string _checks = "";
    [ObservableProperty] private string _before = "";

    /// <summary>Whether the wrestler replaces a game wrestler, or is
    /// added as a new slot.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNew), nameof(ConfirmText))]
    private bool _isReplace = true;

    // Changing the project starts again where the wrestler already is.

    [ObservableProperty] private string? _project;
    /// <summary>
    /// Holds the game wrestler's Name as Game returns it, never the folder.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConfirmText), nameof(PickedHeading))]
    private string? _picked;
    [ObservableProperty] private bool _moveToNewSlot = true;
    [ObservableProperty] private bool _hasTaken;
    [ObservableProperty] private string _takenText = "";
    [ObservableProperty] private string _newSlotText = "";

    public AddToProjectViewModel(MainViewModel main)
    {
        _main = main;
    }

    partial void OnProjectChanged(string? value)
    {
        if (_quiet) return;
        StartAtPlace();
        Refresh();
    }

    partial void OnIsReplaceChanged(bool value)
    {
        if (!_quiet) Refresh();
    }

    /// <summary>The wrestler's name and the project's, uppercase, over
    /// the new-slot list.</summary>
    public string NewSlotHeading =>
        _item != null ? $"{_item.Name} IN {Project?.ToUpperInvariant()}" : "";

    public bool IsNew => !IsReplace;

    public bool HasProjects => Projects.Count > 0;

    public string PickedHeading =>
        Picked != null ? $"{Picked} IN {Project?.ToUpperInvariant()}, AFTER" : "";

    /// <summary>The confirm button's words for what is being done.</summary>
    public string ConfirmText
    {
        get
        {
            if (_item == null) return "";
            if (!IsReplace) return $"Add {_item.Name} as a new slot";
            return Picked != null ? $"Put {_item.Name} in place of {Picked}" : "Pick a wrestler";
        }
    }

    public async Task OpenAsync(RosterWrestler item)
    {
        _item = item;
        Title = $"Add {item.Name} to a project";
        Error = "";

        // Start from a clean choice, then check the wrestler up front:
        // what the game would leave out is said plainly.
        _quiet = true;
        Picked = null;
        IsReplace = true;
        _quiet = false;
        _main.RefreshProjects();
        Projects.Clear();
        foreach (var name in _main.ProjectNames) Projects.Add(name);
        OnPropertyChanged(nameof(HasProjects));
        OnPropertyChanged(nameof(ConfirmText));
        // The panel opens before the facts load. If they can't be read, the Error is shown and no
        // project is picked, so the panel stays empty.
        IsOpen = true;

        _facts = await _main.Wrestlers.LoadFactsAsync();
        if (_facts == null)
        {
            Error = "Original wrestlers can't be read: " + _main.Wrestlers.GameProblem;
            return;
        }
        await _main.TryGameAttiresAsync();

        // The checks are run once per opening, against the game's wrestler names. With 3 problems,
        // the first is shown followed by " (and 2 more)".
        var checks = RosterMod.Problems(_main.Home, item, _facts.Names);
        ChecksBad = checks.Count > 0;
        Checks = checks.Count == 0
            ? $"The game takes {item.Name} as it is."
            : "The game would leave the wrestler out until this is fixed: " + checks[0]
                + (checks.Count > 1 ? $" (and {checks.Count - 1} more)" : "");

        var first = _main.Project;
        // The project is set quietly because StartAtPlace and Refresh run next, once the facts are
        // loaded.
        _quiet = true;
        Project = first != null && Projects.Contains(first) ? first : Projects.FirstOrDefault();
        _quiet = false;
        StartAtPlace();
        Refresh();
    }

    /// <summary>Start where the wrestler already is: a copy's wrestler
    /// where he stands today (his own slot, or the spot he took), any
    /// other where he was made for. Replace is not offered when that
    /// is his own slot: he is already there.</summary>
    void StartAtPlace()
    {
        // was ends as "" (his own slot), null (nothing known) or a game wrestler's name or folder.
        _own = null;
        _ownPlaced = null;
        var was = (string?)null;
        if (_item != null
            && ProjectSaver.Find(_main.Link, Project) is { } project
            && RosterMod.IdOf(_item) is { } id
            && ProjectSaver.Copies(project).FirstOrDefault(c => c.Id == id) is { } own)
        {
            _own = own;
            _ownPlaced = ProjectPlaces.Of(own).FirstOrDefault();
            was = _ownPlaced != null ? _ownPlaced.Replaces ?? "" : null;
        }
        // MadeFor is read only when no copy in the project carries this wrestler. An empty MadeFor
        // also means his own slot.
        was ??= _item?.MadeFor;
        _quiet = true;
        // Only "" turns Replace off. null leaves Replace on with nothing picked.
        IsReplace = was != "";
        // The name goes through Game, so a folder or a different case becomes the game's Name. An
        // unknown name, or no facts yet, gives no pick.
        Picked = was is { Length: > 0 } && Game(was) is { } g ? g.Name : null;
        _quiet = false;
    }

    /// <summary>The wrestler's name as the game shows it: the short
    /// name the moveset is painted and announced with.</summary>
    string ShownName =>
        RosterLibrary.Profile(_main.Home, _item?.Attires[0].Profile)?.ShortName
        ?? _item?.Name ?? "";

    static string AttiresWords(int n) => n == 1 ? "1 attire" : $"{n} attires";

    /// <summary>The game wrestler with this name or folder, or null.</summary>
    (string Name, string Full, int Number, int Attires)? Game(string name)
    {
        if (_facts == null) return null;
        // Matches the name or the full name, ignoring case, after trimming. The default tuple has
        // a null Name, which is how "not found" is told apart.
        var target = name.Trim();
        (string Name, string Full, int Number, int Attires) place = _facts.Places.FirstOrDefault(w =>
            w.Item1.Equals(target, StringComparison.OrdinalIgnoreCase)
            || w.Item2.Equals(target, StringComparison.OrdinalIgnoreCase));
        return place.Name != null ? place : null;
    }

    void Refresh()
    {
        // Everything is cleared first, so a missing project or missing facts leave an empty panel,
        // not the last project's details.
        Tiles.Clear();
        Rows.Clear();
        NewRows.Clear();
        NewSlots.Clear();
        // Raised here because the heading depends on _item and Project, which have no notification
        // of their own for it.
        OnPropertyChanged(nameof(NewSlotHeading));
        HasTaken = false;
        Before = "";
        if (_item == null || _facts == null) return;
        if (ProjectSaver.Find(_main.Link, Project) is not { } project) return;

        var inProject = RosterMod.IdOf(_item);
        _taken = RosterMod.Taken(project, inProject);

        // Where the wrestler is now, if anywhere.
        if (_own != null)
            Before = $"{_item.Name} is in {project.Name} already ({ProjectPlaces.Words(project, _own)}): this replaces it.";
        else if (_item.MadeFor is { } before)
            Before = $"{_item.Name} was {ProjectPlaces.MadeForWords(before.Length > 0 ? before : null, false)}.";

        var own = _ownPlaced?.Replaces;    // from the copy's own place script
        // Set only when the own copy's placement names a game wrestler Game can find.
        var otherGameName = own != null && Game(own) is { } placed ? placed.Name : null;

        // A tile per game wrestler, by name: a dot per attire, saying
        // who wears it and whether this wrestler is there now.
        foreach (var (name, full, number, attires) in _facts.Places.OrderBy(w => w.Item1, StringComparer.OrdinalIgnoreCase))
        {
            // wears is filled only on the tile of the game wrestler this wrestler's own copy
            // replaces.
            var wears = otherGameName == name ? _ownPlaced!.Attires : (IReadOnlyList<int>)[];
            var dots = new List<SpotDot>();
            for (var a = 1; a <= attires; a++)
            {
                // Another mod in the attire takes the dot's text before "here now" does.
                var was = _taken.FirstOrDefault(s => s.Attire == a && Game(s.GameName)?.Name == name);
                var still = was == null
                    ? wears.Contains(a) ? $"attire {a}: {_item.Name}, here now" : ""
                    : $"attire {a}: {was.Who}, from {was.Copy.Name}";
                dots.Add(new SpotDot(was != null, Picked == name, wears.Contains(a), still));
            }
            var now = _taken.Where(s => Game(s.GameName)?.Name == name).Select(s => s.Who).Distinct().ToList();
            // Who is "here now" first, then the mods in the spot, then the recomp's own for
            // standard numbers, else empty.
            Tiles.Add(new SpotTile
            {
                Name = name,
                Full = full,
                Attires = attires,
                Dots = dots,
                IsPicked = Picked == name,
                Who = wears.Count > 0 ? "here now" : now.Count > 0
                    ? string.Join(", ", now)
                    : StandardWrestlers.IsNumber(number) ? "the recomp's own" : "",
                IsHere = wears.Count > 0,
                Pick = new RelayCommand(() => { Picked = name; MoveToNewSlot = true; Refresh(); })
            });
        }

        // What would be written, once the checks pass, to replace the
        // picked wrestler; or what a new one would look like.
        if (!IsReplace)
        {
            // In new-slot mode, every attire is listed, with no cap of three.
            ShowNewSlots(project);
            for (var n = 0; n < _item.Attires.Count; n++)
                NewRows.Add(new DetailLine($"Attire {n + 1}", PartsText(_item.Attires[n], null, added: false)));
            return;
        }
        if (Picked == null || Game(Picked) is not { } game) return;

        // Rows cover the larger attire count, capped at 3. A game wrestler with 2 attires and an
        // item with 4 gives three rows: row 3 is marked added, and attire 4 isn't shown.
        var rows = Math.Max(game.Attires, _item.Attires.Count);
        for (var a = 1; a <= Math.Min(rows, 3); a++)
        {
            string text;
            if (a <= _item.Attires.Count)
            {
                var profile = RosterLibrary.Profile(_main.Home, _item.Attires[a - 1].Profile);
                text = $"{profile?.ShortName ?? _item.Name}, attire {a}";
                if (a > game.Attires) text += $" (added: {game.Name} has {game.Attires})";
                if (Clash(game.Name, a) is { } out0) text += $", in place of {out0.Who}";
                text += "\n" + PartsText(_item.Attires[a - 1], game.Name, added: a > game.Attires);
            }
            else text = $"{game.Name}'s own";
            Rows.Add(new DetailLine($"Attire {a}", text));
        }

        // The wrestlers who would have to move out, and what the
        // switch does with them.
        var out1 = Clashes(game.Name);
        // Only clashes within the item's attire count are listed, one per mod.
        HasTaken = out1.Count > 0;
        TakenText = string.Join("\n", out1.Select(t =>
            $"{t.Who} is in {game.Name}'s attire {t.Attire} now, from {t.Copy.Name}."));
        // MoveText and OutText are computed, so they are raised here for the new pick.
        OnPropertyChanged(nameof(MoveText));
        OnPropertyChanged(nameof(OutText));
    }

    /// <summary>
    /// Unlike "a, b and c" elsewhere, three items give "a, b, c". Only two are joined with "and".
    /// </summary>
    static string JoinAnd(IReadOnlyList<string> items) =>
        items.Count == 2 ? $"{items[0]} and {items[1]}" : string.Join(", ", items);

    /// <summary>One attire's parts, in words: which it brings, which
    /// it takes from the game, and which it keeps from the wrestler
    /// it replaces or the one it is based on.</summary>
    string PartsText(AttireParts parts, string? replaced, bool added)
    {
        var game = _main.GameAttiresNow;
        // The keys follow PartNames' order, so index k names the same part in both.
        string?[] keys = [parts.Model, parts.Render, parts.Icon, parts.Logo];
        // Parts given as files, not as game picks, are the attire's own.
        var files = PartNames.Where((_, k) => keys[k] != null && !GamePick.IsPick(keys[k]!)).ToList();
        // Parts sharing one game pick are joined into one phrase, as in "model and render"
        // followed by the pick's words.
        var was = PartNames.Select((n, k) => (Name: n, Pick: GamePick.Parse(keys[k]!)))
            .Where(x => x.Pick != null).GroupBy(x => x.Pick!.Key)
            .Select(g => $"{JoinAnd(g.Select(x => x.Name).ToList())} {g.First().Pick!.Words(game)}").ToList();
        // Logo is left out here. A missing logo is covered by "name typed" below.
        var brings = PartNames.Take(3).Where((_, k) => keys[k] == null).ToList();
        var text = new List<string>();
        if (replaced != null)
        {
            // The whole attire takes `replaced`'s place in his spot:
            // his folders, his names and his moves.
            text.Add("replaces " + string.Join(", ", new[] { "names", "moves" }.Concat(files)));
            text.AddRange(was);
            // added: the attire goes past the game wrestler's count, so the missing parts come
            // from attire 1.
            if (brings.Count > 0)
                text.Add(added
                    ? "the " + JoinAnd(brings) + " as attire 1"
                    : "keeps " + replaced + "'s " + JoinAnd(brings));
        }
        else
        {
            // A slot of its own: what it brings, and where the rest
            // comes from.
            if (files.Count > 0) text.Add(JoinAnd(files) + " its own");
            text.AddRange(was);
            if (brings.Count > 0)
            {
                // The game's pick for the model, Briggs's when it brings
                // a model of its own, else the wrestler it is based on.
                var origin = GamePick.Parse(parts.Model!)?.Possessive(game)
                    ?? (parts.Model != null ? "BRIGGS's" : $"{BasedOn(parts)}'s");
                text.Add($"{JoinAnd(brings)} {origin}");
            }
        }
        if (parts.Logo == null) text.Add("name typed");
        return string.Join(" · ", text);
    }

    /// <summary>The wrestler an attire's profile is based on, upcased,
    /// or BRIGGS when it names none or can't be read.</summary>
    string? BasedOn(AttireParts parts)
    {
        // Any failure reading the profile falls back to BRIGGS, as does an empty "based on".
        try
        {
            if (RosterLibrary.Profile(_main.Home, parts.Profile) is { } source
                && WrestlerLibrary.Load(source)["profile"]?["based on"]?.ToString() is { Length: > 0 } based)
                return based.ToUpperInvariant();
        }
        catch { }
        return "BRIGGS";
    }

    /// <summary>The other mod wrestler, when any, who takes this
    /// game wrestler's own attire in the project (or null).</summary>
    TakenSpot? Clash(string gameName, int attire) =>
        _taken.FirstOrDefault(s => s.Attire == attire && Game(s.GameName)?.Name == gameName);

    List<TakenSpot> Clashes(string gameName)
    {
        // Only attires 1 up to the item's count are checked. Grouping by copy and wrestler folder
        // lists a mod that holds attires 1 and 2 once.
        var n = _item?.Attires.Count ?? 0;
        return Enumerable.Range(1, n)
            .Select(a => Clash(gameName, a))
            .OfType<TakenSpot>()
            .GroupBy(t => (t.Copy.Folder, t.WrestlerFolder))   // one mod takes one spot in one copy
            .Select(g => g.First()).ToList();
    }

    // The two ways to deal with the wrestlers in the picked spot.
    public string MoveText =>
        $"Move {string.Join(" and ", (Picked != null ? Clashes(Picked) : []).Select(t => t.Who))} to a new slot, so both play";

    public string OutText =>
        $"Take {string.Join(" and ", (Picked != null ? Clashes(Picked) : []).Select(t => t.Who))} out of {Project}";

    /// <summary>The new-slot list as the project would have it: the
    /// copies' own new wrestlers in load order, with this wrestler
    /// where his copy is, or at the end.</summary>
    void ShowNewSlots(GameProject project)
    {
        // Rows follow the project's load order. The own copy is shown as this wrestler at its
        // position, and other copies add only their own-slot wrestlers.
        var rows = new List<(string Who, int Attires, bool Added)>();
        var stays = false;
        var list = ProjectPlaces.OnInOrder(project).ToList();
        foreach (var copy in list)
        {
            if (_own != null && copy.Folder == _own.Folder)
            {
                rows.Add((ShownName, _item.Attires.Count, true));
                stays = true;
                continue;
            }
            rows.AddRange(ProjectPlaces.Of(copy)
                .Where(p => p.Replaces == null)
                .Select(p => (p.Name, p.Attires.Count, false)));
        }
        if (!stays) rows.Add((ShownName, _item.Attires.Count, true));
        // added is true only when the own copy already puts him in a slot of his own.
        var added = stays && _ownPlaced != null && _ownPlaced.Replaces == null;
        // Slots are numbered from 1. An Added row is always present, so spot is at least 1.
        var spot = rows.FindIndex(r => r.Added) + 1;
        for (var i = 0; i < rows.Count; i++)
            NewSlots.Add(new NewSlotRow(i + 1, rows[i].Who, AttiresWords(rows[i].Attires), rows[i].Added ? added ? "here now" : "goes here" : "", rows[i].Added));
        // The count leaves out his row unless he is there already: 3 rows give "· 2" for a
        // newcomer and "· 3" when he stays.
        var number = rows.Count - (added ? 0 : 1);
        NewSlotsHeading = $"NEW SLOTS IN {project.Name.ToUpperInvariant()} · {number}";
        NewSlotText =
            $"{_item.Name} {(added ? "stays in" : "gets")} new slot {spot}, at the end of Choose Fighter, with {(_item.Attires.Count == 1 ? "its attire" : $"its {_item.Attires.Count} attires")}. No game wrestler changes.";
    }

    [RelayCommand]
    void PickReplace() => IsReplace = true;

    [RelayCommand]
    void PickNew() => IsReplace = false;

    [RelayCommand]
    void Cancel() => IsOpen = false;

    [RelayCommand]
    void Confirm()
    {
        Error = "";
        if (_item is not { } item
            || ProjectSaver.Find(_main.Link, Project) is not { } project)
        {
            Error = _main.Link == null ? "Link the recomp first (Linked games)." : "Make a project first, on the settings app's Play page.";
            return;
        }

        // Replacing moves the wrestlers in the spot out first, the way
        // MoveToNewSlot says.
        string? replaced = null;
        // Wrestlers in the spot are moved before anything is saved. A failed move stops there,
        // before the wrestler's files are written.
        if (IsReplace)
        {
            if (Picked == null || Game(Picked) is not { } game)
            {
                Error = "Pick the wrestler it replaces.";
                return;
            }
            replaced = game.Name;
            foreach (var taken in Clashes(game.Name))
                if (RosterMod.MoveOut(taken, MoveToNewSlot) is { } blocked)
                {
                    Error = blocked;
                    return;
                }
        }

        // The wrestler's mod goes into the project under its id and
        // the next version.
        var author = _main.Author;
        // The id comes from the wrestler and the author, so adding him again targets the same copy
        // and gets the next version.
        var inProject = RosterMod.IdFor(item, author);
        var plan = ProjectSaver.PlanFor(item.Name, project, inProject);
        var (manifest, installed) = RosterMod.Mod(_main.Home, item, inProject, author,
            ProjectSaver.NextVersion(plan), replaced);
        if (ProjectSaver.SaveFiles(plan, manifest, installed, item.Name) is { } failed)
        {
            Error = failed;
            return;
        }

        // The downloaded mods it needs go in too, unless the project
        // has them already.
        var brought = new List<string>();
        // A needed mod is saved only when no copy in the project has its id. A failed save stops
        // there, after the wrestler's own files are in.
        foreach (var need in RosterMod.Needs(_main.Home, item))
            if (!ProjectSaver.Copies(project).Any(c => c.Id == need.Id))
            {
                if (ProjectSaver.SaveFiles(ProjectSaver.PlanFor(need.Name, project, need.Id),
                        DownloadLibrary.ModJson(need), DownloadLibrary.Files(need), need.Name) is { } e)
                {
                    Error = e;
                    return;
                }
                brought.Add(need.Title);
            }

        // A project with its own roster list plays from it, not from the
        // mods: the wrestler goes in the list too, as the Projects page's
        // install puts him there.
        if (ProjectList.Read(project) is { HasRoster: true } list)
        {
            // One place per attire, capped at MaxAttires. A replacement puts the whole set into
            // the game wrestler's spot.
            var places = Enumerable.Range(1, Math.Min(item.Attires.Count, ProjectList.MaxAttires))
                .Select(a => SlotPlace.Of(inProject, "wrestlers/" + ModExport.SafeName(item.Name), a)).ToList();
            if (replaced == null) list.NewSlots.Add(places);
            else if (Game(replaced) is { } game)
                SlotRules.Set(list, replaced, SlotRules.PutWhole(SlotRules.Of(list, replaced, game.Attires), places), game.Attires);
            // The roster list is saved after the mod files. A save failure is reported, but those
            // files stay.
            try { list.Save(project); }
            catch (Exception e) { Error = $"Couldn't save {project.Name}: {e.Message}"; return; }
        }

        _main.Project = project.Name;
        IsOpen = false;
        _main.Roster.ShowPlaces();
        _main.Message = $"{item.Name} is in {project.Name}"
            + (replaced != null ? $" in place of {replaced}" : " as a new slot")
            + (brought.Count > 0 ? $", with {string.Join(", ", brought)} (it uses its moves)" : "")
            + $": start the game with {project.Name} to play it.";
    }

    /// <summary>The same steps Add makes, for a script: open the
    /// wrestler, then name the project, the game wrestler to
    /// replace (or null, to add him as a new slot) and what to do
    /// with the wrestlers he pushes out. The result is this app's
    /// own message, so a failed step is the same message the
    /// dialog shows.</summary>
    public async Task<string> AddNowAsync(
        RosterWrestler item, string project, string? replaces, bool moveOthersToNewSlot)
    {
        await OpenAsync(item);
        // Project is set without _quiet, so StartAtPlace and Refresh run for it.
        Project = project;
        if (ProjectSaver.Find(_main.Link, project) == null)
            return "no project called " + project + " in the linked recomp";
        IsReplace = replaces != null;
        if (replaces != null)
        {
            if (Game(replaces) is not { } game)
                return "no game wrestler called " + replaces;
            Picked = game.Name;
            Refresh();
        }
        MoveToNewSlot = moveOthersToNewSlot;
        // Taken before Confirm, from the taken list Refresh built for the pick, so the message
        // names who Confirm moves.
        var moving = Picked == null ? new List<TakenSpot>() : Clashes(Picked);
        Confirm();
        // Unlike the arena's, a failure here is returned as the bare dialog message.
        return Error.Length > 0 ? Error
            : _main.Message + (moving.Count > 0
                ? $" (moved {(moveOthersToNewSlot ? "to a new slot" : "out")}: {string.Join(", ", moving.Select(c => c.Who))})"
                : "");
    }

    // The part names, in the order an attire's parts list them.
    static readonly string[] PartNames = ["model", "render", "icon", "logo"];
}
