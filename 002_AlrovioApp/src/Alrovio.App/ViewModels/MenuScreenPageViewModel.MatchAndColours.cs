using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Alrovio.App.Services;
using Avalonia.Media;
using System.IO;

namespace Alrovio.App.ViewModels;

/// <summary>
/// One page of the menus: every piece of it, and the picture on the right.
/// </summary>
public partial class MenuScreenPageViewModel : ObservableObject
{
    /// <summary>
    /// MatchShow 0, 1 and 2 are the game screen, the intro screens and the popups.
    /// </summary>
    public bool ShowsHud => MatchShow == 0;
    public bool ShowsIntro => MatchShow == 1;
    public bool ShowsPopups => MatchShow == 2;
    [RelayCommand] private void ShowHud() => MatchShow = 0;
    [RelayCommand] private void ShowIntro() => MatchShow = 1;
    [RelayCommand] private void ShowPopups() => MatchShow = 2;
    public bool FighterOne => Fighter == 1;
    public bool FighterTwo => Fighter == 2;
    public bool FighterThree => Fighter == 3;
    public bool FighterFour => Fighter == 4;
    /// <summary>
    /// The command parameter must be a number, or int.Parse throws.
    /// </summary>
    [RelayCommand] private void PickFighter(string n) => Fighter = int.Parse(n);
    /// <summary>
    /// The fighters' own balloons exist only when the fighters do: the intro
    /// screen's are the same four either way.
    /// </summary>
    public bool FighterShown => ShowsIntro || (ShowsPopups && (_moment?.PerFighter ?? false));

    /// <summary>
    /// A balloon's view of a match on a fighter's screen: the names go by fighter.
    /// </summary>
    private static string PopupView(string key, bool perFighter, int fighter)
    {
        return perFighter ? $"{key}-p{fighter}" : key;
    }

    public ObservableCollection<MenuMomentGroup> PopupGroups { get; } =
        new ObservableCollection<MenuMomentGroup>();

    /// <summary>
    /// The names of a match's views: the game screen, each fighter's intro screen,
    /// and every popup that draws anything, once per fighter where it goes by fighter.
    /// </summary>
    public static IEnumerable<string> MatchViews()
    {
        var views = new List<string> { "match-scene" };
        views.AddRange(Enumerable.Range(1, 4).Select(n => $"match-scene-intro-p{n}"));
        // Popups that draw nothing are left out, but the game screen and the four intro screens
        // are always listed.
        views.AddRange(Popups.SelectMany(p => p.PerFighter
            ? Enumerable.Range(1, 4).Select(n => PopupView(p.Key, true, n))
            : new[] { p.Key })
            .Where(k => MenuScreenDraw.Places(k).Any()));
        return views;
    }

    /// <summary>
    /// Which popups the match draws; the ones that draw nothing do not appear in
    /// the list.
    /// </summary>
    private void BuildMoments()
    {
        Moments.Clear();
        PopupGroups.Clear();
        if (!InAMatch) return;
        foreach (var (key, name, group, perFighter) in Popups)
        {
            // A popup that goes by fighter is judged by fighter 1's view alone.
            if (!MenuScreenDraw.Places(PopupView(key, perFighter, 1)).Any()) continue;
            var moment = new MenuMoment { Key = key, Name = name, Group = group, PerFighter = perFighter, Page = this };
            Moments.Add(moment);
            // Only popups that sit next to each other share a group, so a group name that comes
            // back later in Popups starts a second group.
            var current = PopupGroups.LastOrDefault();
            if (current != null && current.Name == group) current.Items.Add(moment);
            else PopupGroups.Add(new MenuMomentGroup
            {
                Name = group,
                Items = new ObservableCollection<MenuMoment> { moment },
            });
        }
        // The first popup left is the one switched on. With none, _moment is null and FighterShown
        // is false.
        _moment = Moments.FirstOrDefault();
        if (_moment != null) _moment.IsOn = true;
    }

