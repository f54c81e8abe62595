/*
 * Builds the main view model, which owns one child view model per page and passes itself to each
 * one. At start it links the recomp, either from the settings or from the folder beside the kit,
 * and then picks the first page. PageIndex selects the visible page, and the Is… flags are all
 * derived from it. Game data for the current link is read lazily on background tasks and cached
 * until RefreshLink drops the caches. RefreshLink also rereads the recomp's project list and keeps
 * the picked project. The author name is edited as a draft and saved to the settings only on
 * Confirm.
 */
using Alrovio.App.Services;
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.Core.Sound;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;

namespace Alrovio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Page numbers are indexes for PageIndex and are not in menu order. The Is…Kind checks below
    /// treat numeric ranges of them as one group, so any number placed inside a range joins that
    /// group.
    /// </summary>
    public const int ProjectPage = 29;
    public const int ArenasPage = 11;
    public const int ArenaEditorPage = 12;
    public const int StagePicturesPage = 13;
    public const int FlyInsPage = 14;
    public const int FlyInEditorPage = 15;
    public const int SoundsPage = 16;
    public const int SoundSetEditorPage = 17;
    public const int ArenaModelsPage = 18;
    public const int BlenderPluginPage = 19;
    public const int MenusPage = 20;
    public const int MenuThemePage = 21;
    public const int VideosPage = 22;
    public const int VideoThemePage = 23;
    public const int VideoFilesPage = 24;
    public const int MusicPage = 25;
    public const int MusicThemePage = 26;
    public const int MusicFilesPage = 27;
    public const int MusicSongPage = 28;
    public const int AnimationsPage = 0;
    public const int LinkedPage = 1;
    public const int SettingsPage = 2;
    public const int EditorPage = 4;
    public const int WrestlersPage = 5;
    public const int WrestlerEditorPage = 6;
    public const int RosterPage = 7;
    public const int RosterEditorPage = 8;
    public const int ModelsPage = 9;
    public const int PicturesPage = 10;
    /// <summary>
    /// An alias, so both names lead to the music files page.
    /// </summary>
    public const int ImportMusicPage = MusicFilesPage;
    public const int DefaultAttacker = 0;
    public const int DefaultReceiver = 9;
    public const double MinVolume = 0.05;
    public const double DefaultPanelWidth = 410d;
    public const double MinPanelWidth = 380d;

    /// <param name="home">The tool's home: its settings and the linked recomp folder.</param>
    public MainViewModel(ToolHome home)
    {
        Home = home;
        Linked = new LinkedGamesViewModel(this);
        Plugin = new BlenderPluginViewModel(this);
        Animations = new AnimationsViewModel(this);
        Wrestlers = new WrestlersViewModel(this);
        Roster = new RosterViewModel(this);
        Models = new ModelsViewModel(this);
        Pictures = new PicturesViewModel(this, stages: false);
        Arenas = new ArenasViewModel(this);
        StagePictures = new PicturesViewModel(this, stages: true);
        FlyIns = new FlyInsViewModel(this);
        ArenaModels = new ArenaModelsViewModel(this);
        Sounds = new SoundsViewModel(this);
        Menus = new MenusViewModel(this);
        AddMenuTheme = new AddMenuThemeViewModel(this);
        Videos = new VideosViewModel(this);
        VideoFiles = new VideoFilesViewModel(this);
        Music = new MusicViewModel(this);
        MusicFiles = new MusicFilesViewModel(this);
        AddToProject = new AddToProjectViewModel(this);
        Projects = new ProjectsViewModel(this);
        AddArena = new AddArenaViewModel(this);
        Share = new ShareViewModel(this);
        // This runs before RefreshLink, so a folder found beside the kit is checked and linked
        // during the same start.
        LinkTheGameBeside();
        RefreshLink();
        // With no link the start page is Linked games; otherwise it is the roster, which is loaded
        // only in that case.
        PageIndex = Link == null ? LinkedPage : RosterPage;
        if (PageIndex == RosterPage)
        {
            Roster.Reload(null);
        }
        // The author is taken only when the settings hold a JSON string under "author", and it is
        // trimmed. Anything else gives an empty name, which makes NeedsAuthor true.
        _author = Home.LoadSettings()["author"] is JsonValue named && named.TryGetValue(out string? text) ? text.Trim() : "";
        _settingsAuthor = _author;
        string[] arguments = Environment.GetCommandLineArgs();
        int wanted = Array.IndexOf(arguments, "--project");
        // For example, the arguments [exe, "--project", "Demo"] give wanted = 1, and 2 < 3 holds,
        // so the project "Demo" is opened. This happens only when a link exists and a value
        // follows the flag. The reload is not awaited.
        if (Link != null && wanted >= 0 && wanted + 1 < arguments.Length)
        {
            PageIndex = ProjectPage;
            _ = Projects.ReloadAsync(arguments[wanted + 1]);
        }
    }

    public ToolHome Home { get; }
    public AnimationsViewModel Animations { get; }
    public WrestlersViewModel Wrestlers { get; }
    public RosterViewModel Roster { get; }
    public ModelsViewModel Models { get; }
    public PicturesViewModel Pictures { get; }
    public ArenasViewModel Arenas { get; }
    public PicturesViewModel StagePictures { get; }
    public FlyInsViewModel FlyIns { get; }
    public ArenaModelsViewModel ArenaModels { get; }
    public SoundsViewModel Sounds { get; }
    public MenusViewModel Menus { get; }
    public AddMenuThemeViewModel AddMenuTheme { get; }
    public VideosViewModel Videos { get; }
    public VideoFilesViewModel VideoFiles { get; }
    public MusicViewModel Music { get; }
    public MusicFilesViewModel MusicFiles { get; }
    public AddToProjectViewModel AddToProject { get; }
    public ProjectsViewModel Projects { get; }
    public AddArenaViewModel AddArena { get; }
    public ShareViewModel Share { get; }
    public LinkedGamesViewModel Linked { get; }
    public BlenderPluginViewModel Plugin { get; }

    /// <summary>
    /// A single player shared by the view models; SoundPlayback plays through it.
    /// </summary>
    public SoundPlayer Player { get; } = new SoundPlayer();

    /// <summary>
    /// Changing PageIndex raises change notices only for the names listed here. A page flag left
    /// off this list is not announced when the page changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnimations), nameof(IsLinkedGames), nameof(IsSettings), nameof(IsEditor),
        nameof(IsAnimationsNav), nameof(IsWrestlers), nameof(IsWrestlerEditor), nameof(IsWrestlersNav), nameof(IsRoster),
        nameof(IsRosterEditor), nameof(IsRosterNav), nameof(IsModels), nameof(IsPictures), nameof(IsArenas),
        nameof(IsArenaEditor), nameof(IsArenasNav), nameof(IsStagePictures), nameof(IsFlyIns), nameof(IsFlyInEditor),
        nameof(IsFlyInsNav), nameof(IsSounds), nameof(IsSoundSetEditor), nameof(IsSoundsNav), nameof(IsArenaModels),
        nameof(IsBlenderPlugin), nameof(IsMenus), nameof(IsMenuTheme), nameof(IsMenusNav), nameof(IsVideos),
        nameof(IsVideoTheme), nameof(IsVideosNav), nameof(IsVideoFiles), nameof(IsMusic), nameof(IsMusicTheme),
        nameof(IsMusicNav), nameof(IsMusicFiles), nameof(IsMusicSong), nameof(IsMusicFilesPage), nameof(IsProjectsSide),
        nameof(IsBuildSide))]
    private int _pageIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWide), nameof(ShowImportButton))]
    private bool _isNarrow;

    [ObservableProperty] private MenuThemeViewModel? _menuTheme;
    [ObservableProperty] private VideoThemeViewModel? _videoTheme;
    [ObservableProperty] private MusicThemeViewModel? _musicTheme;
    [ObservableProperty] private MusicSongViewModel? _musicSong;
    [ObservableProperty] private ArenaEditorViewModel? _arenaEditor;
    [ObservableProperty] private SoundSetEditorViewModel? _soundSetEditor;
    [ObservableProperty] private FlyInEditorViewModel? _flyInEditor;
    [ObservableProperty] private RosterEditorViewModel? _rosterEditor;
    [ObservableProperty] private WrestlerEditorViewModel? _wrestlerEditor;
    [ObservableProperty] private EditorViewModel? _editor;
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private IReadOnlyList<AttireChoice> _attireList = Array.Empty<AttireChoice>();

    private Skeleton? _skeleton;
    private GameRanges? _ranges;
    private Task<MenuGamePictures>? _menuPictures;
    private MenuThemeDrawings? _themeDrawings;
    private int _pageDraws;
    private Task? _matchPicture;
    private string? _standardBackdropFrom;

    /// <summary>
    /// These caches map a key to a started load task, so callers that ask again receive the same
    /// task.
    /// </summary>
    private readonly Dictionary<(SelectPictureKind, int), Task<int[]>> _gamePixels = new();
    private readonly Dictionary<(SelectPictureKind, int), (int, int)> _gameSizes = new();
    private readonly Dictionary<string, Task<int[]>> _menuPixels = new();
    private readonly Dictionary<string, Bitmap> _menuScreens = new();
    private readonly Dictionary<string, Bitmap> _menuPieces = new();
    private readonly object _matchPictureLock = new();
    private readonly object _standardBackdropLock = new();
    private readonly Dictionary<int, Task<WrsModel>> _models = new();
    private readonly Dictionary<int, Task<ArenaRing>> _arenas = new();
    private readonly Dictionary<(string, long, DateTime, DateTime), Task<ArenaRing>> _wholeArenas = new();
    private readonly Dictionary<int, Task<ArenaRing>> _gameWhole = new();

    /// <summary>Links the recomp in the folder above the kit's own when no folder is set
    /// yet.</summary>
    private void LinkTheGameBeside()
    {
        // Returns early when a folder is already set, so the stored choice is kept.
        if (Home.RecompFolder != null)
        {
            return;
        }
        try
        {
            // The trailing separator is trimmed first, so GetDirectoryName returns the parent
            // folder rather than the base folder itself: "/opt/kit/" becomes "/opt/kit" and then
            // "/opt".
            string? beside = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Check returns the link and a problem; only a found link is stored.
            if (beside != null && RecompLink.Check(beside).Item1 is { } found)
            {
                Home.RecompFolder = found.Folder;
            }
        }
        catch
        {
        }
    }

    /// <summary>Who is working here, kept in the settings under "author".</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsAuthor))]
    private string _author = "";

    /// <summary>The name under edit: it takes effect with Confirm.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AuthorProblem), nameof(AuthorOk))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAuthorCommand))]
    private string _authorDraft = "";
    /// <summary>
    /// The name shown on the settings page; ConfirmAuthor copies Author into it.
    /// </summary>
    [ObservableProperty] private string _settingsAuthor;
    [ObservableProperty] private string _settingsAuthorProblem = "";
    /// <summary>Why the name under edit cannot be taken; empty while nothing is typed.</summary>
    public string AuthorProblem => AuthorDraft.Trim().Length == 0 ? "" : NameProblem(AuthorDraft);

    /// <summary>Whether there is a name to confirm.</summary>
    public bool AuthorOk => AuthorDraft.Trim().Length > 0 && NameProblem(AuthorDraft).Length == 0;

    /// <summary>Keeps the author in the settings.</summary>
    private void RememberAuthor(string name)
    {
        Author = name.Trim();
        // The whole settings object is loaded and saved again, so only "author" changes and every
        // other key is kept.
        JsonObject settings = Home.LoadSettings();
        settings["author"] = Author;
        Home.SaveSettings(settings);
    }

    /// <summary>
    /// The command is enabled only while AuthorOk holds, and AuthorDraft's attribute re-evaluates
    /// it on every edit.
    /// </summary>
    [RelayCommand(CanExecute = nameof(AuthorOk))]
    private void ConfirmAuthor()
    {
        RememberAuthor(AuthorDraft);
        SettingsAuthor = Author;
    }

    public bool NeedsAuthor => Author.Length == 0;

    /// <summary>The one rule of a name.</summary>
    private static string NameProblem(string name) => WorkLibrary.IdPart(name).Length == 0
        ? "Use at least one letter or number." : "";

    /// <summary>Where the recomp is.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLinked), nameof(LinkWarn), nameof(LinkStatus))]
    private RecompLink? _link;

    /// <summary>Why it is not, when it is not.</summary>
    [ObservableProperty] private string? _linkProblem;

    public bool IsLinked => Link != null;
    public bool LinkWarn => Link == null;
    public string LinkStatus => Link == null ? "Recomp not linked" : "Recomp linked";

    /// <summary>
    /// Holds one shared task per link: the first call starts it, and RefreshLink sets this back to
    /// null.
    /// </summary>
    private Task<(Game, Catalog, IReadOnlyDictionary<int, string>)>? _gameLoad;

    /// <summary>The game, its catalog and its endings, read once per link.</summary>
    public Task<(Game Game, Catalog Catalog, IReadOnlyDictionary<int, string> Endings)> LoadGameAsync()
    {
        // Link is copied first, so the task reads the game of the link that was current at call
        // time.
        RecompLink? link = Link;
        // With no link, a faulted task carrying FormatError is returned instead of a throw, so
        // callers see the error when they await. A faulted load stays cached until RefreshLink.
        return link == null
            ? Task.FromException<(Game, Catalog, IReadOnlyDictionary<int, string>)>(new FormatError("Link the recomp first (Linked games)."))
            : _gameLoad ??= Task.Run(() =>
            {
                Game game = link.OpenGame();
                Catalog catalog = new Catalog(game);
                IReadOnlyDictionary<int, string> endings = Spec.Endings(game);
                return (game, catalog, endings);
            });
    }

    private Task<IReadOnlyList<GameFlyIn>>? _flyInsLoad;

    /// <summary>The game's fly-ins, read once per link.</summary>
    public Task<IReadOnlyList<GameFlyIn>> LoadGameFlyInsAsync()
    {
        // Follows the same pattern as LoadGameAsync: the task is started once per link, and a
        // missing link gives a faulted task.
        RecompLink? link = Link;
        return link == null
            ? Task.FromException<IReadOnlyList<GameFlyIn>>(new FormatError("Link the recomp first (Linked games)."))
            : _flyInsLoad ??= Task.Run(() => GameFlyIns.Read(link.OpenGame()));
    }

    private Task<ArenaSoundFiles>? _arenaSounds;

    public Task<ArenaSoundFiles> ArenaSoundsAsync()
    {
        RecompLink? link = Link;
        return link == null
            ? Task.FromException<ArenaSoundFiles>(new FormatError("Link the recomp first (Linked games)."))
            : _arenaSounds ??= Task.Run(() => { Game game = link.OpenGame(); return new ArenaSoundFiles(SoundLibrary.Open(game), game); });
    }

    private ArenaSoundPlayback? _soundPlayback;

    /// <summary>
    /// Created once and never reset. It holds ArenaSoundsAsync itself rather than a task, so after
    /// a new link it still reaches the current cache.
    /// </summary>
    public ArenaSoundPlayback SoundPlayback => _soundPlayback ??= new ArenaSoundPlayback(ArenaSoundsAsync, Player);

    /// <summary>The game's fly-ins when they have been read already, otherwise null.</summary>
    public IReadOnlyList<GameFlyIn>? GameFlyInsNow => _flyInsLoad is { IsCompletedSuccessfully: true } loaded ? loaded.Result : null;

    public void RefreshLink()
    {
        (RecompLink? link, string? problem) = RecompLink.Check(Home.RecompFolder);
        // Every per-link cache is dropped after this, so the next loads read the newly linked
        // game.
        Link = link;
        LinkProblem = problem;
        _gameLoad = null;
        _flyInsLoad = null;
        _arenaSounds = null;
        _skeleton = null;
        _ranges = null;
        Stats = null;
        _attires = null;
        // _models is cleared under its own lock.
        lock (_models)
        {
            _models.Clear();
        }
        Linked.Refresh();
        RefreshProjects();
        TellRecompWhereIAm();
        // The attire list is reloaded only while the Linked games page is showing.
        if (IsLinkedGames)
        {
            LoadAttireListAsync();
        }
    }

    /// <summary>Writes the kit's own path into the recomp's data folder, unless a home is
    /// given through the environment.</summary>
    private void TellRecompWhereIAm()
    {
        // Nothing is written when there is no link, when ALROVIO_HOME is set and non-empty, or
        // when the process path is unknown.
        if (Link == null || Environment.GetEnvironmentVariable("ALROVIO_HOME") is { Length: > 0 } || Environment.ProcessPath is not { } mine)
        {
            return;
        }
        try
        {
            string note = Path.Combine(Link.DataDir, "mod-kit.txt");
            // The note is written only when it is missing or its trimmed text differs from this
            // path, so an unchanged note is left untouched.
            if (!File.Exists(note) || File.ReadAllText(note).Trim() != mine)
            {
                File.WriteAllText(note, mine + "\n");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The build-side page that ShowBuildSide returns to; it starts at the roster.
    /// </summary>
    private int _buildPage = RosterPage;

    public bool HasProjects => ProjectNames.Count > 0;

    private int _profileBack = WrestlersPage;

    public ObservableCollection<string> ProjectNames { get; } = [];

    public string ProjectTip => Project == null
        ? "No projects yet: make one on the settings app's Play page."
        : "Save to project puts things in " + Project + " first. Projects are made and played in the settings app.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProjectTip))]
    private string? _project;

    /// <summary>
    /// True only while RefreshProjects rewrites ProjectNames and Project.
    /// </summary>
    private bool _fillingProjects;

    /// <summary>The folder of the picked project where that kind's artwork goes.</summary>
    public string ArtworkFolder(string kind) => Path.Combine(ProjectSaver.RootOf(Link!), Project!, kind);

    /// <summary>Reads the recomp's projects again and keeps the picked one, or the one kept in
    /// the settings, when it is still there.</summary>
    public void RefreshProjects()
    {
        // Link may be null here, and ProjectSaver.List receives it as it is.
        List<string> names = ProjectSaver.List(Link).Select(p => p.Name).ToList();
        // The current pick wins; otherwise the "project" string from the settings is used, when
        // there is one.
        string? keep = Project ?? (Home.LoadSettings()["project"] is JsonValue saved && saved.TryGetValue(out string? text) ? text : null);
        _fillingProjects = true;
        try
        {
            // The list is rebuilt only when the names or their order differ, so an unchanged list
            // keeps its items.
            if (!ProjectNames.SequenceEqual(names))
            {
                ProjectNames.Clear();
                foreach (string name in names)
                {
                    ProjectNames.Add(name);
                }
            }
            // The picker is told again: a project picked before the list had it (just made, renamed) shows now.
            Project = null;
            // Matching ignores case: keep "demo" against ["Demo", "Other"] picks "Demo". With no
            // match the first name is taken, and with no names the pick is null.
            Project = names.FirstOrDefault(n => n.Equals(keep, StringComparison.OrdinalIgnoreCase)) ?? names.FirstOrDefault();
        }
        finally
        {
            // Reset in finally, so a throw cannot leave the flag set.
            _fillingProjects = false;
        }
        // Raised by hand, because HasProjects depends on the collection's count and no property
        // attribute announces it.
        OnPropertyChanged(nameof(HasProjects));
    }

    public bool IsProjectsSide => PageIndex == ProjectPage;

    public bool IsHeaderPage => PageIndex is LinkedPage or SettingsPage or BlenderPluginPage;

    /// <summary>
    /// The build side is every page that is neither the project page nor a header page.
    /// </summary>
    public bool IsBuildSide => PageIndex != ProjectPage && !IsHeaderPage;

    [RelayCommand]
    private async Task ShowProjectsSide()
    {
        // The page is switched before the reload is awaited, so the project page shows at once.
        PageIndex = ProjectPage;
        await Projects.ReloadAsync(null);
    }

    [RelayCommand]
    private void ShowBuildSide()
    {
        // Does nothing when already on the build side; otherwise it returns to the remembered
        // build page.
        if (!IsBuildSide)
        {
            PageIndex = _buildPage;
        }
    }

    /// <summary>
    /// Covers the animations page 0 and pages 4 to 10, the wrestler editor through pictures.
    /// </summary>
    public bool IsWrestlersKind => PageIndex == AnimationsPage || (PageIndex >= EditorPage && PageIndex <= PicturesPage);

    /// <summary>
    /// Pages 11 to 18: arenas through arena models, including the stage pictures, fly-ins and
    /// sounds pages with their editors.
    /// </summary>
    public bool IsArenasKind => PageIndex >= ArenasPage && PageIndex <= ArenaModelsPage;

    public bool IsMenusKind => PageIndex >= MenusPage && PageIndex <= MenuThemePage;

    public bool IsVideosKind => PageIndex >= VideosPage && PageIndex <= VideoFilesPage;

    public bool IsMusicKind => PageIndex >= MusicPage && PageIndex <= MusicSongPage;

    /// <summary>
    /// Only list pages are included, never editor or theme pages.
    /// </summary>
    public bool IsBuildList => PageIndex is AnimationsPage or WrestlersPage or RosterPage or ModelsPage or PicturesPage or ArenasPage or StagePicturesPage or FlyInsPage
        or SoundsPage or ArenaModelsPage or MenusPage or VideosPage or VideoFilesPage or MusicPage or MusicFilesPage;

    /// <summary>
    /// WrestlersPage 5 is both a list and a wrestlers kind, so this is true there;
    /// WrestlerEditorPage 6 is of the kind but not a list, so this is false.
    /// </summary>
    public bool IsWrestlersParts => IsBuildList && IsWrestlersKind;

    public bool IsArenasParts => IsBuildList && IsArenasKind;
}
