using Alrovio.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Alrovio.App.Services;
using Alrovio.App.Views;

namespace Alrovio.App.ViewModels;

/// One page of the menus editor.
public partial class MenuScreenPageViewModel : ObservableObject
{
    // ---- what Back waits on while there are changes the file was not saved with -----------

    [RelayCommand]
    private void UnsavedSave()
    {
        AskingUnsaved = false;
        Save();
        // Save can leave Dirty set, and then the waiting step does not run; it is dropped either
        // way.
        if (!Dirty) _afterUnsaved?.Invoke();   // a save that failed stays on the page
        _afterUnsaved = null;
    }

    [RelayCommand]
    private void UnsavedDiscard()
    {
        // Discarding runs the waiting step straight away, without saving.
        AskingUnsaved = false;
        _afterUnsaved?.Invoke();
        _afterUnsaved = null;
    }

    [RelayCommand]
    private void UnsavedCancel()
    {
        AskingUnsaved = false;
        // Clearing the step here means a later Save or Discard cannot run it.
        _afterUnsaved = null;   // and stay on the page, with what was made of it still on it
    }

    [RelayCommand]
    private void Back() => WhenSaved(() => _theme.CloseScreen());

    public bool IsGeneral => Screen.Group == "GENERAL";
    /// <summary>
    /// Song-box and pages with more than one view choose their view themselves, not by screen.
    /// </summary>
    public bool IsGeneralAuto => IsGeneral && Screen.Key != "song-box" && Views.Count <= 1;

    // ---- the chips: the screens, or the views, the page can be seen on ---------------------
    public ObservableCollection<MenuChipGroup> ChipGroups { get; } = [];
    /// <summary>
    /// Chips show only when there are two or more across all groups.
    /// </summary>
    public bool HasChips => ChipGroups.Sum(g => g.Chips.Count) > 1;

    private void BuildChips()
    {
        ChipGroups.Clear();
        // HasChips is still raised here, since the groups were just cleared.
        if (InAMatch || RowIsTips) { OnPropertyChanged(nameof(HasChips)); return; }
        var groups = new List<(string Title, List<MenuShownChip> Chips)>();
        // A GENERAL page's own screen is decided by the chip lit, so its chips say the screen;
        // any other page's chips say the view of the screen.
        if (IsGeneralAuto)
            foreach (var s in SeenOnScreens)
                Add(s.Name, s == SeenOn, () => { SeenOn = s; });
        else
            foreach (var v in Views)
                Add(v.Name, _elsewhere == null && v.Key == View?.Key, () => { View = v; });
        foreach (var g in groups) ChipGroups.Add(new MenuChipGroup(g.Title, g.Chips));
        OnPropertyChanged(nameof(HasChips));

        void Add(string name, bool isShown, Action pick)
        {
            var chip = new MenuShownChip { Name = name, IsOn = isShown, Choose = pick };
            // Every chip goes into one untitled group.
            if (groups.Count == 0) groups.Add(("", new List<MenuShownChip>()));
            groups[^1].Chips.Add(chip);
        }
    }

    // ---- the story card ---------------------------------------------------------------------

    public bool RowIsStoryCard => Row?.Key == StoryCardRow;
    public bool StoryCardNone => MenuThemePictures.Text(_shared, "story card") == "none";

    [RelayCommand] private void StoryCardGame() => SetStoryCard(false);
    [RelayCommand] private void StoryCardPlain() => SetStoryCard(true);

    private void SetStoryCard(bool none)
    {
        // Choosing the state already set adds no Remember or Changed call.
        if (none == StoryCardNone) return;
        Remember();
        // "none" is stored under the key; the game card is the key being absent.
        if (none) _shared["story card"] = "none";
        else _shared.Remove("story card");
        OnPropertyChanged(nameof(StoryCardNone));
        Changed(false);
    }

    private string? MessageViewKey()
    {
        if (!RowIsTips || Tile?.Tip == null) return null;
        return $"memory-card~{Tiles.IndexOf(Tile)}";
    }

    // ---- the tabs: the screens of the page's group -----------------------------------------

    public string PageTitle => Screen.Group;
    public ObservableCollection<MenuPageTab> Tabs { get; } = [];
    /// <summary>
    /// A group of one screen shows no tabs.
    /// </summary>
    public bool HasTabs => Tabs.Count > 1;