    /// <summary>Choose a balloon: the game screen with it on.</summary>
    public void PickMoment(MenuMoment moment)
    {
        foreach (var m in Moments) m.IsOn = ReferenceEquals(m, moment);
        _moment = moment;
        OnPropertyChanged(nameof(FighterShown));
        // When the popups are already showing, the view is refreshed directly instead of through
        // MatchShow.
        if (MatchShow != 2) MatchShow = 2; else MatchMoved();
    }
    /// <summary>Which match the pictures shown are of, by the names the game uses.</summary>
    private string MatchViewKey()
    {
        // Null outside a match. Any MatchShow other than 1 or 2 gets the game screen.
        if (!InAMatch) return null;
        return MatchShow switch
        {
            1 => $"match-scene-intro-p{Fighter}",
            2 => _moment != null ? PopupView(_moment.Key, _moment.PerFighter, Fighter) : "match-scene",
            _ => "match-scene",
        };
    }

    /// <summary>
    /// Bring up the match with one of these pictures in it, the place it is made
    /// bigger in: the game, a fighter's intro screen, or one of the popups, and the
    /// fighter whose it is for. Nothing is switched when none of them is drawn at all.
    /// </summary>
    private bool ShowMatchViewWith(HashSet<string> names)
    {
        bool Draws(string view) => names.Contains(view);
        // Example: with Fighter 3 the fighters are tried in the order 3, 1, 2, 4, so the fighter
        // already shown wins whenever it draws any of the names.
        var inOrder = new[] { Fighter }.Concat(Enumerable.Range(1, 4).Where(n => n != Fighter));
        (int Screen, int Fighter, MenuMoment)? found = null;
        // The game screen comes before every fighter's screen, and it keeps the current fighter
        // and balloon.
        if (Draws("match-scene")) found = (0, Fighter, _moment);
        foreach (var n in inOrder)
        {
            if (found is not null) break;
            // For each fighter, the intro screen is tried before that fighter's popups. The popup
            // taken is the first in Moments order that draws a name.
            if (Draws($"match-scene-intro-p{n}")) found = (1, n, _moment);
            else
            {
                var popup = Moments.FirstOrDefault(m => Draws(PopupView(m.Key, m.PerFighter, n)));
                if (popup != null) found = (2, n, popup);
            }
        }
        if (found is not { } f) return false;
        // The three are written to their fields together, then every property that depends on them
        // is announced by hand below, since nothing else raises them here.
        _matchShow = f.Screen; _fighter = f.Fighter; _moment = f.Item3;
        foreach (var m in Moments) m.IsOn = ReferenceEquals(m, _moment);
        foreach (var p in new[] { nameof(MatchShow), nameof(ShowsHud), nameof(ShowsIntro), nameof(ShowsPopups), nameof(FighterShown),
            nameof(Fighter), nameof(FighterOne), nameof(FighterTwo), nameof(FighterThree), nameof(FighterFour) }) OnPropertyChanged(p);
        UpdateInView();
        return true;
    }

    /// <summary>Pick a picture in its list, by its class.</summary>
    public void PickFromList(MenuPieceRow row)
    {
        if (row.Key != WinnerBannerRow) { PickRow(row); return; }
        /* The winner's banner is not a picture of the tune or of the work: it can
           only change from the page the choice of fonts is behind. */
        var fonts = MenuCatalogue.Screen("fonts");
        if (fonts == null) return;
        // The key is taken now, before the fonts page replaces this one, so the new page can show
        // the banner on this screen.
        var from = Screen.Key;
        WhenSaved(() =>
        {
            // The theme is refreshed before the fonts screen opens, so the new page is built from
            // what was just saved.
            _theme.Refresh();
            _theme.OpenScreen(fonts);
            var page = _theme.ScreenPage;
            if (page == null) return;
            var banner = page.OnOthers.FirstOrDefault(r => r.Key == BannerFontRow);
            if (banner != null) { page.PickRow(banner); page.SeeOn(from); }
        });
    }
    /// <summary>
    /// The match's background has changed underneath: the view moves with it.
    /// </summary>
    private void MatchMoved()
    {
        UpdateInView();
        var pictures = ThisOnly.Concat(OnOthers);
        /* The picture that was chosen is not drawn now; something that is, is chosen
           in its place. */
        var visible = pictures.FirstOrDefault(r => r.IsInView && r.Pieces.Count > 0);
        // A chosen picture that went out of view gives way to the first one in view that has
        // pieces.
        if (Row is not { IsInView: true } && visible != null)
        {
            PickRow(visible);
            return;
        }
        // Reached only when nothing in view could replace it. The winner's banner row is always
        // dropped here, even in view, because it is only edited from the fonts page.
        if (Row != null && (!Row.IsInView || Row.Key == WinnerBannerRow))
        {
            /* Nothing in view at all: the changes still say what they changed, and
               what is on the page no longer matches anything drawn. */
            foreach (var p in ThisOnly.Concat(OnOthers)) p.IsPicked = false;
            Row = null;
            Tiles.Clear();
            PickTile(null);
            return;
        }
        FollowTile();
        ShowDetails();
        Redraw();
    }

