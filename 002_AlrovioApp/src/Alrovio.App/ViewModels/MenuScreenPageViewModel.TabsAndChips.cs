using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The menu screens page: the tabs, moments, chips and themes below all report
/// back to it.
/// </summary>
public partial class MenuScreenPageViewModel : ObservableObject
{
    /// <summary>One undo step: the shared file, each screen's file and the pictures taken in but not saved.</summary>
    private sealed record Snap(string Shared, IReadOnlyDictionary<string, string> Files, IReadOnlyDictionary<string, string> Added)
    {
        /// <summary>The whole state as one string, to tell whether anything differs from the saved theme.</summary>
        public string Key => Shared + "\n" + string.Join("\n", Files.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + "=" + f.Value))
            + "\n" + string.Join("\n", Added.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + "=" + f.Value));
    }

    /// <summary>The step with the pictures it uses that were taken out of the folder found at their held copies.</summary>
    private static Snap Remake(Snap snap, Dictionary<string, string> held)
    {
        // Throws when the shared text or any screen's text is not a JSON object, so every step
        // passed in must hold the JSON as saved.
        var uses = Refs(System.Text.Json.Nodes.JsonNode.Parse(snap.Shared)!.AsObject(),
            snap.Files.Select(f => (f.Key, System.Text.Json.Nodes.JsonNode.Parse(f.Value)!.AsObject())));
        var added = new Dictionary<string, string>(snap.Added);
        foreach (var (inMenus, copy) in held)
            if (uses.Contains(inMenus) && !added.ContainsKey(inMenus)) added[inMenus] = copy;
        // The step passed in is left as it was; the result gets a new Added map.
        return snap with { Added = added };
    }

    /// <summary>The files under menus/ a theme state names: its pictures and its fonts.</summary>
    private static HashSet<string> Refs(System.Text.Json.Nodes.JsonObject shared,
        IEnumerable<(string Key, System.Text.Json.Nodes.JsonObject Value)> files)
    {
        // Names match regardless of case, so "Bg.png" and "bg.png" count as one file, and the
        // lookups in Remake match the same way.
        var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Scan(System.Text.Json.Nodes.JsonObject file, string folder)
        {
            // A file without a "pieces" object names nothing, and an entry with no picture or an
            // empty one is skipped.
            if (file["pieces"] is System.Text.Json.Nodes.JsonObject pieces)
                foreach (var (_, entry) in pieces)
                    if (MenuThemePictures.Text(entry as System.Text.Json.Nodes.JsonObject, "picture") is { Length: > 0 } picture)
                        refs.Add(folder + picture);
        }
        // Shared pictures sit at the top of menus/, and each screen's pictures sit under its own
        // folder, so screen "title" naming "bg.png" gives "title/bg.png".
        Scan(shared, "");
        if (shared["fonts"] is System.Text.Json.Nodes.JsonObject fonts)
            foreach (var (slot, _) in fonts) refs.Add(MenuThemePictures.Text(fonts, slot));
        foreach (var (key, value) in files) Scan(value, key + "/");
        return refs;
    }

    private static readonly System.Text.Json.JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The song box's three lines as the page shows them until other words are typed.</summary>
    internal static readonly Dictionary<int, string> StartingSamples = new()
    {
        [1] = "THE ARTIST", [2] = "THE SONG", [3] = "THE ALBUM",
    };

    private static readonly Dictionary<int, string> SongLineNames = new()
    {
        [1] = "ARTIST", [2] = "SONG", [3] = "ALBUM",
    };

    /// <summary>The groups of pictures every screen shares, by the names of their GENERAL screens.</summary>
    private static readonly Dictionary<string, string> GroupNames =
        MenuCatalogue.Screens.Where(s => s.Group == MenuCatalogue.EveryScreen).ToDictionary(s => s.Key, s => s.Name);

    /// <summary>The headings of the shared groups' words.</summary>
    private static readonly Dictionary<string, string> WordsRowNames = new()
    {
        ["shared-words"] = "SHARED WORDS",
        ["popups"] = "POPUP WINDOW WORDS",
        ["buttons"] = "BUTTON WORDS",
        ["panels"] = "FIGHTER PANEL WORDS",
    };

    /// <summary>The match's pop-ups: their view, name, the group they are listed under and whether each fighter has
    /// their own.</summary>
    private static readonly (string Key, string Name, string Group, bool PerFighter)[] Popups =
    [
        ("match-scene-intro", "THE INTRO", "BIG WORDS", false),
        ("match-scene-fight", "FIGHT!", "BIG WORDS", false),
        ("match-scene-ko", "K.O.", "BIG WORDS", false),
        ("match-scene-move", "A MOVE", "FIGHT WORDS", true),
        ("match-scene-p8-1", "ROPEBREAK", "FIGHT WORDS", false),
        ("match-scene-pin-count", "PIN COUNT", "FIGHT WORDS", false),
        ("match-scene-pin", "PIN", "FIGHT WORDS", false),
        ("match-scene-submit", "SUBMIT", "FIGHT WORDS", false),
        ("match-prompts", "PROMPTS", "PROMPTS", true),
        ("match-scene-warning", "WARNING", "WARNINGS", true),
        ("match-scene-blazin", "BLAZIN'", "BLAZIN'", true),
        ("match-victory", "VICTORY", "THE END", false),
        ("match-scene-game-over", "GAME OVER", "THE END", false),
        ("match-scene-paused", "PAUSED", "PAUSE", false),
    ];

    /// <summary>The game's own word colours: highlighted, normal and combo lines.</summary>
    private static readonly (int R, int G, int B) GameYellow = (255, 204, 0);
    private static readonly (int R, int G, int B) GameWhite = (255, 255, 255);
    private static readonly (int R, int G, int B) GameCombo = (128, 200, 255);

    /// <summary>Where a piece is drawn: in the view shown, else on the screen given, else wherever the layout shows it;
    /// the screen it was found on is handed back for the next piece.</summary>
    private MenuPlace? InScreen(string piece, ref string screenKey)
    {
        // A ref parameter can't be used inside a lambda, so the screen key is copied first.
        var key = screenKey;
        // The view shown wins over the given screen's layout, which wins over any shown place in
        // the whole layout; song-box views are asked for only on that screen.
        var place = MenuScreenDraw.Places(ViewKey, Screen.Key == "song-box").FirstOrDefault(p => p.Piece == piece)
            ?? MenuLayout.On(key).FirstOrDefault(p => p.Piece == piece)
            ?? MenuLayout.Places.FirstOrDefault(p => p.Piece == piece && p.Shown);
        // When nothing is found the screen key is left alone, so the next piece is still looked
        // for on the same screen.
        if (place is not null) screenKey = place.Screen;
        return place;
    }

    /// <summary>A place in the view of a piece of the picked row that the view draws, for the picked piece to be
    /// shown in; null when the view draws none of them.</summary>
    private MenuPlace? InPlaceOf(string viewKey)
    {
        // With no row picked the set is empty, so no place is found and null comes back.
        var names = Row?.Pieces.SelectMany(MenuCatalogue.DrawnAs).ToHashSet() ?? [];
        // Only picture places are used, never places of words.
        return MenuScreenDraw.Places(viewKey, Screen.Key == "song-box").FirstOrDefault(p => !p.IsWord && names.Contains(p.Piece));
    }
}
/// <summary>
/// One menu screen's tab: the name, whether the menu screen is on, whether it
/// was changed, and what opens it.
/// </summary>
public sealed partial class MenuPageTab : ObservableObject
{
    [RelayCommand] private void Open() => Page.OpenTab(Screen);
    public required MenuScreen Screen { get; init; } public string Name => Screen.Name;
    public required bool IsOn { get; init; }
    public required bool IsChanged { get; init; }
   public required MenuScreenPageViewModel Page { get; init; }
}
/// <summary>
/// One selectable thing shown in a menu screen's list. IsOn says whether it is
/// the one the setting points at; Group, when there is one, is the head it
/// shows under.
/// </summary>
public sealed partial class MenuMoment : ObservableObject
{
    [RelayCommand] private void Pick() => Page.PickMoment(this);
    public required string Key { get; init; } public required string Name { get; init; }
    /// <summary>
    /// Whether the moment is set per fighter.
    /// </summary>
    public bool PerFighter { get; init; }
    [ObservableProperty] private bool _isOn;
    public string Group { get; init; } = "";
    public required MenuScreenPageViewModel Page { get; init; }
}
/// <summary>A menu moment's group: its head and its moments.</summary>
public sealed class MenuMomentGroup
{
    public required string Name { get; init; }
    public required ObservableCollection<MenuMoment> Items { get; init; }
}
/// <summary>
/// A config menu's list entry with its own function: picking it runs Choose.
/// </summary>
public sealed partial class MenuShownChip : ObservableObject
{
    [RelayCommand] private void Pick() => Choose();
    public required string Name { get; init; } public required bool IsOn { get; init; }
    public required Action Choose { get; init; }
}
/// <summary>
/// A chip group: the heading over the chips.
/// </summary>
public sealed record MenuChipGroup(string Label, IReadOnlyList<MenuShownChip> Chips)
{
    public bool HasLabel => Label.Length > 0;
}
/// <summary>
/// One general config page's row: opens the same config screen.
/// </summary>
public sealed partial class MenuGeneralLink : ObservableObject
{
    [RelayCommand] private void Open() => Page.OpenGeneral(Screen);
    public required MenuScreen Screen { get; init; } public string Name => Screen.Name + " ›";
    public required MenuScreenPageViewModel Page { get; init; }
}
/// <summary>
/// One font choice: its name, sample line and file; PickCommand picks it.
/// </summary>
public sealed partial class MenuFontChoice : ObservableObject
{
    [RelayCommand] private void Pick() => Page.PickFont(this);
    public required string Name { get; init; } public required string Line { get; init; }
    public required string File { get; init; } public required bool IsNow { get; init; }
    public string Source { get; init; } = "";
   public required MenuScreenPageViewModel Page { get; init; }
}
/// <summary>
/// One tip line: its piece, its label and its text.
/// </summary>
public sealed partial class MenuTipLine : ObservableObject
{
    public required MenuPiece Piece { get; init; } public required string Label { get; init; }
   public required MenuScreenPageViewModel Page { get; init; }

