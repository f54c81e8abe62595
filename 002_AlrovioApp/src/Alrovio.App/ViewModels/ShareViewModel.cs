/*
 * Runs the dialogs that export one item as a mod zip and import a mod zip into the tool. Each
 * OpenExport overload sets one item field and clears the others. It fills Contents and Needs with
 * a summary, picks a zip path, and sets Dialog to Export; OnDialogChanged then reads the item's
 * past versions and proposes the next one. Confirm acts on Dialog and on the first item field that
 * is set, and calls the matching ExportNow. OpenImport stages a zip in _package and describes it;
 * ImportNow or Cancel then releases it. VersionFolder, ExportName, ExportWhat and Confirm check
 * the item fields in a fixed order, so they rely on only one field being set at a time.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>
/// Importing and exporting mods: a wrestler, an arena, a menu, video or music theme, or a
/// song, zipped with its version in the zip's name.
/// </summary>
public partial class ShareViewModel : ObservableObject
{
    /// <summary>
    /// Supplies Home, Link, Project and Author to every export and import, and holds the pages that
    /// are reloaded after an import.
    /// </summary>
    private readonly MainViewModel _main;
    private RosterWrestler? _item;
    private ArenaItem? _arena;
    private MenuThemeItem? _theme;
    private VideoThemeItem? _videoTheme;
    private MusicThemeItem? _musicTheme;
    private MusicFileItem? _song;
    /// <summary>
    /// The staged import, held between OpenImport and either ImportNow or Cancel. OpenImport
    /// discards any earlier one before staging a new zip, so only one staging is kept at a time.
    /// </summary>
    private ImportPackage? _package;

    /// <summary>
    /// Serves as the default ImportHint and as the hint for mods that hold wrestlers and moves but
    /// no arenas or themes.
    /// </summary>
    private const string WrestlersHint = "It goes into the mod kit under Downloaded: open its wrestlers to change them, or use its moves in custom ones. Nothing goes into a project until you add it.";

    public ShareViewModel(MainViewModel main)
    {
        _main = main;
        // A picked choice's Value becomes MadeFor. The "new" choices carry "", and a non-string
        // value also becomes "".
        MadeForPicker = new ChoicePicker
        {
            Picked = choice => MadeFor = choice.Value as string ?? "",
        };
    }

    /// <summary>
    /// Export and Import are the forms that ask for input; Exported and Imported are the screens
    /// shown once the work has succeeded.
    /// </summary>
    public enum Kind { None, Export, Exported, Import, Imported }

    /// <summary>Which dialog is open; Kind.None when it is closed.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(IsOpen), nameof(IsExport), nameof(IsExported), nameof(IsImport), nameof(IsImported),
        nameof(IsDone), nameof(ConfirmText))]
    private Kind _dialog = Kind.None;

    public bool IsOpen => Dialog != Kind.None;
    public bool IsExport => Dialog == Kind.Export;
    public bool IsExported => Dialog == Kind.Exported;
    public bool IsImport => Dialog == Kind.Import;
    public bool IsImported => Dialog == Kind.Imported;
    public bool IsDone => Dialog is Kind.Exported or Kind.Imported;
    /// <summary>
    /// Shows "Done" on both finished screens and also when Dialog is None.
    /// </summary>
    public string ConfirmText => Dialog == Kind.Export ? "Export" : Dialog == Kind.Import ? "Import" : "Done";

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _error = "";

    /// <summary>What an export has inside it, read before it is made.</summary>
    public ObservableCollection<DetailLine> Contents { get; } = new();

    /// <summary>The other mods this one needs.</summary>
    public ObservableCollection<string> Needs { get; } = new();

    public bool HasNeeds => Needs.Count > 0;

    /// <summary>The version that goes in the zip's name.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(VersionProblem), nameof(HasVersionProblem), nameof(VersionLine), nameof(CanConfirm))]
    private string _version = "1.0";

    /// <summary>Every version this mod has been exported as before.</summary>
    private IReadOnlyList<string> _versions = Array.Empty<string>();

    /// <summary>
    /// Versions are checked only while the Export form is open, so an import never disables the
    /// confirm button.
    /// </summary>
    public string VersionProblem =>
        IsExport ? ExportVersions.Problem(Version, _versions) : "";

    public bool HasVersionProblem => VersionProblem.Length > 0;

    public string VersionLine =>
        ExportVersions.Last(_versions) is { } last ? "Last exported: " + last : "Not exported yet";

    public bool CanConfirm => !HasVersionProblem;

    /// <summary>
    /// Picks the folder whose export history applies, in the same order as the other item checks.
    /// For a song it gives null, because a song's history is keyed by VersionSong, its file name,
    /// instead.
    /// </summary>
    private string? VersionFolder =>
        _theme?.Folder ?? _videoTheme?.Folder ?? _musicTheme?.Folder ?? _arena?.Folder ??
        (_song is not null ? null : _item?.Folder);

    private string? VersionSong => _song is null ? null : Path.GetFileName(_song.File);

    [ObservableProperty] private string _exportPath = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MadeForText))] private string _madeFor = "";

    /// <summary>The place it goes in: an original wrestler's slot or arena, or a new one.</summary>
    public ChoicePicker MadeForPicker { get; }

    /// <summary>
    /// For an arena, MadeFor already holds the arena's display name. For a wrestler, MadeFor holds
    /// a game wrestler's Name, which is looked up to show its Wrestler name. If there is no match,
    /// the default tuple's Wrestler fails the length pattern and MadeFor is shown as it is.
    /// </summary>
    public string MadeForText =>
        _arena is not null
            ? (MadeFor.Length > 0 ? "In place of " + MadeFor : "New on Choose Stage")
            : MadeFor.Length > 0
                ? "In place of " + (_gameWrestlers.FirstOrDefault(w => w.Name == MadeFor).Wrestler is { Length: > 0 } n ? n : MadeFor)
                : "New slot";

    public string ExportWhat =>
        _theme is not null ? "Export the menu theme" :
        _videoTheme is not null ? "Export the video theme" :
        _musicTheme is not null ? "Export the music theme" :
        _song is not null ? "Export the song" :
        _arena is not null ? "Export the arena" : "Export the wrestler";

    /// <summary>
    /// The place picker applies only to wrestlers and arenas, so it is hidden for themes and songs.
    /// </summary>
    public bool HasMadeFor => _theme is null && _videoTheme is null && _musicTheme is null && _song is null;

    /// <summary>The name of the thing being exported.</summary>
    private string ExportName =>
        _theme?.Name ?? _videoTheme?.Name ?? _musicTheme?.Name ?? _song?.Title ??
        _arena?.Name ?? _item?.Name ?? "";

    /// <summary>Where a wrestler stands right now—its place in the project, or what it was
    /// made for—so the export box opens on what it already is.</summary>
    public string StartingPlace(RosterWrestler item)
    {
        // A project copy with the same id takes priority: the Replaces value of its first place is
        // used, and a null Replaces becomes "". Without a project copy, the wrestler's own MadeFor
        // is used, and a null becomes "", meaning a new slot.
        var taken = RosterMod.IdOf(item);
        if (taken is not null && ProjectSaver.Find(_main.Link, _main.Project) is { } p &&
            ProjectSaver.Copies(p).FirstOrDefault(c => c.Id == taken) is { } copy &&
            ProjectPlaces.Of(copy).FirstOrDefault() is { } place)
            return place.Replaces ?? "";
        return item.MadeFor ?? "";
    }

    /// <summary>
    /// Stays empty until FillMadeForAsync has read the game facts. Because it is only filled while
    /// empty, a failed read is tried again on the next wrestler export.
    /// </summary>
    private IReadOnlyList<(string Name, string Wrestler, int Code, int Installer)> _gameWrestlers =
        Array.Empty<(string Name, string Wrestler, int Code, int Installer)>();

    /// <summary>
    /// The picker is shown at once, before the slow read, so the dialog never waits on it.
    /// </summary>
    private async Task FillMadeForAsync()
    {
        ShowMadeForChoices();
        if (_gameWrestlers.Count == 0)
        {
            MadeForPicker.LoadingText = "Reading the original wrestlers…";
            var facts = await _main.Wrestlers.LoadFactsAsync();
            MadeForPicker.LoadingText = "";
            // When the facts come back null, the list stays empty and only "New slot" is offered.
            _gameWrestlers = facts?.Places ?? Array.Empty<(string, string, int, int)>();
        }

        // Turns what MadeFor holds into the game's internal Name, matching case-insensitively on
        // either name. The "now" mark and MadeForText compare exactly, so this is needed for them
        // to agree. For example, a stored "the rock" matching a Wrestler "The Rock" whose Name is
        // "ROCK" becomes "ROCK".
        var named = MadeFor.Trim();
        var match = _gameWrestlers.FirstOrDefault(w =>
            w.Name.Equals(named, StringComparison.OrdinalIgnoreCase) ||
            w.Wrestler.Equals(named, StringComparison.OrdinalIgnoreCase));
        // A default tuple, with a null Name, means nothing matched, and MadeFor is then left as it
        // was.
        if (match.Name is not null) MadeFor = match.Name;
        // Raised by hand because the loaded list changes MadeForText even when MadeFor itself
        // keeps the same value.
        OnPropertyChanged(nameof(MadeForText));
        // Shown again so the original wrestlers now appear and the current one carries "now".
        ShowMadeForChoices();
    }

    private void ShowMadeForChoices()
    {
        // An arena goes in the place of a game arena, or stands alone.
        if (_arena is not null)
        {
            // Game arenas are listed in PlaceOrder and followed by the standard arenas. Each Value
            // is the display name, so MadeFor holds an arena name that ArenaMod can resolve later.
            MadeForPicker.Show(
                ("NEW ON CHOOSE STAGE", new[]
                {
                    new PickChoice
                    {
                        Name = "New on Choose Stage", Value = "",
                        Right = MadeFor.Length == 0 ? "now" : "",
                    },
                }),
                ("ORIGINAL ARENAS", GameArenas.PlaceOrder.Select(GameArenas.Name)
                    .Concat(StandardArenas.Names())
                    .Select(n => new PickChoice
                    {
                        Name = n, Value = n,
                        Right = n == MadeFor ? "now" : "",
                    })));
            return;
        }

        ShowWrestlerChoices();
    }

    private void ShowWrestlerChoices()
    {
        // Originals are sorted by display name ignoring case. The Value is the internal Name,
        // which the export passes on as madeFor, and the Line text marks wrestlers whose Code
        // StandardWrestlers.IsNumber accepts.
        MadeForPicker.Show(
            ("NEW SLOT", new[]
            {
                new PickChoice
                {
                    Name = "New slot", Value = "",
                    Right = MadeFor.Length == 0 ? "now" : "",
                },
            }),
            ("ORIGINAL", _gameWrestlers.OrderBy(w => w.Wrestler, StringComparer.OrdinalIgnoreCase)
                .Select(w => new PickChoice
                {
                    Name = w.Wrestler, Value = w.Name,
                    Right = w.Name == MadeFor ? "now" : "",
                    Line = StandardWrestlers.IsNumber(w.Code) ? "the recomp's own" : "",
                })));
    }

    /// <summary>
    /// The other item fields are cleared first so that every first-non-null check in this class
    /// resolves to this wrestler.
    /// </summary>
    public void OpenExport(RosterWrestler item)
    {
        _item = item;
        _arena = null;
        _theme = null;
        _videoTheme = null;
        _musicTheme = null;
        _song = null;
        // Both of these properties read plain fields, so nothing would raise their change notices
        // otherwise.
        OnPropertyChanged(nameof(ExportWhat));
        OnPropertyChanged(nameof(HasMadeFor));
        Title = "Export " + item.Name;
        Error = "";
        // The saved folder is used only if it is stored as a string and still exists; otherwise
        // the Desktop is used. Confirm saves the folder of each successful export here.
        var folder = _main.Home.LoadSettings()["exportFolder"] is JsonValue v && v.TryGetValue(out string? f) &&
                     Directory.Exists(f)
            ? f
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Version still holds its last value at this point. When OnDialogChanged sets the next
        // version, OnVersionChanged rebuilds this file name in the same folder.
        ExportPath = Path.Combine(folder, ModExport.SafeName(item.Name + " " + Version) + ".zip");

        Contents.Clear();
        Needs.Clear();
        // Profile and model names are resolved per attire. Attires whose profile or model is not
        // found are dropped, and repeated names are shown once.
        var profiles = item.Attires.Select(a => RosterLibrary.Profile(_main.Home, a.Profile)?.Name).OfType<string>().Distinct().ToList();
        var models = item.Attires.Select(a => ModelLibrary.Find(_main.Home, a.Model)?.Name).OfType<string>().Distinct().ToList();
        Contents.Add(new DetailLine("Attires", item.Attires.Count.ToString()));
        Contents.Add(new DetailLine("Profiles", profiles.Count > 0 ? string.Join(", ", profiles) : "none"));
        Contents.Add(new DetailLine("Models", models.Count > 0 ? string.Join(", ", models) : "none"));
        // Counts attires, not files. For example, 3 attires with 2 renders found gives "2
        // renders".
        Contents.Add(new DetailLine("Pictures",
            $"{item.Attires.Count(a => PictureLibrary.Find(_main.Home, a.Render) is not null)} renders, " +
            $"{item.Attires.Count(a => PictureLibrary.Find(_main.Home, a.Icon) is not null)} icons, " +
            $"{item.Attires.Count(a => PictureLibrary.Find(_main.Home, a.Logo) is not null)} logos"));

        // The moveset's values are matched against custom animations by move name, and against the
        // origin's moves by either id or title.
        var named = RosterMod.MovesetValues(_main.Home, item);
        var workItems = WorkLibrary.List(_main.Home)
            .Where(w => named.Contains(WrestlerLibrary.MoveName(w)))
            .Select(w => w.Name).ToList();
        var taken = RosterMod.OriginMoves(_main.Home, item)
            .Where(m => named.Contains(m.Id) || named.Contains(m.Title))
            .Select(m => m.Title).ToList();
        Contents.Add(new DetailLine("Custom animations",
            workItems.Count > 0 ? $"{workItems.Count}: {string.Join(", ", workItems)}" : "none"));
        // The "From" line appears only when the wrestler uses moves from the wrestler it came
        // from.
        if (taken.Count > 0)
            Contents.Add(new DetailLine("From " + item.From, $"{taken.Count} moves: {string.Join(", ", taken)}"));

        // Each needed mod becomes one line shown before export, warning that it must travel with
        // the wrestler.
        foreach (var need in RosterMod.Needs(_main.Home, item))
            Needs.Add(need.Title + ": whoever adds " + item.Name + " to a project needs it too.");
        OnPropertyChanged(nameof(HasNeeds));

        // Where it stands now; '' is a new slot.
        MadeFor = StartingPlace(item);
        Dialog = Kind.Export;
        // Not awaited: the form opens at once, and the list and the normalised MadeFor arrive when
        // the facts are read.
        _ = FillMadeForAsync();
    }

    public void OpenExport(ArenaItem item)
    {
        // Clears every other item field for the same reason as the wrestler overload.
        _arena = item;
        _item = null;
        _theme = null;
        _videoTheme = null;
        _musicTheme = null;
        _song = null;
        OnPropertyChanged(nameof(ExportWhat));
        OnPropertyChanged(nameof(HasMadeFor));
        Title = "Export " + item.Name;
        Error = "";
        var folder = _main.Home.LoadSettings()["exportFolder"] is JsonValue v && v.TryGetValue(out string? f) &&
                     Directory.Exists(f)
            ? f
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        ExportPath = Path.Combine(folder, ModExport.SafeName(item.Name + " " + Version) + ".zip");

        Contents.Clear();
        Needs.Clear();
        OnPropertyChanged(nameof(HasNeeds));
        var home = _main.Home;
        var parts = item.Parts;
        // The model line names the game arena the model came from in two cases: the model is the
        // game's own, or it is a standard model with no lights file of its own. Otherwise it gives
        // the model file and size, or "can't be read" when no facts load.
        Contents.Add(new DetailLine("Model",
            item.HasModel
                ? item.IsGameModel || item.StandardModel is not null && ArenaLibrary.ReadLights(item).Lights is null
                    ? (item.StandardModel ?? item.MadeFrom) + "'s, from the game · made from " + item.MadeFrom
                    : item.Model is {} facts
                        ? item.ModelFile + " · " + facts.Size + " · made from " + item.MadeFrom
                        : item.ModelFile + " · can't be read"
                : "none (pick one on the Arena tab)"));
        // A ring line appears only for a six-sided ring; any other ring adds nothing.
        if (item.Parts.Sides == 6) Contents.Add(new DetailLine("Ring", "6 sides"));
        // Counts PNGs in every subfolder; a missing folder counts as none.
        var pictures = Directory.Exists(item.TexturesPath)
            ? Directory.GetFiles(item.TexturesPath, "*.png", SearchOption.AllDirectories).Length
            : 0;
        Contents.Add(new DetailLine("Pictures", pictures != 0 ? $"{pictures} PNG{(pictures == 1 ? "" : "s")}" : "none (the model's own)"));
        int lightSets;
        // Lights come from the arena's own lights file, or else are read from the model's bytes.
        // Any failure while reading counts as zero sets.
        try
        {
            var lights = ArenaLibrary.ReadLights(item).Lights ??
                         ArenaLightsFile.ReadModel(File.ReadAllBytes(item.ModelPath));
            lightSets = lights?.Sets.Count ?? 0;
        }
        catch { lightSets = 0; }
        Contents.Add(new DetailLine("Lights", $"{lightSets} set{(lightSets == 1 ? "" : "s")}"));
        // A picture counts if it is found in the picture library or is a standard arena key. The
        // names are joined with commas only, so two give "a big picture, a thumbnail".
        var names = new[] { (parts.Picture, "a big picture"), (parts.Thumbnail, "a thumbnail"), (parts.NameStrip, "a name strip") }
            .Where(x => PictureLibrary.Find(home, x.Item1) is not null || StandardArenas.IsKey(x.Item1)).Select(x => x.Item2).ToList();
        Contents.Add(new DetailLine("Choose Stage", names.Count == 0 ? "none (the original where it replaces one)" :
            names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + ", " + names[^1]));
        // A fly-in with no game venue (GameVenue below zero) is the arena's own and gets its name
        // and camera facts. Otherwise the line names the game venue, or MadeFrom when there is
        // none.
        var flyIn = FlyInLibrary.Find(home, parts.FlyIn);
        Contents.Add(new DetailLine("Fly-in",
            flyIn is not null && ArenaParts.GameVenue(parts.FlyIn) < 0
                ? flyIn.Name + (flyIn.Camera is { } camera
                    ? $" · {camera.Frames} frames, {camera.Keys.Count} key{(camera.Keys.Count == 1 ? "" : "s")}"
                    : "")
                : (ArenaParts.GameVenue(parts.FlyIn) is var gameKey && gameKey >= 0
                    ? GameArenas.Name(gameKey)
                    : item.MadeFrom) + "'s, from the game"));
        // Built like the fly-in line: a custom sound set with pieces is described in full, and
        // anything else is shown as a game venue's sounds.
        var sounds = SoundSetLibrary.Find(home, parts.Sounds);
        Contents.Add(new DetailLine("Sound set",
            sounds is not null && sounds.Pieces is { } pieces && ArenaParts.GameVenue(parts.Sounds) < 0
                ? $"{sounds.Name} · {GameSoundSets.CrowdWords(pieces.Crowd)}, {GameSoundSets.TitleCase(GameArenas.Name(pieces.ArenaSounds))}'s sounds, {FlexWords(pieces)}"
                : (ArenaParts.GameVenue(parts.Sounds) is var soundsKey && soundsKey >= 0
                    ? GameArenas.Name(soundsKey)
                    : item.MadeFrom) + "'s, from the game"));
        // Where it stands in the project now, else what it was made for; '' stands alone.
        var venue = ArenaMod.IdOf(item) is { } taken && ProjectSaver.Find(_main.Link, _main.Project) is { } project &&
            ProjectSaver.Copies(project).FirstOrDefault(c => c.Id == taken) is { } copy &&
            ArenaMod.Of(copy).FirstOrDefault() is { } placed
                ? placed.Venue >= 0 ? ArenaMod.PlaceName(placed.Venue) : ""
                : item.MadeFor is not { } place
                    ? null
                    : place.Length == 0
                        ? ""
                        : ArenaMod.PlaceOf(place) is var key && key >= 0
                            ? ArenaMod.PlaceName(key)
                            : null;
        // The place is chosen from the project copy first, then from the arena's MadeFor. A
        // project Venue below zero, or an empty MadeFor, gives "", which means it stands alone. A
        // MadeFor that is null or not a known place gives null, so MadeFrom is used.
        MadeFor = venue ?? item.MadeFrom;
        // Raised because MadeFor may keep its old value while _arena has changed.
        OnPropertyChanged(nameof(MadeForText));
        // Arena choices come from static lists, so there is no async fill as there is for
        // wrestlers.
        ShowMadeForChoices();
        Dialog = Kind.Export;
        // The game's fly-ins are read ahead, for the export to name.
        _ = _main.LoadGameFlyInsAsync();
    }

    /// <summary>
    /// Themes replace nothing, so MadeFor is left alone and HasMadeFor hides the picker.
    /// </summary>
    public void OpenExport(MenuThemeItem item)
    {
        _theme = item;
        _videoTheme = null;
        _musicTheme = null;
        _song = null;
        _arena = null;
        _item = null;
        OnPropertyChanged(nameof(ExportWhat));
        OnPropertyChanged(nameof(HasMadeFor));
        Title = "Export the menu theme " + item.Name + " as a mod";
        Error = "";
        var folder = _main.Home.LoadSettings()["exportFolder"] is JsonValue v && v.TryGetValue(out string? f) &&
                     Directory.Exists(f)
            ? f
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The " menus " infix must match the one OnVersionChanged uses when it rebuilds this name.
        ExportPath = Path.Combine(folder, ModExport.SafeName(item.Name + " menus " + Version) + ".zip");

        Contents.Clear();
        Needs.Clear();
        OnPropertyChanged(nameof(HasNeeds));
        // Lists only screens with at least one change, named from MenuCatalogue or shown by their
        // key when it has no entry.
        var screens = item.ChangesByScreen.Where(c => c.Value > 0)
            .Select(c => MenuCatalogue.Screens.FirstOrDefault(s => s.Key == c.Key)?.Name ?? c.Key).ToList();
        Contents.Add(new DetailLine("Screens", screens.Count == 0 ? "none changed" : $"{screens.Count}: {string.Join(", ", screens)}"));
        // Pictures and fonts are counted by extension, ignoring case and searching all subfolders.
        // With no font files the original fonts are kept.
        var files = Directory.Exists(item.MenusFolder) ? Directory.GetFiles(item.MenusFolder, "*", SearchOption.AllDirectories) : Array.Empty<string>();
        var pictures = files.Count(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
        var fonts = files.Count(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ||
                                     f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase));
        Contents.Add(new DetailLine("Pictures", pictures != 0 ? $"{pictures} PNG{(pictures == 1 ? "" : "s")}" : "none"));
        Contents.Add(new DetailLine("Fonts", fonts != 0 ? $"{fonts} font file{(fonts == 1 ? "" : "s")}" : "original"));
        Contents.Add(new DetailLine("Backdrop", item.WideBackdrop ? "16:9" : "4:3"));
        Dialog = Kind.Export;
    }

    /// <summary>
    /// A blank or whitespace version is exported as "1.0". Confirm treats Zip's non-null result as
    /// an error message.
    /// </summary>
    public string ExportNow(MenuThemeItem item, string path, string version)
    {
        var author = _main.Author;
        var id = MenuThemeLibrary.IdFor(item, author);
        var (json, files) = MenuThemeLibrary.Mod(item, id, author, version.Trim().Length > 0 ? version.Trim() : "1.0");
        return ModExport.Zip(path, json, files);
    }

    public void OpenExport(VideoThemeItem item)
    {
        _videoTheme = item;
        _musicTheme = null;
        _song = null;
        _theme = null;
        _arena = null;
        _item = null;
        OnPropertyChanged(nameof(ExportWhat));
        OnPropertyChanged(nameof(HasMadeFor));
        Title = "Export the video theme " + item.Name + " as a mod";
        Error = "";
        var folder = _main.Home.LoadSettings()["exportFolder"] is JsonValue v && v.TryGetValue(out string? f) &&
                     Directory.Exists(f)
            ? f
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        ExportPath = Path.Combine(folder, ModExport.SafeName(item.Name + " videos " + Version) + ".zip");

        Contents.Clear();
        Needs.Clear();
        OnPropertyChanged(nameof(HasNeeds));
        // Shown in catalogue order for each movie key the theme sets.
        var videos = VideoCatalogue.Movies.Where(m => item.Entries.ContainsKey(m.Key))
            .Select(m => m.FullName).ToList();
        Contents.Add(new DetailLine("Videos", videos.Count == 0 ? "none changed" : $"{videos.Count}: {string.Join(", ", videos)}"));
        // Counts the listed video files whose name matches an entry value, ignoring case. The size
        // is bytes divided by 1048576, so 3,145,728 bytes gives "3.0 MB".
        var here = VideoFileLibrary.List(_main.Home, _main.Link)
            .Where(f => item.Entries.Values.Contains(f.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        Contents.Add(new DetailLine("Files",
            here.Count != 0 ? $"{here.Count}, {here.Sum(f => new FileInfo(f.File).Length) / 1048576.0:0.0} MB" : "none"));
        // Failing checks are shown in Error, but the form still opens; ExportNow runs the same
        // checks again before zipping.
        if (VideoThemeLibrary.Checks(_main.Home, _main.Link, item) is { Count: > 0 } problems)
            Error = "Fix its checks first: " + string.Join(" ", problems);
        Dialog = Kind.Export;
    }

    /// <summary>Lines shared by the music theme's export and a song's.</summary>
    private void StartExport(string zipName, string title)
    {
        // Leaves _musicTheme and _song alone: each caller sets its own field and clears the other
        // before calling.
        _theme = null;
        _arena = null;
        _item = null;
        _videoTheme = null;
        OnPropertyChanged(nameof(ExportWhat));
        OnPropertyChanged(nameof(HasMadeFor));
        Title = title;
        Error = "";
        var folder = _main.Home.LoadSettings()["exportFolder"] is JsonValue v && v.TryGetValue(out string? g) &&
                     Directory.Exists(g)
            ? g
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        ExportPath = Path.Combine(folder, ModExport.SafeName(zipName) + ".zip");
        Contents.Clear();
        Needs.Clear();
        OnPropertyChanged(nameof(HasNeeds));
    }

    public void OpenExport(MusicThemeItem item)
    {
        _musicTheme = item;
        _song = null;
        // Unlike the other export paths, the zip name here is built before the title is set; the
        // order has no effect on the result.
        StartExport(item.Name + " music " + Version, "Export the music theme " + item.Name + " as a mod");

        var songs = MusicCatalogue.Songs.Where(s => item.Entries.ContainsKey(s.Key))
            .Select(s => s.Title).ToList();
        Contents.Add(new DetailLine("Songs", songs.Count == 0 ? "none changed" : $"{songs.Count}: {string.Join(", ", songs)}"));
        // "game" keeps the original song for the 3-on-1 fight; any other value is shown as random.
        Contents.Add(new DetailLine("3-on-1 fight", item.Fight == "game" ? "ORIGINAL SONG" : "RANDOM"));
        Contents.Add(new DetailLine("Song box", item.SongBox ? "SHOWN" : "HIDDEN"));
        var here = MusicFileLibrary.List(_main.Home, _main.Link)
            .Where(f => item.Entries.Values.Contains(f.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        Contents.Add(new DetailLine("Files",
            here.Count != 0 ? $"{here.Count}, {here.Sum(f => new FileInfo(f.File).Length) / 1048576.0:0.0} MB" : "none"));

        if (MusicThemeLibrary.Checks(_main.Home, _main.Link, item) is { Count: > 0 } problems)
            Error = "Fix its checks first: " + string.Join(" ", problems);
        Dialog = Kind.Export;
    }

    public void OpenExport(MusicFileItem item)
    {
        _song = item;
        _musicTheme = null;
        StartExport(item.Title + " " + Version, "Export the song " + item.Title + " as a mod");

        // Empty title, artist or album parts are skipped so no stray separators appear.
        Contents.Add(new DetailLine("Song", string.Join(" · ",
            new[] { item.Title, item.Artist, item.Album }.Where(t => t.Length > 0))));
        Contents.Add(new DetailLine("In a match", item.Parts));
        // Reads the file's length directly from disk.
        Contents.Add(new DetailLine("File", $"{item.Name}, {new FileInfo(item.File).Length / 1048576.0:0.0} MB"));
        Dialog = Kind.Export;
    }

    public string ExportNow(MusicThemeItem item, string path, string version)
    {
        // The library's own checks again at the last moment.
        if (MusicThemeLibrary.Checks(_main.Home, _main.Link, item) is { Count: > 0 } problems)
            return "Fix its checks first: " + string.Join(" ", problems);
        var author = _main.Author;
        var id = MusicThemeLibrary.IdFor(item, author);
        var (json, files) = MusicThemeLibrary.Mod(_main.Home, _main.Link, item, id, author,
            version.Trim().Length > 0 ? version.Trim() : "1.0");
        return ModExport.Zip(path, json, files);
    }

    /// <summary>
    /// A song has no id step: SongMod is given the author and the version alone.
    /// </summary>
    public string ExportNow(MusicFileItem item, string path, string version)
    {
        var (json, files) = MusicFileLibrary.SongMod(_main.Home, item, _main.Author,
            version.Trim().Length > 0 ? version.Trim() : "1.0");
        return ModExport.Zip(path, json, files);
    }

    public string ExportNow(VideoThemeItem item, string path, string version)
    {
        if (VideoThemeLibrary.Checks(_main.Home, _main.Link, item) is { Count: > 0 } problems)
            return "Fix its checks first: " + string.Join(" ", problems);
        var author = _main.Author;
        var id = VideoThemeLibrary.IdFor(item, author);
        var (json, files) = VideoThemeLibrary.Mod(_main.Home, _main.Link, item, id, author,
            version.Trim().Length > 0 ? version.Trim() : "1.0");
        return ModExport.Zip(path, json, files);
    }

    /// <summary>The sound set's flex words: uttered in the match, silent, or never sounded.</summary>
    private static string FlexWords(SoundPieces pieces) =>
        pieces.Flex == "silent" ? "Flex silent"
        : pieces.Flex == "no welcome line" ? "Flex without a welcome line"
        : pieces.FlexUnused >= 0 ? $"Flex's unused welcome line {pieces.FlexUnused + 1}"
        : "Flex welcomes you to " + pieces.Flex;

    /// <summary>
    /// Used when a path is picked in a file dialog; a missing ".zip" ending is added.
    /// </summary>
    public void SetExportPath(string path) =>
        ExportPath = path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? path : path + ".zip";

    /// <summary>
    /// A blank madeFor is passed as null, which the picker shows as "New slot".
    /// </summary>
    public string ExportNow(RosterWrestler item, string path, string version, string madeFor)
    {
        var author = _main.Author;
        var id = RosterMod.IdFor(item, author);
        var (json, files) = RosterMod.Mod(_main.Home, item, id, author,
            version.Trim().Length > 0 ? version.Trim() : "1.0",
            madeFor.Trim().Length > 0 ? madeFor.Trim() : null);
        return ModExport.Zip(path, json, files);
    }

    public async Task<string?> ExportNowAsync(ArenaItem item, string path, string version, string madeFor)
    {
        // A failed fly-in read leaves null, and the export carries on without the names of game
        // fly-ins.
        IReadOnlyList<GameFlyIn>? flyIns = null;
        try { flyIns = await _main.LoadGameFlyInsAsync(); } catch { /* no original fly-ins to name */ }
        try
        {
            var author = _main.Author;
            var id = ArenaMod.IdFor(item, author);
            // The files object is disposed only after Zip has read them. Any exception is returned
            // as text, so Confirm shows it like any other error.
            using var files = ArenaMod.Mod(_main.Home, flyIns, item, id, author,
                version.Trim().Length > 0 ? version.Trim() : "1.0",
                madeFor.Trim().Length > 0 ? madeFor.Trim() : null);
            // using keeps its files until they are zipped.
            return ModExport.Zip(path, files.ModJson, files.Files);
        }
        catch (Exception e) { return "Couldn't export it: " + e.Message; }
    }

    /// <summary>
    /// The previous staging is discarded first, so staged imports never pile up.
    /// </summary>
    public void OpenImport(string zip)
    {
        DownloadLibrary.Discard(_package);
        var (package, problem) = DownloadLibrary.Open(_main.Home, zip);
        Error = problem ?? "";
        _package = package;
        Contents.Clear();
        Needs.Clear();
        // When the zip can't be opened, the Import form still shows, with the problem in Error.
        // With no package, Confirm's default branch only closes it.
        if (package is null)
        {
            Title = "Import " + Path.GetFileName(zip);
            ImportLine = "";
            HasExisting = false;
            Dialog = Kind.Import;
            return;
        }

        var mod = package.Mod;
        Title = "Import " + mod.Title;
        ImportLine = Path.GetFileName(zip) + (mod.Author.Length > 0 ? " · made by " + mod.Author : "");
        // One line per arena gives its title, where it goes and, when known, the game arena it was
        // made from.
        if (mod.Arenas.Count > 0)
        {
            // Each arena with where it goes and what it was made from, then its fly-ins and sound sets.
            var arenas = mod.Arenas
                .Select(a => (name: a, f: DownloadLibrary.ArenaFacts(mod, a))).ToList();
            Contents.Add(new DetailLine("Arenas", string.Join("\n",
                arenas.Select(a => a.f.Title + " · " + ArenaMod.MadeForWords(mod.ArenaPlaces.GetValueOrDefault(a.name), false) +
                    (a.f.MadeFrom >= 0 ? " · made from " + GameArenas.Name(a.f.MadeFrom) : "")))));
            var flyIns = arenas.Select(a => a.f.FlyIn).OfType<string>().ToList();
            Contents.Add(new DetailLine("Fly-ins",
                flyIns.Count > 0 ? string.Join("\n", flyIns) : "none"));
            var soundSets = arenas.Select(a => a.f.Sounds).OfType<string>().ToList();
            Contents.Add(new DetailLine("Sound sets",
                soundSets.Count > 0 ? string.Join("\n", soundSets) : "none"));
        }
        // A mod counts as a pure theme only when it holds a menu, video, music theme or song and
        // no wrestlers, moves or arenas. This decides the hints and whether wrestler lines appear.
        var theme = (mod.HasMenus || mod.HasVideos || mod.HasMusic || mod.HasSong) && mod.Wrestlers.Count == 0 &&
                    mod.Moves.Count == 0 && mod.Arenas.Count == 0;
        if (mod.HasMenus)
        {
            // A "shared" entry and the screen count are combined. For example, shared with 2
            // screens gives "pieces on every screen · 2 screens of their own", and shared with
            // none gives just the first part.
            var json = DownloadLibrary.ModJson(mod)["menus"] as JsonObject;
            var screens = (json?["screens"] as JsonObject)?.Count ?? 0;
            Contents.Add(new DetailLine("Menu theme",
                (json?["shared"] is not null ? "pieces on every screen" + (screens > 0 ? " · " : "") : "") +
                (screens == 1 ? "1 screen of its own" : screens > 1 ? $"{screens} screens of their own" : "")));
        }
        if (mod.HasVideos)
        {
            var movies = DownloadLibrary.VideoMovies(mod);
            Contents.Add(new DetailLine("Video theme",
                movies is { Count: > 0 } ? $"{movies.Count}: {string.Join(", ", movies)}" : "no videos"));
        }
        if (mod.HasMusic) Contents.Add(new DetailLine("Music theme", DownloadLibrary.MusicLine(mod)));
        if (mod.HasSong && DownloadLibrary.ModJson(mod)["music song"] is JsonObject details)
            Contents.Add(new DetailLine("Song", string.Join(" · ",
                new[] { details["song"]?.ToString(), details["artist"]?.ToString(), details["album"]?.ToString() }
                    .Where(t => !string.IsNullOrEmpty(t)))));
        if (!theme)
        {
            // Each wrestler path is cut to its last folder name, after any trailing slash is
            // trimmed.
            Contents.Add(new DetailLine("Wrestlers", mod.Wrestlers.Count > 0
                ? string.Join("\n", mod.Wrestlers.Select(w =>
                    Path.GetFileName(w.TrimEnd('/')) + " · " + ProjectPlaces.MadeForWords(mod.Places.GetValueOrDefault(w), false)))
                : "none"));
            Contents.Add(new DetailLine("Moves", mod.Moves.Count.ToString()));
        }
        // A mod that might need another mod says which, and whether the tool has it.
        try
        {
            // The needs list is read from the staged package's mod data. Each non-empty id is
            // looked up among downloaded mods, and any failure leaves Needs with whatever was
            // added before it.
            var needs = DownloadLibrary.ModJson(DownloadLibrary.Read(package.Staged))["needs"] as JsonArray ?? new JsonArray();
            foreach (var node in needs)
            {
                if (node?.ToString() is not { Length: > 0 } id) continue;
                Needs.Add(DownloadLibrary.FindById(_main.Home, id) is { } have
                    ? id + ": in the tool (" + have.Title + ")"
                    : id + ": not in the tool yet (import it too)");
            }
        }
        catch { }
        OnPropertyChanged(nameof(HasNeeds));
        // Songs are used inside music themes, while arena-only mods name their parts through
        // ArenaThings.
        ImportHint = mod.HasSong && theme
            ? "It goes into Music files under Downloaded: choose it in a music theme to use it."
            : !theme
            ? (mod.Arenas.Count > 0 && mod.Wrestlers.Count == 0
                ? $"It goes into the mod kit under Downloaded: open its {ArenaThings(mod)} to change {(ArenaThings(mod) == "arena" ? "it" : "them")}. Nothing goes into a project until you add it."
                : mod.Arenas.Count > 0
                ? "It goes into the mod kit under Downloaded: open its wrestlers and arenas to change them, or use its moves in custom ones. Nothing goes into a project until you add it."
                : WrestlersHint)
            : "It goes into the mod kit under Downloaded: open its " + ThemeWords(mod) + " to change it. Nothing goes into a project until you add it.";
        // Says what a replacing import removes along with the user's changes to it.
        ReplaceHint = !theme
            ? (mod.Arenas.Count > 0 && mod.Wrestlers.Count == 0
                ? "Its arenas, fly-ins, sound sets and pictures go, the changes too."
                : mod.Arenas.Count > 0
                ? "Its wrestlers, arenas and everything made from it go, the changes too."
                : "Its wrestlers, profiles, models and pictures go, the changes too.")
            : $"Its {ThemeWords(mod)} goes{(mod.HasVideos ? ", with the videos it brought" : mod.HasMusic || mod.HasSong ? ", with the songs it brought" : "")}, the changes too.";
        // KeepBoth is reset on each open, so replacing must be chosen again every time.
        HasExisting = package.Existing is not null;
        KeepBoth = true;
        ExistingText = package.Existing is { } existing
            ? "You have " + existing.Title + (package.Changed.Count > 0
                ? ", and you changed " + string.Join(", ", package.Changed) + "."
                : ".")
            : "";
        Dialog = Kind.Import;
    }

    /// <summary>
    /// Song is checked before music and music before menus. A mod reaching the last case is taken
    /// to have videos.
    /// </summary>
    private static string ThemeWords(DownloadedMod mod) =>
        mod.HasSong ? "song" :
        mod.HasMusic ? "music theme" :
        mod.HasMenus && mod.HasVideos ? "menu theme and video theme" :
        mod.HasMenus ? "menu theme" :
        "video theme";

    /// <summary>What an arena mod brings with it ("arena, fly-in and sound set"), for
    /// naming what the import holds.</summary>
    private static string ArenaThings(DownloadedMod mod)
    {
        // Builds a list such as "arena, fly-in and sound set". For example, 2 arenas, 1 fly-in and
        // no sound sets gives "arenas and fly-in".
        var facts = mod.Arenas.Select(a => DownloadLibrary.ArenaFacts(mod, a)).ToList();
        string Word(string one, int n) => n == 1 ? one : one + "s";
        var parts = new List<string> { Word("arena", facts.Count) };
        var flyIns = facts.Count(f => f.FlyIn is not null);
        if (flyIns > 0) parts.Add(Word("fly-in", flyIns));
        var soundSets = facts.Count(f => f.Sounds is not null);
        if (soundSets > 0) parts.Add(Word("sound set", soundSets));
        return parts.Count == 1 ? parts[0]
            : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1];
    }

    /// <summary>
    /// _package is cleared afterwards, so a later Cancel or OpenImport can't discard what was just
    /// imported.
    /// </summary>
    public DownloadedMod? ImportNow(bool replace)
    {
        var done = DownloadLibrary.Import(_main.Home, _package, replace);
        _package = null;
        return done;
    }

    [ObservableProperty]
    private string _importHint = WrestlersHint;

    [ObservableProperty] private string _replaceHint = "Its wrestlers, profiles, models and pictures go, the changes too.";

    /// <summary>The line shown once the export or import is done.</summary>
    [ObservableProperty] private string _doneLine = "";
    /// <summary>
    /// Holds the zip path after an export or the imported folder after an import, for ShowDone.
    /// </summary>
    private string _done = "";

    /// <summary>
    /// Closes any form and drops the staged package.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        DownloadLibrary.Discard(_package); // take the staging back with it
        _package = null;
        Dialog = Kind.None;
    }

    /// <summary>Is there one already here?</summary>
    [ObservableProperty] private bool _hasExisting;
    [ObservableProperty] private string _importLine = "";
    [ObservableProperty] private string _existingText = "";
    [ObservableProperty] private bool _keepBoth = true;

    /// <summary>
    /// Runs only when the form switches to Export. It reads the history by folder, or by song file,
    /// and sets Version to the next one; setting Version renames the zip through OnVersionChanged.
    /// </summary>
    partial void OnDialogChanged(Kind value)
    {
        if (value != Kind.Export) return;
        _versions = ExportVersions.Of(VersionFolder, _main.Home.Root, VersionSong);
        Version = ExportVersions.Next(_versions);
        // Raised by hand because _versions has changed even when the proposed Version is the same
        // as before.
        OnPropertyChanged(nameof(VersionProblem));
        OnPropertyChanged(nameof(HasVersionProblem));
        OnPropertyChanged(nameof(VersionLine));
        OnPropertyChanged(nameof(CanConfirm));
    }

    partial void OnVersionChanged(string value)
    {
        // Keeps whatever folder the path already has and rebuilds only the file name, with the
        // same infix OpenExport used. Songs, wrestlers and arenas have no infix, so they get "name
        // version".
        if (ExportName.Length > 0 && Dialog == Kind.Export && Path.GetDirectoryName(ExportPath) is { } folder)
            ExportPath = Path.Combine(folder, ModExport.SafeName(
                _theme is not null ? ExportName + " menus " + value.Trim()
                : _videoTheme is not null ? ExportName + " videos " + value.Trim()
                : _musicTheme is not null ? ExportName + " music " + value.Trim()
                : ExportName + " " + value.Trim()) + ".zip");
    }

    /// <summary>
    /// Redraws the picker so the "now" mark follows the new MadeFor.
    /// </summary>
    partial void OnMadeForChanged(string value) => ShowMadeForChoices();

    [RelayCommand]
    private async Task Confirm()
    {
        Error = "";
        try
        {
            switch (Dialog)
            {
                // An Export with no item set falls through to default and closes.
                case Kind.Export when _item is not null || _arena is not null || _theme is not null || _videoTheme is not null || _musicTheme is not null || _song is not null:
                    var path = ExportPath.Trim();
                    // Checks run in a set order: the version first, then a full path, then the
                    // ".zip" ending, then that the folder exists. The first failure stops the
                    // export with its message.
                    if (HasVersionProblem)
                    {
                        Error = VersionProblem;
                        return;
                    }
                    if (path.Length == 0 || !Path.IsPathFullyQualified(path))
                    {
                        Error = "Choose where to save it.";
                        return;
                    }
                    if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) path += ".zip";
                    var dir = Path.GetDirectoryName(path);
                    if (dir is null || !Directory.Exists(dir))
                    {
                        Error = "That folder isn't there.";
                        return;
                    }
                    // The same item order as VersionFolder is used here, so the zip and the
                    // version history are kept for the same item.
                    var done = _theme is not null ? ExportNow(_theme, path, Version)
                        : _videoTheme is not null ? ExportNow(_videoTheme, path, Version)
                        : _musicTheme is not null ? ExportNow(_musicTheme, path, Version)
                        : _song is not null ? ExportNow(_song, path, Version)
                        : _arena is not null ? await ExportNowAsync(_arena, path, Version, MadeFor)
                        : ExportNow(_item!, path, Version, MadeFor);
                    // A non-null result is an error message, and the form stays open for another
                    // try.
                    if (done is not null)
                    {
                        Error = done;
                        return;
                    }
                    // The version and folder are saved only after a successful zip, so a failed
                    // export leaves the history unchanged.
                    ExportVersions.Add(Version.Trim(), VersionFolder, _main.Home.Root, VersionSong);
                    var settings = _main.Home.LoadSettings();
                    settings["exportFolder"] = dir;
                    _main.Home.SaveSettings(settings);
                    _done = path;
                    Title = ExportName + " is exported";
                    // Shown in whole kilobytes, so 153,600 bytes gives "150 KB".
                    DoneLine = path + " · " + $"{new FileInfo(path).Length / 1024.0:0} KB";
                    Dialog = Kind.Exported;
                    break;

                case Kind.Import when _package is not null:
                    // The existing mod is replaced only when there is one and the user has turned
                    // off KeepBoth.
                    var imported = ImportNow(HasExisting && !KeepBoth);
                    _done = imported!.Folder;
                    Title = imported.Title + " is in the tool";
                    // The message follows ThemeWords' order: song, then music theme. Next come
                    // mods with any wrestlers, arenas or moves, and last menu and video themes,
                    // worded as "it" or "them".
                    DoneLine = imported.HasSong
                        ? "The song is in Music files, under Downloaded: choose it in a music theme to use it."
                        : imported.HasMusic
                        ? "Its music theme is on the Music page (its songs in Music files), marked as from " +
                          imported.Title + ": open it to change it, or add it to a project."
                        : !(imported.HasMenus || imported.HasVideos) || imported.Wrestlers.Count != 0 ||
                          imported.Arenas.Count != 0 || imported.Moves.Count != 0
                        ? imported.Wrestlers.Count > 0 && imported.Arenas.Count > 0
                            ? "Its wrestlers and arenas are on the Wrestlers and Arenas pages, marked as from " +
                              imported.Title + ": open them to change them, or add them to a project."
                            : imported.Arenas.Count > 0
                                ? $"Its {(imported.Arenas.Count == 1 ? "arena is" : "arenas are")} on the Arenas page, marked as from {imported.Title}, with {(imported.Arenas.Count == 1 ? "its" : "their")} fly-ins and sound sets: open them to change them, or add them to a project."
                                : imported.Wrestlers.Count > 0
                                    ? "Its wrestlers are on the Wrestlers page, marked as from " + imported.Title +
                                      ": open them to change them, or add them to a project."
                                    : "Its moves are in the move picker, under Downloaded."
                        : (imported.HasMenus ? "Its menu theme is on the Menus page" : "") +
                          (imported.HasMenus && imported.HasVideos ? " and its" : imported.HasVideos ? "Its" : "") +
                          (imported.HasVideos ? " video theme " + (imported.HasMenus ? "" : "is ") +
                            "on the Videos page (its videos in Video files)" : "") + ", marked as from " +
                          imported.Title + ": open " + ((imported.HasMenus && imported.HasVideos) ? "them" : "it") +
                          " to change " + ((imported.HasMenus && imported.HasVideos) ? "them" : "it") +
                          ", or add " + ((imported.HasMenus && imported.HasVideos) ? "them" : "it") + " to a project.";
                    Dialog = Kind.Imported;
                    // The roster is always reloaded; the other pages are reloaded only for the
                    // kinds of content the mod brought.
                    _main.Roster.Reload();
                    if (imported.Arenas.Count > 0) _main.ArenasChanged();
                    if (imported.HasMenus) _main.Menus.Reload();
                    if (imported.HasMusic || imported.HasSong)
                    {
                        _main.Music.Reload();
                        _main.MusicFiles.Reload();
                    }
                    if (imported.HasVideos)
                    {
                        _main.Videos.Reload();
                        _main.VideoFiles.Reload();
                    }
                    break;

                // Reached by Done on either finished screen, and by Import when nothing was
                // staged.
                default:
                    Dialog = Kind.None;
                    break;
            }
        }
        catch (Exception e)
        {
            // Any exception is shown in Error, and the dialog stays on its current form.
            Error = e.Message;
        }
    }

    [RelayCommand]
    private void ShowDone()
    {
        // After an export, Explorer opens with the zip selected. Otherwise the imported folder is
        // opened if it exists.
        if (Dialog == Kind.Exported && File.Exists(_done))
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _done + "\"");
        else if (Directory.Exists(_done))
            MainViewModel.OpenFolder(_done);
    }
}