    /// <summary>
    /// The pictures the game does not own: a program's artwork, a screensaver's
    /// pictures, the menus' fonts, which order something goes in.
    /// </summary>
    public ObservableCollection<MenuGeneralLink> FromGeneral { get; } = [];
    public bool HasFromGeneral => FromGeneral.Count > 0;

    private static MenuScreen GeneralOf(MenuPiece piece) => MenuCatalogue.GeneralPageOf(piece);

    /// <summary>Which line of the three words a name in a song box is.</summary>
    private static int SongLine(MenuPiece piece)
    {
        // Below 2495392 the answer is always 0, so the remainder below never works on a negative
        // offset.
        if (piece.Group != "song-box" || piece.Source != "text" || piece.A < 2495392) return 0;
        return ((piece.A - 2495392) % 132) switch
        {
            4 => 1,
            44 => 2,
            74 => 3,
            _ => 0,
        };
    }

    public string WordsLabel => Tile?.Line == null ? "Words" : "Sample";

    /// <summary>
    /// In a song box the artist's name and the rest of the tune's own are not the
    /// same pattern over and over: a change to one is also a sample of how all
    /// three sit in the box.
    /// </summary>
    private void WithSamples(MenuLook look)
    {
        if (Screen.Key != "song-box") return;
        PutSamples(look, _samples);
    }

    /// <summary>
    /// The same, for anywhere: a pack built outside this program, and a program to
    /// play one. <paramref name="samples"/> is three names, by line.
    /// </summary>
    internal static void PutSamples(MenuLook look, IReadOnlyDictionary<int, string> samples)
    {
        look.SongBox = true;
        foreach (var piece in MenuCatalogue.Pieces.Where(p => p.Group == "song-box" && p.IsWords))
        {
            int line = SongLine(piece);
            if (line == 0) continue;
            var change = look.Words.GetValueOrDefault(piece.Name) ?? new MenuWordsChange();
            // samples must hold keys 1, 2 and 3, or the indexer throws. The with expression keeps
            // whatever else an existing change already had.
            look.Words[piece.Name] = change with { Text = samples[line] };
        }
    }

    /// <summary>
    /// Whether this is the fonts page or the colours page.
    /// </summary>
    public bool IsWordsAndColours => MenuCatalogue.IsFontsOrColours(Screen.Key);

    /// <summary>
    /// The heading over the rows shared with other screens: the theme's fonts, the
    /// theme's colours, or what is on other screens too.
    /// </summary>
    public string OthersHeading => Screen.Key == "fonts" ? "THE THEME'S FONTS"
        : Screen.Key == "colours" ? "THE THEME'S COLOURS" : "ON OTHER SCREENS TOO";

    /// <summary>
    /// Whether the banner font row is the one picked on the fonts or colours page.
    /// </summary>
    private bool ShowsBanner => IsWordsAndColours && Row?.Key == BannerFontRow;

    /// <summary>
    /// The other things the page changes: which words go with each colour, and which
    /// font draws what, shown after its own pages. They are one thing in the theme,
    /// so changing one is changing it, wherever a picture of either is in view.
    /// </summary>
    private void BuildColourRows()
    {
        // The colours page gets one row. Any other page gets the three font rows.
        if (Screen.Key == "colours")
            OnOthers.Add(new MenuPieceRow { Key = HighlightRow, Name = "WORD COLOURS", Pieces = [], ScreenCount = 0, OnOthers = true, Page = this });
        else
            foreach (var (key, name) in new (string Key, string Name)[]
            {
                (MenuFontRow, "MENU FONT"), (HeaderFontRow, "HEADER FONT"), (BannerFontRow, "BANNER FONT"),
            })
                OnOthers.Add(new MenuPieceRow { Key = key, Name = name, Pieces = [], ScreenCount = 0, OnOthers = true, Page = this });
    }

