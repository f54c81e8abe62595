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
        set { if (SetProperty(ref _text, value)) Page.TipLineTyped(this); }
    }
    private string _text = "";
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
            if (Item.Problem.Length > 0) return "a file can't be read";
            int n = Item.ScreensChanged;
            string screens = n == 0 ? "" : n == 1 ? "1 screen changed" : $"{n} screens changed";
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
    public override string ToString() => Name;
}
