using System.Collections.ObjectModel;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// What you do after you pick an arena: where it goes, and what happens to the one it leaves.
public partial class AddArenaViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private ArenaItem? _item;
    // Where this one is already in the picked project, so adding it again replaces it.
    private InstalledCopy? _own;
    private PlacedArena? _ownPlaced;
    /// <summary>
    /// While true, setting Project or IsReplace skips StartAtPlace and Refresh, so several values
    /// can change and the panel is rebuilt once, after all of them are in.
    /// </summary>
    private bool _quiet;              // Project and IsReplace are set without a refresh

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _checks = "";
    [ObservableProperty] private bool _checksBad;
    [ObservableProperty] private string _before = "";
    [ObservableProperty] private string _afterHeading = "";
    [ObservableProperty] private string _newText = "";
    [ObservableProperty] private string _newPlacesHeading = "";
    [ObservableProperty] private bool _hasTaken;
    [ObservableProperty] private string _takenText = "";
    [ObservableProperty] private bool _moveToNewPlace = true;
    [ObservableProperty] private string _moveText = "";
    [ObservableProperty] private string _outText = "";
    [ObservableProperty] private string? _project;

    public ObservableCollection<string> Projects { get; } = [];

    /// Where it would go now, each with whatever is already there.
    public ObservableCollection<ArenaPlaceTile> Tiles { get; } = [];

    /// Lines that are not tiles: what the picked place gets.
    public ObservableCollection<string> AfterLines { get; } = [];

    /// An arena that comes in its own right: the list of new places, the project's
    /// with this one among them.
    public ObservableCollection<NewPlaceRow> NewPlaces { get; } = [];

    /// False: put the arena in a new place, beside the 12 the game has.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNew), nameof(ConfirmText))]
    private bool _isReplace = true;

    /// Where in the game's place order it goes, once one has been chosen.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConfirmText), nameof(HasPicked))]
    private int _picked = -1;

    public AddArenaViewModel(MainViewModel main)
    {
        _main = main;
    }

    public bool IsNew => !IsReplace;
    public bool HasPicked => Picked >= 0;
    public bool HasProjects => Projects.Count > 0;

    /// <summary>
    /// Empty until an arena is opened. In Replace mode with no place picked, the button asks for a
    /// pick instead.
    /// </summary>
    public string ConfirmText
    {
        get
        {
            if (_item is null) return "";
            if (!IsReplace) return $"Add {_item.Name} to Choose Stage";
            return Picked >= 0
                ? $"Put {_item.Name} in place of {ArenaMod.PlaceName(Picked)}"
                : "Pick an arena";
        }
    }

    /// What the project has in each place now.
    private List<PlacedArena> _taken = [];

    public async Task OpenAsync(ArenaItem item)
    {
        _item = item;
        Title = $"Add {item.Name} to a project";
        Error = "";
        // Start at Replace, with no place picked.
        _quiet = true;
        // Picked goes before IsReplace, and both are set quietly, so no refresh runs against the
        // previous arena's place.
        Picked = -1;
        IsReplace = true;
        _quiet = false;

        // The project names are re-read before they are copied, so the list matches the linked
        // recomp now.
        _main.RefreshProjects();
        Projects.Clear();
        foreach (var name in _main.ProjectNames) Projects.Add(name);
        OnPropertyChanged(nameof(HasProjects));
        OnPropertyChanged(nameof(ConfirmText));

        // Project is set quietly because StartAtPlace and Refresh are called just below. The
        // project already in use is kept only when it is still in the list; otherwise the first
        // project is used, or null when there are none.
        _quiet = true;
        var current = _main.Project;
        Project = current is not null && Projects.Contains(current) ? current : Projects.FirstOrDefault();
        _quiet = false;
        StartAtPlace();
        Refresh();
        // The panel opens before the fly-ins load. A failed load is ignored here; Confirm loads
        // them again and goes on with none if that fails too.
        IsOpen = true;
        // loads the game's fly-ins ahead of the confirm
        try { await _main.LoadGameFlyInsAsync(); } catch { }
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

    /// Starts at where the arena is right now, so "Replace" picks it up on its own.
    private void StartAtPlace()
    {
        // place ends as null (nothing known: Replace, with no pick), -1 (a new place) or a game
        // place index.
        _own = null;
        _ownPlaced = null;
        int? place = null;
        if (_item is not null)
        {
            var project = ProjectSaver.Find(_main.Link, Project);
            if (project is not null)
            {
                // an arena already in the project starts where it is
                var id = ArenaMod.IdOf(_item);
                if (id is not null)
                {
                    var own = ProjectSaver.Copies(project).FirstOrDefault(c => c.Id == id);
                    if (own is not null)
                    {
                        _own = own;
                        _ownPlaced = ArenaMod.Of(own).FirstOrDefault();
                        // The own copy's first placement decides. MadeFor is read only when that
                        // gives no place.
                        place = _ownPlaced?.Venue;
                    }
                }
            }
        }
        // one made for a game arena starts at that arena's place
        if (place is null && _item?.MadeFor is { } madeFor)
            place = madeFor.Length == 0 ? -1 : ArenaMod.PlaceOf(madeFor) is >= 0 and var p ? p : null;

        // An empty MadeFor means a new place. Only exactly -1 turns Replace off; any other place
        // below zero leaves Replace on with nothing picked.
        _quiet = true;
        IsReplace = place != -1;
        Picked = place is >= 0 ? (int)place : -1;
        _quiet = false;
    }

    /// Everything the panel says, by what the picked project has in it.
    private void Refresh()
    {
        // Everything is cleared first, so a missing arena or project leaves an empty panel rather
        // than the last project's details.
        Tiles.Clear();
        AfterLines.Clear();
        NewPlaces.Clear();
        HasTaken = false;
        Before = "";
        Checks = "";
        ChecksBad = false;
        if (_item is null) return;
        var project = ProjectSaver.Find(_main.Link, Project);
        if (project is null) return;

        _taken = ArenaMod.Taken(project, ArenaMod.IdOf(_item));

        if (_own is not null)
            Before = $"{_item.Name} is in {project.Name} already ({ArenaMod.Words(project, _own)}): this replaces it.";
        else if (_item.MadeFor is { } madeFor)
            Before = _item.Name + " was " + ArenaMod.MadeForWords(madeFor, false) + ".";

        // where it would go: every place the game has, with whatever is already
        // there and a tile to pick it
        var mine = _ownPlaced is { Venue: >= 0 } p ? p.Venue : -1;
        // The game's places come first, in the game's order, then the standard arenas' places.
        foreach (var venue in GameArenas.PlaceOrder.Concat(StandardArenas.Names().Select(StandardArenas.Place)))
        {
            var venue1 = venue;
            var here = _taken.Where(t => t.Venue == venue).Select(t => t.Name).Distinct().ToList();
            Tiles.Add(new ArenaPlaceTile
            {
                Venue = venue,
                IsPicked = Picked == venue,
                IsHere = mine == venue,
                Who = mine == venue ? "here now" : string.Join(", ", here),
                Pick = new RelayCommand(() =>
                {
                    // Each pick resets MoveToNewPlace to true, so a choice to take arenas out is
                    // never carried over to another place.
                    Picked = venue1;
                    MoveToNewPlace = true;
                    Refresh();
                })
            });
        }

        // The checks depend on IsNew, so they are redone on every refresh. Only the first problem
        // is shown: with 3 problems it reads "first (and 2 more)".
        var problems = ArenaMod.Problems(_main.Home, _item, IsNew);
        ChecksBad = problems.Count > 0;
        Checks = problems.Count == 0
            ? $"The game takes {_item.Name} as it is."
            : problems[0] + (problems.Count > 1 ? $" (and {problems.Count - 1} more)" : "");

        // A new place: the list of new places it would come into.
        if (IsNew) { ShowNewPlaces(project); return; }
        // Replace mode with no place picked shows only the tiles and the checks.
        if (Picked < 0) return;
        var game = ArenaMod.PlaceName(Picked);
        AfterHeading = $"{game} IN {project.Name.ToUpperInvariant()}, AFTER";
        AfterLines.Add($"{_item.Name}: {WhatGoesIn(game)}");
        // Places from 100 up are on Choose Stage and in Battle only. Place 10 alone adds the boss
        // fights.
        AfterLines.Add(Picked >= 100
            ? "In " + Whose(game) + " place on Choose Stage, in Battle (it is in no Survival or Story fight)"
            : "Wherever " + game + " appears: Battle, Survival and Story"
              + (Picked == 10 ? ", the four Def Jam boss fights too" : ""));
        // Several arenas can hold the picked place. The copy name is added only when it differs
        // from the arena's name, ignoring case.
        var there = _taken.Where(t => t.Venue == Picked).ToList();
        HasTaken = there.Count > 0;
        TakenText = string.Join("\n", there.Select(t =>
            t.Name + " is in " + game + "'s place now" +
            (t.Copy.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase) ? "." : ", from " + t.Copy.Name + ".")));
        var names = string.Join(" and ", there.Select(t => t.Name).Distinct());
        MoveText = "Move " + names + " to a new place on Choose Stage, so both play";
        OutText = "Take " + names + " out of " + project.Name;
    }

    /// Possessive: "name's", or just "name'" after a name that ends in s.
    private static string Whose(string name) =>
        name.EndsWith('S') || name.EndsWith('s') ? name + "'" : name + "'s";

    /// the list as "a, b and c"
    private static string JoinAnd(IReadOnlyList<string> items) => items.Count > 1
        ? string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1]
        : string.Concat(items);

    /// What the edit puts where: the model, pictures and lights; the Choose Stage
    /// picture, thumbnail and name; the fly-in; and the sounds.
    private string WhatGoesIn(string game)
    {
        // Only reached from Refresh after the null check, so _item is set. Each part found in the
        // picture library is the arena's own. If picture and name are found but thumbnail is not,
        // this reads "its Choose Stage picture and name (X's thumbnail)".
        var p = _item!.Parts;
        var self = new List<string>();
        var against = new List<string>();
        foreach (var (file, name) in new[]
        {
            (p.Picture, "picture"), (p.Thumbnail, "thumbnail"), (p.NameStrip, "name")
        })
            (PictureLibrary.Find(_main.Home, file) is not null ? self : against).Add(name);
        var picCount = self.Count == 3 ? "its Choose Stage picture, thumbnail and name"
            : self.Count == 0 ? Whose(game) + " Choose Stage picture, thumbnail and name"
            : "its Choose Stage " + JoinAnd(self) + " (" + Whose(game) + " " + JoinAnd(against) + ")";

        var fly = FlyInLibrary.Find(_main.Home, p.FlyIn);
        // A fly-in that names a game venue, or is not in the library, is described by that venue's
        // name, or else by MadeFrom. Only a library fly-in that is not a game venue is given its
        // own name. Sounds follow the same rule.
        string flyWhere = fly is null || ArenaParts.GameVenue(p.FlyIn) >= 0
            ? (ArenaParts.GameVenue(p.FlyIn) is var fv && fv >= 0 ? GameArenas.Name(fv) : _item.MadeFrom)
              + "'s fly-in"
            : "the fly-in " + fly.Name;

        var set = SoundSetLibrary.Find(_main.Home, p.Sounds);
        string setWhere = set is null || ArenaParts.GameVenue(p.Sounds) >= 0
            ? (ArenaParts.GameVenue(p.Sounds) is var sv && sv >= 0 ? GameArenas.Name(sv) : _item.MadeFrom)
              + "'s sounds"
            : "the sound set " + set.Name;

        // A standard model whose lights can't be read from the arena keeps that model's lights.
        var model = _item.StandardModel is { } sm && ArenaLibrary.ReadLights(_item).Item1 is null
            ? Whose(sm) + " model, pictures and lights"
            : "its model and pictures, its lights";

        return $"{model}, {picCount}, {flyWhere} and {setWhere}";
    }

    private void ShowNewPlaces(GameProject project)
    {
        // Rows follow the project's load order. The arena's own copy is shown as this arena at
        // that copy's position, and other copies add only their new-place arenas (Venue below
        // zero).
        var rows = new List<(string Name, bool Here)>();
        bool herePlanned = false;
        foreach (var copy in ProjectPlaces.OnInOrder(project))
        {
            if (_own is not null && copy.Folder == _own.Folder)
            {
                rows.Add((_item!.Name, true));
                herePlanned = true;
            }
            else
                rows.AddRange(ArenaMod.Of(copy).Where(p => p.Venue < 0).Select(p => (p.Name, false)));
        }
        if (!herePlanned) rows.Add((_item!.Name, true)); // not in the project yet: it comes last

        // it stays where it is only when it is in a new place already
        var herePut = _ownPlaced is { Venue: < 0 } && herePlanned;
        // Place numbers count up from FirstNewPlace, one per row.
        for (int i = 0; i < rows.Count; i++)
            NewPlaces.Add(new NewPlaceRow(ArenaMod.FirstNewPlace + i, rows[i].Name,
                rows[i].Here ? herePut ? "here now" : "goes here" : "", rows[i].Here));
        // A Here row is always added, so FindIndex never returns -1.
        var yours = ArenaMod.FirstNewPlace + rows.FindIndex(r => r.Here);
        // The count leaves out this arena: 4 rows give "· 3".
        NewPlacesHeading = $"NEW ARENAS IN {project.Name.ToUpperInvariant()} · {rows.Count - 1}";
        NewText = $"{_item!.Name} {(herePut ? "stays in" : "gets")} place {yours} on Choose Stage, after the original 12{AfterStandard}, always unlocked. No game arena changes.";
    }

    /// The standard arenas that come after the original 12, or "" when there are none.
    private static string AfterStandard => StandardArenas.Names() is { Count: > 0 } s
        ? " and " + string.Join(", ", s)
        : "";

    [RelayCommand] private void PickReplace() => IsReplace = true;
    [RelayCommand] private void PickNew() => IsReplace = false;
    [RelayCommand] private void Cancel() => IsOpen = false;

    [RelayCommand]
    private async Task Confirm()
    {
        Error = "";
        // With no Link, the message asks for a link. With a Link but no such project, it asks for
        // a project.
        if (_item is not { } item || ProjectSaver.Find(_main.Link, Project) is not { } project)
        {
            Error = _main.Link is null ? "Link the recomp first (Linked games)."
                : "Make a project first, on the settings app's Play page.";
            return;
        }
        string? replaces = null;
        if (IsReplace)
        {
            if (Picked < 0) { Error = "Pick the arena it replaces."; return; }
            replaces = ArenaMod.PlaceName(Picked);
        }
        // A failed fly-in load leaves flyIns null, and the mod is still built.
        IReadOnlyList<GameFlyIn>? flyIns = null;
        try { flyIns = await _main.LoadGameFlyInsAsync(); }
        catch { }

        // The id comes from the arena and the author, so adding the same arena again targets the
        // same copy and gets the next version.
        var id = ArenaMod.IdFor(item, _main.Author);
        var plan = ProjectSaver.PlanFor(item.Name, project, id);
        try
        {
            using var mod = ArenaMod.Mod(_main.Home, flyIns, item, id, _main.Author,
                ProjectSaver.NextVersion(plan), replaces);

            // Whatever is in the picked place now is moved to a new place or taken out first.
            if (IsReplace)
                foreach (var t in _taken.Where(t => t.Venue == Picked))
                {
                    // A failed move stops here, before the arena's files are saved.
                    var move = ArenaMod.MoveOut(t, MoveToNewPlace);
                    if (move is not null) { Error = move; return; }
                }

            if (ProjectSaver.SaveFiles(plan, mod.ModJson, mod.Files, item.Name) is { } saveError)
            {
                Error = saveError;
                return;
            }
        }
        catch (Exception ex) { Error = ex.Message; return; }

        // A project with its own stage list plays from it, not from the mods: the arena goes in
        // the list too, as the Projects page's install puts it there.
        if (ProjectList.Read(project) is { HasStages: true } list)
        {
            // The stage list is saved only after the mod files are in place. A save failure is
            // reported, but the files stay.
            var place = StagePlace.Of(id, "arenas/" + ModExport.SafeName(item.Name));
            // A new place is appended to the list's new places. A replacement goes at the picked
            // place's index.
            if (replaces is null) list.NewPlaces.Add(place);
            else list.SetStage(Picked, place);
            try { list.Save(project); }
            catch (Exception ex) { Error = $"Couldn't save {project.Name}: {ex.Message}"; return; }
        }

        _main.Project = project.Name;
        IsOpen = false;
        _main.Arenas.ShowPlaces();
        _main.Message = $"{item.Name} is in {project.Name}" +
            (replaces is not null ? $" in place of {replaces}" : " as a new place on Choose Stage") +
            $": start the game with {project.Name} to play it.";
    }

    // Adds an arena without the panel being used; returns what happened.
    public async Task<string> AddNowAsync(ArenaItem item, string project, string? replaces,
        bool moveOthersToNewPlace)
    {
        await OpenAsync(item);
        // Project is set without _quiet, so StartAtPlace and Refresh run for it. Setting IsReplace
        // below refreshes again.
        Project = project;
        if (ProjectSaver.Find(_main.Link, project) is null)
            return $"no project called {project} in the linked recomp";
        IsReplace = replaces is not null;
        if (replaces is not null)
        {
            var n = ArenaMod.PlaceOf(replaces);
            if (n < 0) return $"no game arena called {replaces}";
            // Picked is set only after IsReplace, and Refresh is called by hand so the taken list
            // matches the place before confirming.
            Picked = n;
            Refresh();
        }
        MoveToNewPlace = moveOthersToNewPlace;
        await ConfirmCommand.ExecuteAsync(null);
        // A failure comes back prefixed "FAILED: ". Success returns the status message Confirm
        // set.
        return Error.Length > 0 ? "FAILED: " + Error : _main.Message;
    }
}