    /// <summary>
    /// The typed text; typing tells the page, Show sets it without doing so.
    /// </summary>
    public string Text
    {
        get => _text;
        // SetProperty returns false for the same text, so the page is told only of a real change.
        set { if (SetProperty(ref _text, value)) Page.TipLineTyped(this); }
    }
    private string _text = "";
    /// <summary>
    /// The field is set directly so that filling the line in from the theme never counts as typing.
    /// </summary>
    public void Show(string text) { _text = text; OnPropertyChanged(nameof(Text)); }
    public bool HasWarning => Warning.Length > 0;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWarning))] private string _warning = "";
}
/// <summary>
/// One theme in the themes list: its thumbnail, its tags and its saved stamp.
/// </summary>
public sealed partial class MenuThemeRow : ObservableObject
{
    public required MenuThemeItem Item { get; init; }
    public string Name => Item.Name;
    /// <summary>
    /// Whether the theme came from a download.
    /// </summary>
    public bool IsDownloaded => Item.From != null;
    [ObservableProperty] private Bitmap? _thumb;
    public bool IsWide => Item.WideBackdrop;
    public string LayoutTag => "game layout";

    /// <summary>What changed in this theme as a tag.</summary>
    public string ChangedTag
    {
        get
        {
            // A file that can't be read hides every other tag.
            if (Item.Problem.Length > 0) return "a file can't be read";
            int n = Item.ScreensChanged;
            // 0 gives no screens part, 1 gives "1 screen changed" and 3 gives "3 screens changed".
            string screens = n == 0 ? "" : n == 1 ? "1 screen changed" : $"{n} screens changed";
            // 2 screens plus fonts gives "2 screens changed · fonts and colours"; with neither it
            // is "nothing changed yet".
            return Item.FontsAndColoursChanged
                ? screens.Length > 0 ? screens + " · fonts and colours" : "fonts and colours changed"
                : screens.Length > 0 ? screens : "nothing changed yet";
        }
    }

    /// <summary>
    /// The download tag under the name, or nothing.
    /// </summary>
    public string DownloadedTag => DownloadLibrary.Tag(Item.From, Item.Author) ?? "";
    /// <summary>The saved stamp: readable at a glance - "saved today, 14:30" /
    /// "saved yesterday" / "saved 3 Jul".</summary>
    public string SavedText => Item.Saved.Date == DateTime.Today ? $"saved today, {Item.Saved:HH:mm}" : Item.Saved.Date == DateTime.Today.AddDays(-1) ? "saved yesterday" : "saved " + Item.Saved.ToString("d MMM");
}
/// <summary>
/// A start choice: a name and the theme it points at.
/// </summary>
public sealed record MenuStartChoice(string Name, MenuThemeItem Theme)
{
    /// <summary>
    /// A list that shows its items as text shows the name.
    /// </summary>
    public override string ToString() => Name;
}