    private void BuildTabs()
    {
        Tabs.Clear();
        // A screen with no entry counts as 0 changes, so its tab is not marked.
        var changes = Item.ChangesByScreen;
        foreach (var screen in MenuCatalogue.Screens.Where(s => s.Group == Screen.Group))
            Tabs.Add(new MenuPageTab
            {
                Screen = screen,
                IsOn = screen.Key == Screen.Key,
                IsChanged = changes.GetValueOrDefault(screen.Key) > 0,
                Page = this,
            });
        OnPropertyChanged(nameof(HasTabs));
    }

    public void OpenTab(MenuScreen screen)
    {
        // Picking the tab already shown does nothing and never asks about unsaved changes.
        if (screen.Key == Screen.Key) return;
        WhenSaved(() =>
        {
            _theme.Refresh();
            _theme.OpenScreen(screen);
        });
    }

    public void OpenGeneral(MenuScreen screen)
    {
        // Taken before the page changes, so the newly opened page is lit on the screen it was
        // entered from.
        var from = Screen.Key;
        WhenSaved(() =>
        {
            _theme.Refresh();
            _theme.OpenScreen(screen);
            _theme.ScreenPage?.SeeOn(from);
        });
    }

    public ObservableCollection<MenuScreen> SeenOnScreens { get; } = [];
    public bool HasSeenOn => IsGeneral && SeenOnScreens.Count > 0;

    /// The screens that show the font the row sets.
    private string[]? FontScreens => Row?.Key switch
    {
        MenuFontRow => ["main-menu", "choose-match", "tutorial", "post-match", "develop", "story-loading", "gallery", "home-message"],
        HeaderFontRow => ["select", "options", "teams", "story-end-save", "match"],
        BannerFontRow => ["high-scores", "match"],
        _ => ["main-menu", "options", "high-scores", "select", "stage", "home", "match"],
    };

    /// Every piece the page has to hand — the picked tile's stack, or on its own the piece
    /// the tile is about.
    private IReadOnlyList<MenuPiece> PickedPieces => Tile?.Line ?? (IReadOnlyList<MenuPiece>)(Tile?.Piece is { } p ? [p] : Array.Empty<MenuPiece>());

    /// Which view of the given screen draws any one of the pieces, or null when none does.
    private static string? DrawnOn(IEnumerable<MenuPiece> pieces, string screen)
    {
        var names = pieces.SelectMany(MenuCatalogue.DrawnAs).ToHashSet();
        return MenuCatalogue.PageViewsOf(screen).Select(v => v.Key)
            .FirstOrDefault(k => MenuScreenDraw.Places(k).Any(p => names.Contains(p.Piece)));
    }

    private void ShowSeenOn()
    {
        if (!IsGeneralAuto) return;
        // FontScreens' default arm also covers a null row, so it never yields null and the !
        // holds.
        var screens = (IsWordsAndColours ? FontScreens!.ToList()
                : PickedPieces.SelectMany(MenuCatalogue.ScreensOf).Distinct().ToList())
            .Select(MenuCatalogue.Screen).OfType<MenuScreen>()
            .Where(s => s.Group != "GENERAL").DistinctBy(s => s.Key)
            .Where(s => IsWordsAndColours ? MenuCatalogue.ViewsOf(s.Key).Any(v => MenuScreenDraw.Places(v.Key).Any())
                                          : DrawnOn(PickedPieces, s.Key) != null)
            .ToList();
        // On memory-card, home-message is dropped whenever match-complete is listed.
        if (Screen.Key == "memory-card")
            if (screens.Any(s => s.Key == "match-complete"))
                screens = screens.Where(s => s.Key != "home-message").ToList();
        var was = SeenOn?.Key;
        // The flag stays up only while SeenOn is assigned below, and is lowered before
        // UpdateInView and BuildChips.
        _settingSeenOn = true;
        // The bound list is rebuilt only when the keys or their order differ.
        if (!screens.Select(s => s.Key).SequenceEqual(SeenOnScreens.Select(s => s.Key)))
        {
            SeenOnScreens.Clear();
            foreach (var s in screens) SeenOnScreens.Add(s);
        }
        // The screen the page was opened from stands lit first, once; after that the one
        // lit before, so entering a page from one view does not light another first.
        var want = _seeOnFirst;
        var first = want == null ? null : screens.FirstOrDefault(s => s.Key == want);
        // _seeOnFirst is used up only when its screen is in the list; otherwise it waits for a
        // later call.
        if (first != null) _seeOnFirst = null;
        SeenOn = first
            ?? screens.FirstOrDefault(s => s.Key == was)
            ?? screens.FirstOrDefault(s => s.Key == "main-menu")
            ?? screens.FirstOrDefault();
        _settingSeenOn = false;
        UpdateInView();
        BuildChips();
        OnPropertyChanged(nameof(HasSeenOn));
    }

