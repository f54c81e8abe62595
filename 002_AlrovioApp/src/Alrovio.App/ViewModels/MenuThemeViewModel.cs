using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
namespace Alrovio.App.ViewModels;
/// <summary>
/// One installed theme, opened: every menu screen it can change, some of
/// which the theme has already changed and some of which still answer with
/// SESSION's own art. Its pictures are read once, here, when the page is
/// opened, and every screen after that draws those same bitmaps.
/// </summary>
public partial class MenuThemeViewModel : ObservableObject
{
    readonly MainViewModel _main;

    public MenuThemeItem Item { get; private set; }

    public ObservableCollection<MenuScreenGroup> Groups { get; } = [];

    /// <summary>Words every shown tile's name must hold.</summary>
    [ObservableProperty] string _search = "";

    partial void OnSearchChanged(string value) => Show();

    /// <summary>The theme's pictures, read once when it is opened: the menus
    /// it shows draw from these, and every screen after that draws the same
    /// bitmaps rather than reading the folder again.</summary>
    public MenuThemeDrawings Drawings { get; private set; }

    /// <summary>Reads the theme's pictures afresh once it has been saved.</summary>
    public void ThemeSaved(MenuThemeItem item) =>
        Drawings = _main.PrepareMenuTheme(item, afresh: true);

    public MenuThemeViewModel(MainViewModel main, MenuThemeItem item)
    {
        _main = main; Item = item;
        // The pictures are read with afresh false here; only a save rereads them with afresh true.
        Drawings = main.PrepareMenuTheme(item, afresh: false);
        Show();
    }

    public string Name => Item.Name;
    public bool IsWide => Item.WideBackdrop;

    /// <summary>When it was filled in, in the same words the themes page
    /// uses: today says just the time.</summary>
    public string SavedText => Item.Saved.Date == DateTime.Today
        ? "saved today " + Item.Saved.ToString("HH:mm")
        : "saved " + Item.Saved.ToString("d MMM HH:mm");

    public string AllText => $"All · {MenuCatalogue.Screens.Count(IsTile)}";

    static bool IsTile(MenuScreen s) => true;

    string FontOf(string slot)
    {
        var fonts = Item.Shared["fonts"] as JsonObject;
        // A missing fonts object or slot gives an empty name; only the file name is shown, never
        // its folder.
        var name = fonts == null ? "" : MenuThemePictures.Text(fonts, slot) ?? "";
        return Path.GetFileName(name);
    }

    public string MenuFontText => FontOf("menu") is { Length: > 0 } menu ? menu : "original";
    public string HeaderFontText => FontOf("header") is { Length: > 0 } header ? header : "original";
    public string BannerFontText => FontOf("banner") is { Length: > 0 } banner ? banner : "original";
    public bool HasMenuFont => FontOf("menu").Length > 0;
    public bool HasHeaderFont => FontOf("header").Length > 0;
    public bool HasBannerFont => FontOf("banner").Length > 0;

    /// <summary>The colour the chosen rows are drawn with, or null when the
    /// theme leaves it to the game's own.</summary>
    System.ValueTuple<int, int, int>? Highlight =>
        MenuThemePictures.Rgb(Item.Shared["highlight"]);

    public bool HasHighlight => Highlight != null;

    /// <summary>
    /// Each channel prints as two upper-case hex digits, so 255, 239, 0 reads "#FFEF00".
    /// </summary>
    public string HighlightText => Highlight is (var r, var g, var b)
        ? $"#{r:X2}{g:X2}{b:X2}" : "original";

    /// <summary>The row's own swatch, in the theme's highlight colour or the
    /// game's yellow when it has none.</summary>
    public IBrush HighlightBrush
    {
        get
        {
            // With no theme colour the swatch falls back to 255, 239, 0, the game's yellow, so it
            // is never left blank.
            var (r, g, b) = Highlight ?? (255, 239, 0);
            return new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
        }
    }

    /// <summary>How many screens the theme changes.</summary>
    public string ChangedText =>
        $"Changed · {Item.ChangesByScreen.Count(c => c.Value > 0)}";

    /// <summary>`All` and `Changed` on the theme page: `Changed` down to the
    /// tiles this theme moves, `All` back to the whole catalogue.</summary>
    public bool ShowAll => !OnlyChanged;

    /// <summary>Shows every screen, changed or the game's own.</summary>
    [RelayCommand] void PickAll() { OnlyChanged = false; }

    /// <summary>Shows only the screens the theme changes.</summary>
    [RelayCommand] void PickChanged() { OnlyChanged = true; }

    /// <summary>Whether only what the theme changes is shown, off by
    /// default.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAll))]
    bool _onlyChanged;

    partial void OnOnlyChangedChanged(bool value) => Show();

