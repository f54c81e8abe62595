/*
 * Holds the editing state of one menu screen page: the chosen view, row and tile, the replace
 * dialog, font, tip and colour pickers, and unsaved-change tracking, as observable properties that
 * also refresh dependent properties and command availability. The constructor fills Views from the
 * catalogue and deep-copies the theme item's JSON through Load. It then builds rows, tabs and
 * moments and picks a starting row. ViewKey chooses the page key to show through a chain of
 * fallbacks. NameViews later replaces the placeholder view names with words fetched
 * asynchronously.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

public partial class MenuScreenPageViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly MenuThemeViewModel _theme;

    [ObservableProperty] private MenuView _view;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRow), nameof(RowTitle),
        nameof(ShowsPieces), nameof(RowIsTips), nameof(ShowsTiles), nameof(TileShowsWords),
        nameof(RowIsStoryCard))]
    private MenuPieceRow? _row;
    /// <summary>
    /// Changing the tile re-checks whether the AskReplace and BackToGame commands can run, besides
    /// refreshing HasTile and TileIsPicture.
    /// </summary>
    [ObservableProperty,
        NotifyPropertyChangedFor(nameof(HasTile), nameof(TileIsPicture)),
        NotifyCanExecuteChangedFor(nameof(AskReplaceCommand), nameof(BackToGameCommand))]
    private MenuPieceTile? _tile;
    [ObservableProperty] private Bitmap? _screenPicture;
    [ObservableProperty] private bool _showHelp;

    [ObservableProperty,
        NotifyPropertyChangedFor(nameof(WordsAsShown), nameof(WordsAllNormal), nameof(WordsAllHighlighted))]
    private int _wordsShown;
    private MenuDrawn? _drawn;
    private int _drawing;

    [ObservableProperty] private bool _replacing;
    [ObservableProperty] private Bitmap? _gamePicture;
    [ObservableProperty] private Bitmap? _yourPicture;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShapeNarrow))] private bool _shapeWide;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ColourGame))]
    private bool _colourNone;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFit))] private bool _replacingBackdrop;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFit))] private bool _replacingFrame;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFit), nameof(ShowShape))]
    private bool _replacingHeader;

    private const int ShownW = 300;
    private const int ShownH = 180;

    [ObservableProperty] private bool _askingUnsaved;
    private Action? _afterUnsaved;

    private const string StoryCardRow = "help:story-card";

    [ObservableProperty] private MenuScreen? _seenOn;
    private bool _settingSeenOn;
    private string? _seeOnFirst;

    private const string ColoursInAMatch = "match-scene-colours";

    private (MenuPlace, MenuPlace)? _pickedPlace;
    private string? _elsewhere;

    [ObservableProperty,
        NotifyPropertyChangedFor(nameof(ShowsHud), nameof(ShowsIntro), nameof(ShowsPopups), nameof(FighterShown))]
    private int _matchShow;
    private MenuMoment? _moment;

    private const string WinnerBannerRow = "winner:banner-font";
    private const string HighlightRow = "highlight";
    private const string MenuFontRow = "menu-font";
    private const string HeaderFontRow = "header-font";
    private const string BannerFontRow = "banner-font";

    [ObservableProperty] private bool _pickingFont;
    private bool _showingWords;
    private MenuPieceTile? _typing;

    private const string TipsRow = "memory-card:messages";
    private MenuTipLine? _typingLine;

    [ObservableProperty] private bool _pickingColour;
    private (int, int, int) _colourGame;
    [ObservableProperty] private double _colourHue;
    [ObservableProperty] private double _colourSaturation;
    [ObservableProperty] private bool _colourWheelDragging;
    private bool _colourSetting;

    public MenuThemeItem Item { get; private set; }
    public MenuScreen Screen { get; }

    public MenuScreenPageViewModel(MainViewModel main, MenuThemeViewModel theme, MenuThemeItem item, MenuScreen screen)
    {
        _main = main;
        _theme = theme;
        Item = item;
        Screen = screen;
        foreach (var view in MenuCatalogue.PageViewsOf(screen.Key))
        {
            // A view with an empty name gets a "…" placeholder, so every entry has a label until
            // NameViews supplies real words.
            Views.Add(view.Name.Length > 0 ? view : view with { Name = "…" });
        }
        // Requires PageViewsOf to return at least one view, because Views[0] is read directly.
        _view = Views[0];
        // NameViews is async void, so it runs synchronously only up to its first await, and
        // construction continues while the names load.
        NameViews();
        Load();
        BuildRows();
        BuildTabs();
        BuildMoments();
        UpdateInView();
        var rows = ThisOnly.Concat(OnOthers).ToList();
        // Prefers a row with a picture piece that already has an entry, then any row with a
        // picture piece, then the first row. If there are no rows at all, null is passed to
        // PickRow.
        var first = rows.FirstOrDefault(r => r.Pieces.Any(p => p.IsPicture && Entry(p) != null))
            ?? rows.FirstOrDefault(r => r.Pieces.Any(p => p.IsPicture))
            ?? rows.FirstOrDefault();
        PickRow(first);
        // _opening stays true through all the setup calls above and is cleared only after the
        // starting row is picked.
        _opening = false;
        Changed(false);
        NameWords();
    }

    private JsonObject _shared = new();
    private Dictionary<string, JsonObject> _files = [];
    private Dictionary<string, string> _added = [];
    private string _savedKey = "";

    public ObservableCollection<MenuView> Views { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChangedTag))]
    private string _changedTag = "";
    [ObservableProperty] private bool _showOutlines = true;
    private bool _opening = true;

    private readonly Stack<Snap> _undo = [];
    private readonly Stack<Snap> _redo = [];

    [ObservableProperty] private string _replaceTitle = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChosen)),
        NotifyCanExecuteChangedFor(nameof(UseThisCommand))]
    private string _chosenFile = "";
    [ObservableProperty] private string _chosenText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FitInside), nameof(FitFill), nameof(FitStretch))]
    private string _fit = "fit";
    [ObservableProperty] private string _replaceOn = "";
    [ObservableProperty] private string _yoursHeading = "";

    [ObservableProperty,
        NotifyPropertyChangedFor(nameof(FighterOne), nameof(FighterTwo), nameof(FighterThree), nameof(FighterFour))]
    private int _fighter = 1;
    /// <summary>
    /// The copy constructor gives this page its own dictionary, so changing samples here leaves
    /// StartingSamples as it was.
    /// </summary>
    private readonly Dictionary<int, string> _samples = new(StartingSamples);

    [ObservableProperty] private string _wordsText = "";
    [ObservableProperty] private string _wordsWarning = "";
    /// <summary>
    /// Starts at -1, which is outside any list index.
    /// </summary>
    private int _shownTip = -1;
    private readonly Dictionary<string, string> _gameWords = [];
    private Dictionary<string, (double, double)> _wordsBoxes = [];

    [ObservableProperty] private string _colourTitle = "";
    private string _colourFor = "";
    [ObservableProperty] private double _colourValue = 1;
    [ObservableProperty] private string _colourHex = "";

    private void Load()
    {
        // DeepClone means edits on _shared and _files leave Item's JSON nodes unchanged.
        _shared = (JsonObject)Item.Shared.DeepClone();
        _files = Item.ScreenFiles.ToDictionary(f => f.Key, f => (JsonObject)f.Value.DeepClone());
        _added = [];
        // Records the snapshot key of the state just loaded, as the baseline for later snapshots.
        _savedKey = Snapshot().Key;
    }

    public string ThemeName => Item.Name;

    /// <summary>
    /// A view choice is offered only when there are at least two views.
    /// </summary>
    public bool HasViews => Views.Count > 1;

    /// <summary>
    /// When the banner is shown and SeenOn is null or has key "match", the result is
    /// "match-victory". Otherwise the first non-null of these wins: MatchViewKey, MessageViewKey,
    /// GeneralViewKey (only while IsGeneralAuto), _elsewhere, the current View's key, then
    /// Screen.Key.
    /// </summary>
    private string ViewKey =>
        ShowsBanner && SeenOn?.Key is null or "match"
        ? "match-victory"
        : MatchViewKey() ??
            MessageViewKey() ??
            (IsGeneralAuto ? GeneralViewKey() : null) ??
                _elsewhere
                ?? View?.Key ?? Screen.Key;

    internal string ViewKeyShown => ViewKey;

    /// <summary>Names each page from the words of its name piece, cut to 40 characters.</summary>
    private async void NameViews()
    {
        // The catalogue list is read again so that index i lines up with the Views entries added
        // in the constructor.
        var all = MenuCatalogue.PageViewsOf(Screen.Key);
        for (var i = 0; i < all.Count; i++)
        {
            var name = all[i].NamePiece;
            // Views without a name piece, or whose piece is not in the catalogue, keep their
            // current name.
            if (name is not { Length: > 0 })
            {
                continue;
            }
            var file = MenuCatalogue.Piece(name);
            if (file is null)
            {
                continue;
            }
            var words = (await _main.MenuWordsAsync(file)).Trim();
            // Views can change while the await is pending. If it no longer holds index i, naming
            // stops and BuildChips is skipped.
            if (i >= Views.Count)
            {
                return;
            }
            // Empty words give "VIEW i". Text longer than 40 characters keeps its first 39 plus
            // "…", so a 50-character text becomes 40 characters.
            var named = all[i] with { Name = words.Length == 0
                ? $"VIEW {i}"
                : words.Length > 40 ? words[..39] + "…" : words };
            // The check runs before replacing the entry, because the renamed record no longer
            // equals the old one. Reassigning View keeps the selection on the new instance.
            var on = View?.Key == named.Key;
            Views[i] = named;
            if (on)
            {
                View = named;
            }
        }
        // Runs only when the loop finishes without the early return, after every view that could
        // be named has its name.
        BuildChips();
    }
}