    /// <summary>Mark which of those things the theme has changed.</summary>
    private void UpdateColourRows()
    {
        foreach (var row in OnOthers)
        {
            bool changed = row.Key switch
            {
                HighlightRow => HasThemeColours,
                MenuFontRow => FontNow("menu").Length > 0,
                HeaderFontRow => FontNow("header").Length > 0,
                BannerFontRow => FontNow("banner").Length > 0,
                _ => false,
            };
            row.IsChanged = changed;
            row.State = changed ? "changed" : "original";
        }
        int count = OnOthers.Count(r => r.IsChanged);
        // Example: two rows changed gives "changed · 2"; none gives an empty tag.
        ChangedTag = count == 0 ? "" : $"changed · {count}";
    }

    public bool RowIsHighlight => Row?.Key == HighlightRow;
    public bool RowIsFont => Row?.Key is MenuFontRow or HeaderFontRow or BannerFontRow;

    /// <summary>Which of the words' fonts the row is about.</summary>
    private string FontSlot => Row?.Key switch
    {
        HeaderFontRow => "header",
        BannerFontRow => "banner",
        _ => "menu",
    };

    private static string GameFontName(string slot) => slot switch
    {
        "header" => "ORIGINAL HEADER FONT",
        "banner" => "ORIGINAL BANNER FONT",
        _ => "ORIGINAL MENU FONT",
    };

    /// <summary>What that font draws, for the row under it.</summary>
    private static string GameFontLine(string slot) => slot switch
    {
        "header" => "the header's right-hand words",
        "banner" => "the winner's banner, Blazin' and High Scores",
        _ => "the menus and the help box",
    };