    void Show()
    {
        // Search, the Changed filter, the wide switch and a refresh all rebuild every group from
        // scratch.
        Groups.Clear();
        // read once each rather than once per tile
        var counts = Item.ChangesByScreen;
        // Empty pieces are dropped, so an empty search keeps every tile, since All over no words
        // is true.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var group in MenuCatalogue.Groups)
        {
            var tiles = MenuCatalogue.Screens.Where(s => s.Group == group && IsTile(s))
                .Select(s => new MenuScreenTile { Screen = s,
                    Changes = counts.GetValueOrDefault(s.Key), Page = this })
                .Where(t => (!OnlyChanged || t.IsChanged)
                    && words.All(w => t.Name.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
            // A group with no tile left after filtering gets no heading at all.
            if (tiles.Count == 0) continue;
            // The heading counts the whole group, not just the tiles the search or filter left, so
            // it stays the same while typing.
            var countTotal = MenuCatalogue.Screens.Count(s => s.Group == group && IsTile(s));
            var countChanged = MenuCatalogue.Screens.Count(s => s.Group == group && IsTile(s) && counts.GetValueOrDefault(s.Key) > 0);
            Groups.Add(new MenuScreenGroup {
                Heading = $"{group} · {countTotal}" + (countChanged > 0 ? $" · {countChanged} changed" : ""),
                Tiles = tiles });
            // Each tile starts loading from the current pictures without being awaited, so tiles
            // may fill in after the page shows.
            foreach (var t in tiles) t.LoadAsync(Drawings);
        }

        // the summary rows read from the theme, so they are told it may
        // have changed
        foreach (var p in new[] { nameof(ChangedText), nameof(MenuFontText), nameof(HeaderFontText),
            nameof(BannerFontText), nameof(HasMenuFont), nameof(HasHeaderFont), nameof(HasBannerFont),
            nameof(HasHighlight), nameof(HighlightText), nameof(HighlightBrush) }) OnPropertyChanged(p);
    }

    /// <summary>Switches the screens between the wide and the narrow
    /// backdrop and draws them again.</summary>
    public void SeeWide(bool wide)
    {
        // The wide switch is static and shared by every open page, so nothing is redrawn when it
        // already matches.
        if (MenuScreenDraw.SeeWide == wide) return;
        MenuScreenDraw.SeeWide = wide;
        // The switch is set first, then the pictures are prepared again and the tiles and any open
        // screen are drawn from them.
        Drawings = _main.PrepareMenuTheme(Item, afresh: false);
        Show();
        ScreenPage?.SeenWideChanged();
        GalleriesPage?.SeenWideChanged();
    }

    /// <summary>Reads the theme again as it now stands on disk and draws the
    /// page again from it.</summary>
    public void Refresh()
    {
        // If the folder cannot be read, the theme already held is kept rather than lost.
        var picked = MenuThemeLibrary.Read(Item.Folder) ?? Item;
        Item = picked;
        Drawings = _main.PrepareMenuTheme(picked, afresh: false);
        // Show does not raise these three, so a reread theme raises them here.
        foreach (var p in new[] { nameof(Name), nameof(IsWide), nameof(SavedText) })
            OnPropertyChanged(p);
        Show();
    }

    /// <summary>Opens one screen from the page underneath it, to be done and
    /// come back from rather than navigated away from: the theme page stays
    /// where it was, search box and all, and the screen is remade fresh each
    /// time it is opened.</summary>
    public bool IsScreenOpen => ScreenPage != null;
    public bool IsGalleriesOpen => GalleriesPage != null;
    public bool IsScreensShown => ScreenPage == null && GalleriesPage == null;

    public void OpenScreen(MenuScreen screen)
    {
        // The galleries screen has its own page; at most one of the two pages is open at a time.
        if (screen.Key == "galleries")
        {
            ScreenPage = null;
            GalleriesPage = new MenuGalleriesViewModel(_main, this, Item);
        }
        else { GalleriesPage = null; ScreenPage = new MenuScreenPageViewModel(_main, this, Item, screen); }
    }

    /// <summary>Takes the open screen away and asks the theme again, so the
    /// tile it underlay is drawn again from what the page just held rather
    /// than from what it was when it was opened.</summary>
    public void CloseScreen()
    {
        // Both pages are cleared before the refresh, so the tiles are drawn again with no screen
        // over them.
        ScreenPage = null; GalleriesPage = null; Refresh();
    }

    [RelayCommand] void Back() => _main.CloseMenuTheme();

    /// <summary>Opens the export page with this theme ready to export.</summary>
    [RelayCommand] void Export() => _main.Share.OpenExport(Item);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScreenOpen), nameof(IsScreensShown))]
    MenuScreenPageViewModel _screenPage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGalleriesOpen), nameof(IsScreensShown))]
    MenuGalleriesViewModel _galleriesPage;

    /// <summary>Opens the fonts screen, or the colours screen for the
    /// highlight, with the matching row picked when there is one.</summary>
    [RelayCommand]
    void OpenFonts(string row)
    {
        // The highlight row lives on the colours screen; every other row opens the fonts screen,
        // and nothing opens if the catalogue lacks it.
        var screen = MenuCatalogue.Screen(row == "highlight" ? "colours" : "fonts");
        if (screen == null) return;
        OpenScreen(screen);
        if (row != null)
        {
            // A key with no matching row just opens the screen with nothing picked.
            var chosen = ScreenPage?.OnOthers.FirstOrDefault(r => r.Key == row);
            if (chosen != null) ScreenPage!.PickRow(chosen);
        }
    }
}