    /// Opens the page on the given screen, so the page shows what it is made of there
    /// rather than of whichever of its screens comes first.
    public void SeeOn(string screen)
    {
        _seeOnFirst = screen;
        // The first piece of the page that this screen draws picks its row and tile.
        foreach (var row in ThisOnly.Concat(OnOthers))
        {
            // Rows are tried ThisOnly first, then OnOthers; the first row with a piece this screen
            // draws wins.
            var piece = row.Pieces.FirstOrDefault(p => DrawnOn([p], screen) != null);
            if (piece == null) continue;
            PickRow(row);
            // The tile holds the piece either as its own piece or within its stack.
            PickTile(Tiles.FirstOrDefault(t => t.Piece == piece || (t.Line?.Contains(piece) ?? false)));
            break;
        }
        if (!IsGeneralAuto)
        {
            // A view matches on its exact key, or on a key that starts with the screen followed by
            // "~" or "-".
            var view = Views.FirstOrDefault(v => v.Key == screen || v.Key.StartsWith(screen + "~") || v.Key.StartsWith(screen + "-"));
            if (view != null) View = view;
        }
        ShowSeenOn();
        Redraw();
    }

    internal static IEnumerable<string> SongBoxViews() => MenuCatalogue.ViewsOf("song-box").Select(v => v.Key);

    /// On the song box, a view that draws none of the picked tile's pieces picks the first
    /// tile it does draw.
    private void PickSongBoxInView()
    {
        if (Screen.Key != "song-box" || Tile == null) return;
        var drawn = MenuScreenDraw.Places(ViewKey, true).Select(p => p.Piece).ToHashSet();
        // Nothing changes when the view shown already draws one of the picked pieces.
        if (PickedPieces.SelectMany(MenuCatalogue.DrawnAs).Any(drawn.Contains)) return;
        var tile = Tiles.FirstOrDefault(t => (t.Line ?? [t.Piece]).SelectMany(MenuCatalogue.DrawnAs).Any(drawn.Contains));
        if (tile != null) PickTile(tile);
    }

    private string? GeneralViewKey()
    {
        if (!IsGeneralAuto) return null;
        if (PickedPieces.Count > 0)
        {
            // A view of the shown screen that shows the pieces, if it has one, before another
            // view's: entering a screen does not put it into a view it has not got.
            if (SeenOn is { } shown && DrawnOn(PickedPieces, shown.Key) is { } own) return own;
            // Otherwise any screen of the layout whose view draws them.
            if (AnyViewDrawing(PickedPieces.SelectMany(MenuCatalogue.DrawnAs).ToHashSet()) is { } shownInGeneral)
                return shownInGeneral;
        }
        if (Screen.Key == "colours" && SeenOn?.Key == "match"
            && MenuScreenDraw.Places(ColoursInAMatch).Any())
            return ColoursInAMatch;
        // Otherwise the shown screen's main view.
        return SeenOn is { } general ? MenuCatalogue.MainView(general.Key) : null;
    }

    private void FollowTile()
    {
        var songBox = Screen.Key == "song-box";
        _pickedPlace = null;
        _elsewhere = null;
        // A GENERAL auto page follows the tile only by choosing the screen it is seen on.
        if (IsGeneralAuto) { ShowSeenOn(); return; }
        if (PickedPieces.Count == 0 || RowIsTips) return;
        var names = PickedPieces.SelectMany(MenuCatalogue.DrawnAs).ToHashSet();
        // The view shown already draws the tile.
        if (MenuScreenDraw.Places(ViewKey, songBox).Any(p => names.Contains(p.Piece))) return;
        if (InAMatch && ShowMatchViewWith(names)) return;
        // Otherwise a view of the page that draws it is shown.
        if (!InAMatch && HasViews && Views.FirstOrDefault(p => MenuScreenDraw.Places(p.Key).Any(x => names.Contains(x.Piece))) is { } chosen) { View = chosen; return; }
        // Only a tile of exactly one piece is given a place of its own.
        if (PickedPieces.Count != 1 || PickedPieces[0].IsJoined) return;
        var picked = PickedPieces[0];
        var pickedCarrier = MenuLayout.Places.FirstOrDefault(p => p.Piece == picked.Name);
        var mine = MenuScreenDraw.Places(ViewKey, songBox);
        // When the view shown is on the same screen as the piece's layout place, that place is
        // used as it stands.
        if (pickedCarrier != null && mine.FirstOrDefault()?.Screen == pickedCarrier.Screen)
        {
            _pickedPlace = (null, pickedCarrier with { Shown = true });
            return;
        }
        var imprinted = Tiles.Where(t => t.IsPicked).Select(t => t.Piece.Name).ToHashSet();
        var next = InPlaceOf(ViewKey);
        if (next == null && !InAMatch && HasViews
            && Views.FirstOrDefault(p => MenuScreenDraw.Places(p.Key).Any(x => names.Contains(x.Piece))) is { } inView)
        {
            View = inView;
            next = InPlaceOf(inView.Key);
        }
        if (next != null)
        {
            // The layout's own place for the piece comes before one worked out from the place it
            // replaces.
            _pickedPlace = (next, pickedCarrier is null
                ? InPlaceOf(next, picked)
                : pickedCarrier with { Shown = true });
            return;
        }
        // The page's views put it nowhere: it is shown on a screen that draws it.
        if (!InAMatch && AnyViewDrawing(names) is { } onOutside)
        {
            _elsewhere = onOutside;
            return;
        }
        // Otherwise on the screen of its place in the layout.
        if (!InAMatch && pickedCarrier != null)
        {
            _elsewhere = pickedCarrier.Screen;
            _pickedPlace = (null, pickedCarrier with { Shown = true });
        }
    }