    private void ShowColourRow()
    {
        // These are property names as strings: renaming any of those properties stops its change
        // being announced here.
        foreach (var p in new[] { "RowIsHighlight", "RowIsFont", "HighlightText", "HighlightState", "HighlightBrush",
            "FontText", "HasHighlight", "HasFont", "NormalText", "NormalState", "NormalBrush", "ComboText", "ComboState", "ComboBrush", "HasCombo", "HasNormal",
            "ThemeShadowNormal", "ThemeShadowHigh", "ThemeShadowCombo" }) OnPropertyChanged(p);
        BackToGameCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The game's own colour for this page's text, until the theme changes it.
    /// </summary>
    private (int R, int G, int B) HighlightNow =>
        MenuThemePictures.Rgb(_shared[HighlightRow]) ?? GameYellow;
    public bool HasHighlight => _shared[HighlightRow] != null;
    public string HighlightText => Hex(HighlightNow);
    public string HighlightState => HasHighlight ? "changed" : "original";
    public IBrush HighlightBrush =>
        new SolidColorBrush(Color.FromRgb((byte)HighlightNow.R, (byte)HighlightNow.G, (byte)HighlightNow.B));

    [RelayCommand] private void ChangeHighlight() => OpenColour(HighlightRow, "The highlighted colour", HighlightNow);

    private (int R, int G, int B) NormalNow =>
        MenuThemePictures.Rgb(_shared["normal"]) ?? GameWhite;
    public bool HasNormal => _shared["normal"] != null;
    public string NormalText => Hex(NormalNow);
    public string NormalState => HasNormal ? "changed" : "original";
    public IBrush NormalBrush =>
        new SolidColorBrush(Color.FromRgb((byte)NormalNow.R, (byte)NormalNow.G, (byte)NormalNow.B));

    [RelayCommand] private void ChangeNormal() => OpenColour("normal", "The normal colour", NormalNow);

    private (int R, int G, int B) ComboNow =>
        MenuThemePictures.Rgb(_shared["combo"]) ?? GameCombo;
    public bool HasCombo => _shared["combo"] != null;
    public string ComboText => Hex(ComboNow);
    public string ComboState => HasCombo ? "changed" : "original";
    public IBrush ComboBrush =>
        new SolidColorBrush(Color.FromRgb((byte)ComboNow.R, (byte)ComboNow.G, (byte)ComboNow.B));

    [RelayCommand] private void ChangeCombo() => OpenColour("combo", "The combo colour", ComboNow);

    private bool HasThemeColours => _shared[HighlightRow] != null || _shared["normal"] != null
        || _shared["combo"] != null || _shared["shadow"] != null || _shared["shadows"] != null;

    /// <summary>
    /// Which of each kind of word has a shadow, whichever colours they are: a
    /// shadow is part of a picture of every word of that kind.
    /// </summary>
    public bool ThemeShadowNormal
    {
        get => MenuThemePictures.ShadowOf(_shared, "normal");
        set => SetThemeShadow("normal", value);
    }

    public bool ThemeShadowHigh
    {
        get => MenuThemePictures.ShadowOf(_shared, "highlighted");
        set => SetThemeShadow("highlighted", value);
    }

    public bool ThemeShadowCombo
    {
        get => MenuThemePictures.ShadowOf(_shared, "combo");
        set => SetThemeShadow("combo", value);
    }

    private void SetThemeShadow(string kind, bool value)
    {
        // Setting the value it already has does nothing and calls neither Remember nor Changed.
        if (value == MenuThemePictures.ShadowOf(_shared, kind)) return;
        Remember();
        var all = new Dictionary<string, bool>();
        foreach (var name in new[] { "normal", "highlighted", "combo" })
            all[name] = name == kind ? value : MenuThemePictures.ShadowOf(_shared, name);
        // The single "shadow" key is dropped for good, and "shadows" holds only the kinds turned
        // off. Example: turning combo off alone gives {"combo": false}. All three on removes
        // "shadows".
        _shared.Remove("shadow");
        var overrides = new System.Text.Json.Nodes.JsonObject();
        foreach (var (name, shades) in all) if (!shades) overrides[name] = false;
        if (overrides.Count > 0) _shared["shadows"] = overrides; else _shared.Remove("shadows");
        Changed(false);
    }

    /// <summary>What a font slot is called in the theme, by its id: "" for the game's own.</summary>
    private string FontNow(string slot) =>
        _shared["fonts"] is System.Text.Json.Nodes.JsonObject fonts ? MenuThemePictures.Text(fonts, slot) : "";

    public bool HasFont => FontNow(FontSlot).Length > 0;

    public string FontText
    {
        // The picker shows only the file's name, not its folder.
        get { var now = FontNow(FontSlot); return string.IsNullOrEmpty(now) ? GameFontName(FontSlot) : Path.GetFileName(now); }
    }

    /// <summary>What a font picker offers: the game's, then the ones on file.</summary>
    public ObservableCollection<MenuFontChoice> FontGameChoices { get; } = [];
    public ObservableCollection<MenuFontChoice> FontThemeChoices { get; } = [];
    public bool HasThemeFonts => FontThemeChoices.Count > 0;

    [RelayCommand] private void ChooseFont()
    {
        ShowFontChoices();
        PickingFont = true;
    }

    [RelayCommand] private void CancelFont() => PickingFont = false;

    private void ShowFontChoices()
    {
        var now = FontNow(FontSlot);
        FontGameChoices.Clear();
        FontGameChoices.Add(new MenuFontChoice
        {
            Name = GameFontName(FontSlot), Line = GameFontLine(FontSlot), File = "",
            IsNow = now.Length == 0, Page = this,
        });
        FontThemeChoices.Clear();
        // Names differing only in case are listed once, sorted without regard to case.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var folder = Path.Combine(Item.MenusFolder, "fonts");
        if (Directory.Exists(folder))
            foreach (var file in Directory.GetFiles(folder).Where(IsFontFile))
                names.Add("fonts/" + Path.GetFileName(file));
        // Fonts added but not saved yet are listed under the same "fonts/" prefix as the files on
        // disk.
        foreach (var name in _added.Keys.Where(k => k.StartsWith("fonts/"))) names.Add(name);
        // Fonts the theme uses are listed even when no such file exists in its folder.
        foreach (var file in new[] { FontNow("menu"), FontNow("header"), FontNow("banner") }.Where(f => f.Length > 0)) names.Add(file);
        foreach (var file in names)
            FontThemeChoices.Add(new MenuFontChoice
            {
                Name = Path.GetFileName(file),
                Line = _added.ContainsKey(file) ? "added, not saved yet" : "in this theme",
                File = file,
                IsNow = file.Equals(now, StringComparison.OrdinalIgnoreCase),
                Page = this,
            });
        /* The fonts of every other theme not already here: the same file name and
           size in two themes is one font, shown once. */
        var here = names.Select(f => _added.TryGetValue(f, out var added) ? added : Where(f))
            .Where(File.Exists).Select(FontKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only files that exist are keyed, because FontKey reads each file's length.
        var others = new Dictionary<string, (string Path, List<string> Themes)>(StringComparer.OrdinalIgnoreCase);
        // Full paths are compared, so the same folder written two ways still counts as this theme.
        foreach (var theme in MenuThemeLibrary.List(_main.Home).Where(t =>
            !Path.GetFullPath(t.Folder).Equals(Path.GetFullPath(Item.Folder), StringComparison.OrdinalIgnoreCase)))
        {
            var themeFolder = Path.Combine(theme.MenusFolder, "fonts");
            if (!Directory.Exists(themeFolder)) continue;
            foreach (var file in Directory.GetFiles(themeFolder).Where(IsFontFile).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var key = FontKey(file);
                if (here.Contains(key)) continue;
                // The first file met for a key becomes the choice's Source. Later themes with the
                // same key are only added to its list of themes.
                if (!others.TryGetValue(key, out var one)) others[key] = one = (file, []);
                one.Themes.Add(theme.Name);
            }
        }
        foreach (var one in others.Values.OrderBy(o => Path.GetFileName(o.Path), StringComparer.OrdinalIgnoreCase))
            FontThemeChoices.Add(new MenuFontChoice
            {
                Name = Path.GetFileName(one.Path), Line = "in " + string.Join(", ", one.Themes.Order(StringComparer.OrdinalIgnoreCase)),
                File = "", Source = one.Path, IsNow = false, Page = this,
            });
        OnPropertyChanged(nameof(HasThemeFonts));
    }

    /// <summary>What makes two files the same font for a picker's purposes.</summary>
    private static string FontKey(string path) => $"{Path.GetFileName(path)}:{new FileInfo(path).Length}";

    private static bool IsFontFile(string path) => Path.GetExtension(path).ToLowerInvariant() is ".ttf" or ".otf";

    /// <summary>Pick one of the choices, whichever group it came from.</summary>
    public void PickFont(MenuFontChoice choice)
    {
        // A font from another theme is copied in through AddFont, not used from where it is.
        if (choice.Source.Length > 0) { AddFont(choice.Source); return; }
        // The picker closes even when the choice is the font already in use.
        PickingFont = false;
        if (choice.File.Equals(FontNow(FontSlot), StringComparison.OrdinalIgnoreCase)) return;
        Remember();
        SetFont(FontSlot, choice.File);
        Changed(false);
    }

    private void SetFont(string slot, string file)
    {
        // An existing fonts object is changed in place. An empty file name means the game's own
        // font, so the slot is removed.
        var fonts = _shared["fonts"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
        if (file.Length == 0) fonts.Remove(slot); else fonts[slot] = file;
        // No empty "fonts" object is left in the theme.
        if (fonts.Count == 0) _shared.Remove("fonts"); else _shared["fonts"] = fonts;
    }

    /// <summary>Put a font of the theme's own in its folder and use it for this slot.</summary>
    public void AddFont(string path)
    {
        // On a file that is rejected, the picker stays open and only a message is set.
        if (!IsFontFile(path) || !MenuFontLetters.CanRead(path))
        {
            _main.Message = Path.GetFileName(path) + " can't be read as a font: choose a .ttf or .otf file.";
            return;
        }
        PickingFont = false;
        Remember();
        SetFont(FontSlot, TakeIn(path, "fonts"));
        Changed(false);
    }
    /// <summary>Whether the piece chosen is words.</summary>
    public bool TileIsWords => Tile is { IsWords: true };
}