    internal bool PickedHasPlace => _pickedPlace != null;

    /// The first screen the layout shows any of the pieces on whose view draws them.
    private static string? AnyViewDrawing(HashSet<string> names)
        => MenuLayout.Places.Where(p => p.Shown && names.Contains(p.Piece)).Select(p => p.Screen).Distinct()
            .FirstOrDefault(key => MenuScreenDraw.Places(key).Any(p => names.Contains(p.Piece)));

    /// The place a piece takes where another one stood: centred on the old place, scaled as
    /// the old piece was, with the texture the layout gives the new piece. A word keeps the
    /// old place as it was.
    private static MenuPlace InPlaceOf(MenuPlace old, MenuPiece to)
    {
        // The texture comes from the new piece's own layout place when it has a non-zero one;
        // otherwise the old place's is kept.
        var tex = MenuLayout.Places.FirstOrDefault(p => p.Piece == to.Name && p.Tex0 != 0)?.Tex0 ?? old.Tex0;
        // Without both UVs, or for a word, only the piece name changes and the old bounds stay.
        if (old.IsWord || to.Uv is not { } a || MenuCatalogue.Piece(old.Piece)?.Uv is not { } b)
            return old with { Piece = to.Name };
        // Scale is the old place's size per unit of the old piece's UV; Math.Max(1, ...) keeps a
        // zero-width or zero-height UV from dividing by zero.
        var scaleX = (old.X1 - old.X0) / Math.Max(1, b.Right - b.Left);
        var scaleY = (old.Y1 - old.Y0) / Math.Max(1, b.Bottom - b.Top);
        var cx = (old.X0 + old.X1) / 2d;
        var cy = (old.Y0 + old.Y1) / 2d;
        // The new piece's UV size at the old scale, centred on the old centre: old place 0..100
        // with old UV width 50 gives scale 2, and a new UV width of 30 gives 20..80.
        var halfW = (a.Right - a.Left) * scaleX / 2d;
        var halfH = (a.Bottom - a.Top) * scaleY / 2d;
        return old with
        {
            Piece = to.Name,
            X0 = cx - halfW,
            X1 = cx + halfW,
            Y0 = cy - halfH,
            Y1 = cy + halfH,
            Tex0 = tex,
        };
    }

    // ---- the tile strip: the tile above the page, and stepper ------------------------------

    public bool HasStepper => Tiles.Count > 1;
    /// <summary>
    /// Shown one-based, e.g. "2 of 5"; empty when no tile is picked.
    /// </summary>
    public string StepText => Tile == null ? "" : $"{Tiles.IndexOf(Tile) + 1} of {Tiles.Count}";

    [RelayCommand] private void StepBack() => Step(-1);
    [RelayCommand] private void StepNext() => Step(1);

    private void Step(int by)
    {
        if (Tile == null || Tiles.Count < 2) return;
        // Adding Tiles.Count keeps the sum non-negative before the modulo, so stepping back from
        // the first tile wraps to the last: with 3 tiles at index 0, (0 - 1 + 3) % 3 = 2.
        var i = (Tiles.IndexOf(Tile) + by + Tiles.Count) % Tiles.Count;
        PickTile(Tiles[i]);
    }

    private void ShowStep()
    {
        OnPropertyChanged(nameof(HasStepper));
        OnPropertyChanged(nameof(StepText));
    }

    // ---- the moments the match view shows -------------------------------------------------

    public ObservableCollection<MenuMoment> Moments { get; } = [];
}
