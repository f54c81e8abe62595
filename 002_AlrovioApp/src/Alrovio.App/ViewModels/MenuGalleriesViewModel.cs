using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;

namespace Alrovio.App.ViewModels;

public sealed partial class MenuGalleriesViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly MenuThemeViewModel _theme;
    private Dictionary<(int Girl, int Slot), MenuGallerySlot> _slots;
    private Dictionary<(int Girl, int Slot), MenuGallerySlot> _saved;
    private int _girl;
    private int _slot;
    private int _shownView;

    public MenuThemeItem Item { get; private set; }

    internal MainViewModel MainForTest => _main;

    public ObservableCollection<MenuGalleryTab> Tabs { get; } = [];
    public ObservableCollection<MenuGalleryGirlChip> Girls { get; } = [];
    public ObservableCollection<MenuGallerySlotTile> Slots { get; } = [];
    public ObservableCollection<MenuGalleryShownChip> ShownChips { get; } = [];

    // The drawn screen, and the picture of the chosen place
    [ObservableProperty] private Bitmap? screenPicture;
    [ObservableProperty] private Bitmap? thumbPicture;

    // Save or discard first
    [ObservableProperty] private bool askingUnsaved;
    private Action? _afterUnsaved;

    // The new photo, before it is put in: its name and big enough to choose by
    [ObservableProperty] private bool replacing;
    [ObservableProperty] private Bitmap? gamePreview;
    [ObservableProperty] private Bitmap? newPreview;
    [ObservableProperty] private string chosenText = "";
    [ObservableProperty] private string chosenWarning = "";
    [ObservableProperty] private bool chosenAcross;
    [ObservableProperty] private string fit = "fill";
    private string _chosenPath = "";
    private SKBitmap? _chosen;
    private SKBitmap? _chosenSmall;

    // The normal thumbnail, for one of a girl's own pictures, and its cut
    [ObservableProperty] private bool thumbing;
    [ObservableProperty] private bool thumbOwn;
    [ObservableProperty] private bool cutNone;
    [ObservableProperty] private Bitmap? boxPhoto;
    [ObservableProperty] private Bitmap? thumbPreview;
    [ObservableProperty] private Bitmap? ownPicture;
    [ObservableProperty] private string ownText = "";
    [ObservableProperty] private string ownWarning = "";
    [ObservableProperty] private double boxW = 0.62;
    private double _boxX = 0.19;
    private double _boxY = 0.06;
    private (int[] Pixels, int W, int H)? _thumbPhoto;
    private (int[] Pixels, int W, int H)? _thumbMask;
    private SKBitmap? _own;

    // Several photos at once, into the girl's empty places, in alphabetical order
    [ObservableProperty] private bool adding;
    [ObservableProperty] private string addText = "";
    [ObservableProperty] private string addWarning = "";
    private readonly List<(string Path, SKBitmap Full, SKBitmap Small, int Slot, bool Across)> _toAdd = [];
    public ObservableCollection<MenuGalleryAddRow> AddRows { get; } = [];

    // Put every one of this girl's photos back to the original ones, as stated
    [ObservableProperty] private bool askingReset;

    // Checks
    public ObservableCollection<ArenaCheck> FixChecks { get; } = [];

    /// <summary>
    /// Each entry is a shallow copy of _slots taken before a change; Remember clears redo, so redo
    /// only holds steps undone since the last change.
    /// </summary>
    private readonly Stack<Dictionary<(int, int), MenuGallerySlot>> _undo = [];
    private readonly Stack<Dictionary<(int, int), MenuGallerySlot>> _redo = [];
    private readonly Dictionary<(int Girl, int Slot), (int[] Pixels, int W, int H)> _gameThumbs = [];

    public MenuGalleriesViewModel(MainViewModel main, MenuThemeViewModel theme, MenuThemeItem item)
    {
        _main = main;
        _theme = theme;
        Item = item;
        _slots = MenuGalleries.Read(item);
        // A copy, so later edits of _slots leave the saved state as it was.
        _saved = new Dictionary<(int, int), MenuGallerySlot>(_slots);

        for (var g = 0; g < MenuGalleries.Girls.Count; g++)
            Girls.Add(new MenuGalleryGirlChip
            {
                Name = MenuGalleries.Girls[g].Name,
                Index = g,
                Page = this,
                IsOn = g == 0
            });
        for (var s = 0; s < MenuGalleries.Photos; s++)
            Slots.Add(new MenuGallerySlotTile { Index = s, Page = this, IsOn = s == 0 });
        string[] shown = ["THE PHOTO", "ZOOMED IN", "ON CHOOSE PHOTO"];
        for (var i = 0; i < shown.Length; i++)
            ShownChips.Add(new MenuGalleryShownChip { Name = shown[i], Index = i, Page = this, IsOn = i == 0 });

        BuildTabs();
        Refresh();
        LoadTilesAsync();
    }

    // The game's own list, so a screen this item has no file for shows as such
    private void BuildTabs()
    {
        Tabs.Clear();
        var counts = Item.ChangesByScreen;
        foreach (var screen in MenuCatalogue.Screens.Where(s => s.Group == "EXTRAS"))
            Tabs.Add(new MenuGalleryTab
            {
                Screen = screen,
                Page = this,
                IsChanged = screen.Key == "galleries"
                    ? _slots.Count > 0
                    : counts.GetValueOrDefault(screen.Key) > 0
            });
    }

    public string ThemeName => Item.Name;

    // EXTRAS is what GALLERIES lives under: that is the title up top
    public string PageTitle => "EXTRAS";

    public bool Dirty => !SameAs(_saved);
    /// <summary>
    /// A save from today shows only its time.
    /// </summary>
    public string SavedText => Dirty
        ? "not saved"
        : Item.Saved.Date == DateTime.Today
            ? "saved today " + Item.Saved.ToString("HH:mm")
            : "saved " + Item.Saved.ToString("d MMM HH:mm");

    /// <summary>
    /// Slots are records, so == compares them field by field; byte arrays inside compare as the
    /// same array, which holds here because snapshots share the same records.
    /// </summary>
    private bool SameAs(Dictionary<(int, int), MenuGallerySlot> other) =>
        _slots.Count == other.Count
        && _slots.All(k => other.TryGetValue(k.Key, out var v) && v == k.Value);

    private MenuGallerySlot? Slot => _slots.GetValueOrDefault((_girl, _slot));
    private MenuGalleryGirl Girl => MenuGalleries.Girls[_girl];

    // The side this picture is shown at: its own choice, or the game's
    private bool ShownAcross(int girl, int slot)
    {
        var s = _slots.GetValueOrDefault((girl, slot));
        // An empty Shown means the place follows the game's side.
        return (string.IsNullOrEmpty(s?.Shown) ? MenuGalleries.IsGameAcross(girl, slot) : s!.Shown == "across");
    }

    // ---- the photo being chosen

    public string ReplaceTitle => Girl.Name + " · " + SlotTitle;
    public bool HasWarning => ChosenWarning.Length > 0;
    public bool CanUse => _chosen != null;
    // Which way the new photo will be shown: by its own shape, or turned to the other way
    public bool ChosenUpright => !ChosenAcross;

    // About the size of the picture on the menu screen, so it is judged where it will be seen
    public double PreviewW => ChosenAcross ? 320 : 213;
    public double PreviewH => ChosenAcross ? 213 : 320;

    // How the new photo is fitted into its place
    public bool FitInside => Fit == "fit";
    public bool FitFill => Fit == "fill";
    public bool FitStretch => Fit == "stretch";

    partial void OnChosenWarningChanged(string value) => OnPropertyChanged(nameof(HasWarning));

    partial void OnChosenAcrossChanged(bool value)
    {
        OnPropertyChanged(nameof(ChosenUpright));
        OnPropertyChanged(nameof(PreviewW));
        OnPropertyChanged(nameof(PreviewH));
        ShowNew();
    }

    partial void OnFitChanged(string value)
    {
        OnPropertyChanged(nameof(FitInside));
        OnPropertyChanged(nameof(FitFill));
        OnPropertyChanged(nameof(FitStretch));
        ShowNew();
        // Fit is shared by the replace and the add dialogs, so both previews are made again.
        ShowAddRows();
    }

    [RelayCommand] private void FitAsInside() => Fit = "fit";
    [RelayCommand] private void FitAsFill() => Fit = "fill";
    [RelayCommand] private void FitAsStretch() => Fit = "stretch";

    [RelayCommand] private void ShowUpright() => ChosenAcross = false;
    [RelayCommand] private void ShowAcross() => ChosenAcross = true;

    private static Bitmap ToBitmap(SKBitmap b) => MainViewModel.MenuBitmap(MenuGalleries.Pixels(b), b.Width, b.Height);

    // The game's own copy first, so there is a picture to compare with
    [RelayCommand]
    private async Task AskReplace()
    {
        // The dialog is cleared before the await, so it opens empty and shows no earlier file
        // while the game's photo loads.
        _chosen?.Dispose();
        _chosenSmall?.Dispose();
        _chosen = _chosenSmall = null;
        _chosenPath = "";
        ChosenText = "";
        ChosenWarning = "";
        NewPreview = null;
        // Fit is shared with the add dialog; starting both at fill keeps each opening alike.
        Fit = "fill";
        ChosenAcross = ShownAcross(_girl, _slot);
        OnPropertyChanged(nameof(ReplaceTitle));
        OnPropertyChanged(nameof(CanUse));

        GamePreview = null;
        Replacing = true;
        var here = (Girl: _girl, Slot: _slot);
        // The game's photo is asked for by its Toc key, with ":turned" when the game shows it
        // across; the same key is built in several places and they must stay alike.
        var photo = await _main.MenuGalleryPhotoAsync($"{MenuGalleries.Toc(here.Girl, here.Slot)}{(MenuGalleries.IsGameAcross(here.Girl, here.Slot) ? ":turned" : "")}");
        if (photo != null)
            GamePreview = MainViewModel.MenuBitmap(photo.Value.pixels, photo.Value.w, photo.Value.h);
    }

    // The name it is saved under: this girl's and the place it will be
    public string SavePngName => $"{MenuGalleries.Girls[_girl].Name} photo {_slot + 1}.png";

    // The game's copy of this place's photo, saved as a PNG
    public async Task SaveGamePhotoAsync(string path)
    {
        var girl = _girl;
        var slot = _slot;
        try
        {
            var photo = await _main.MenuGalleryPhotoAsync(
                $"{MenuGalleries.Toc(girl, slot)}{(MenuGalleries.IsGameAcross(girl, slot) ? ":turned" : "")}");
            if (photo == null)
            {
                _main.Message = "The game has no photo in this place to save."; return;
            }
            PngFile.Write(path, photo.Value.pixels, photo.Value.w, photo.Value.h);
            _main.Message = Path.GetFileName(path) + " is saved.";
        }
        catch (Exception ex) { _main.Message = "It couldn't be saved: " + ex.Message; }
    }

    public void ChooseFile(string path)
    {
        _chosen?.Dispose();
        _chosenSmall?.Dispose();
        _chosen = MenuGalleries.Open(path);
        // A smaller copy for the previews
        _chosenSmall = _chosen == null ? null : MenuGalleries.Smaller(_chosen, 700);
        _chosenPath = path;
        OnPropertyChanged(nameof(CanUse));
        if (_chosen == null)
        {
            ChosenText = Path.GetFileName(path);
            ChosenWarning = "This file can't be read";
            NewPreview = null;
            return;
        }

        ChosenText = $"{Path.GetFileName(path)} · {_chosen.Width} × {_chosen.Height}";
        ChosenWarning = "";
        // Only a wider-than-tall file starts across; a square one starts upright.
        ChosenAcross = _chosen.Width > _chosen.Height;
        ShowNew();
    }

    // The new photo as the game will show it, at the size of the preview
    private void ShowNew()
    {
        if (_chosenSmall == null) return;
        using var prepared = MenuGalleries.Compose(_chosenSmall, ChosenAcross, Fit);
        NewPreview = ToBitmap(prepared);
    }

    [RelayCommand] private void CancelReplace() => Replacing = false;

    // The place with the new photo in it, and a thumbnail cut from it unless the place has its own
    private async Task<MenuGallerySlot> MakePhotoAsync(MenuGallerySlot? was, SKBitmap source, string name, bool across, string fit, int girl, int slot)
    {
        // A place whose thumbnail is not cut keeps it that way
        var doCut = was?.Cut != "none";
        var mask = doCut ? await GameThumbAsync(girl, slot) : null;
        return await Task.Run(() =>
        {
            using var fitted = MenuGalleries.Compose(source, across, fit);
            var photo = MenuGalleries.Encode(fitted);
            // Starting from the old place keeps its box, cut and thumbnail; the file name is
            // cleared so the unsaved bytes in NewPicture are what is read until it is saved.
            var chosen = (was ?? new MenuGallerySlot()) with
            {
                Picture = null, NewPicture = photo,
                Shown = across ? "across" : "upright", From = name,
                W = fitted.Width, H = fitted.Height
            };
            // An own thumbnail is left as it is; one made from the photo is cut again from the new
            // photo with the place's stored box.
            if (chosen.Made != "own")
            {
                var p = MenuGalleries.Pixels(fitted);
                var (tPhoto, tW, tH) = (p, fitted.Width, fitted.Height);
                chosen = chosen with { Made = "photo", Thumbnail = null,
                    NewThumbnail = MenuGalleries.ThumbFromPhoto((tPhoto, tW, tH), chosen.BoxX, chosen.BoxY, chosen.BoxW, mask) };
            }
            return chosen;
        });
    }

    [RelayCommand]
    private async Task UseThis()
    {
        if (_chosen == null) return;
        Replacing = false;
        // The place is taken before the await, so a girl or place chosen meanwhile does not
        // receive the photo.
        var here = (Girl: _girl, Slot: _slot);
        var chosen = await MakePhotoAsync(Slot, _chosen, Path.GetFileName(_chosenPath), ChosenAcross, Fit, here.Girl, here.Slot);
        // Remembered after the await and just before the change, so undo goes back to the state
        // the change replaced.
        Remember();
        _slots[(here.Girl, here.Slot)] = chosen;
        Refresh();
        await RefreshTileAsync(here.Slot);
    }

    // ---- its normal thumbnail

    // Which one the place's normal thumbnail is: a cut out of this girl's photo, or the file's
    // own picture
    public bool ThumbFromPhoto => !ThumbOwn;

    // A cut out of the photo or not, for whichever the thumbnail was made from
    public bool CutGame { get => !CutNone; set => CutNone = !value; }

    public bool HasOwnWarning => OwnWarning.Length > 0;

    partial void OnThumbOwnChanged(bool value)
    {
        OnPropertyChanged(nameof(ThumbFromPhoto));
        OnPropertyChanged(nameof(CanUseThumb));
        ShowThumbPreview();
    }

    partial void OnCutNoneChanged(bool value)
    {
        OnPropertyChanged(nameof(CutGame));
        ShowThumbPreview();
    }

    partial void OnOwnWarningChanged(string value) => OnPropertyChanged(nameof(HasOwnWarning));

    partial void OnBoxWChanged(double value) => BoxMoved();

    // The girl's photo as it is turned, and the box it is cut by: where the girl really is
    public double BoxPhotoW => _thumbPhoto is { } p ? (p.W >= p.H ? 320 : 213) : 213;
    public double BoxPhotoH => _thumbPhoto is { } p ? (p.W >= p.H ? 213 : 320) : 320;

    private (double X, double Y, double W, double H) BoxNow => _thumbPhoto is { } p
        ? MenuGalleries.BoxOn(_boxX, _boxY, BoxW, p.W, p.H) : (0, 0, 1, 1);
    public double BoxLeft => BoxNow.X * BoxPhotoW;
    public double BoxTop => BoxNow.Y * BoxPhotoH;
    public double BoxWidth => BoxNow.W * BoxPhotoW;
    public double BoxHeight => BoxNow.H * BoxPhotoH;

    public bool CanUseThumb => ThumbOwn ? _own != null : _thumbPhoto != null;

    private void BoxMoved()
    {
        foreach (var n in (string[])["BoxLeft", "BoxTop", "BoxWidth", "BoxHeight"])
            OnPropertyChanged(n);
        ShowThumbPreview();
    }

    // The box is moved over the photo it sits on; its size is a choice of its own, so it is
    // not part of the moving
    public void MoveBox(double dx, double dy)
    {
        var here = BoxNow;
        // dx is in preview pixels, so on a 320-wide photo dx = 32 moves the box by 0.1; the clamp
        // keeps the box inside the photo. Math.Clamp throws when 1 - W is below 0, so BoxOn must
        // keep W and H within 0..1.
        _boxX = Math.Clamp(here.X + dx / BoxPhotoW, 0, 1 - here.W);
        _boxY = Math.Clamp(here.Y + dy / BoxPhotoH, 0, 1 - here.H);
        BoxMoved();
    }

    [RelayCommand] private void MakeFromPhoto() => ThumbOwn = false;
    [RelayCommand] private void MakeOwn() => ThumbOwn = true;
    [RelayCommand] private void CutAsGame() => CutNone = false;
    [RelayCommand] private void CutAsNone() => CutNone = true;
    [RelayCommand] private void CancelThumb() => Thumbing = false;

    [RelayCommand]
    private async Task AskThumb()
    {
        var here = (Girl: _girl, Slot: _slot);
        var slot = Slot;
        // Where the girl is held is read from the game's own thumbnail, and its picture as the
        // game turns it, so the box lands on what the girl would be
        _thumbMask = await GameThumbAsync(here.Girl, here.Slot);
        // The place's own photo when it has one; otherwise the game's copy, turned as the game
        // shows it.
        _thumbPhoto = slot is { HasPicture: true } ? await Task.Run(() => PhotoOf(slot)) : null;
        _thumbPhoto ??= await _main.MenuGalleryPhotoAsync(
            $"{MenuGalleries.Toc(here.Girl, here.Slot)}{(MenuGalleries.IsGameAcross(here.Girl, here.Slot) ? ":turned" : "")}");
        _boxX = slot?.BoxX ?? 0.19;
        _boxY = slot?.BoxY ?? 0.06;
        BoxW = slot?.BoxW ?? 0.62;
        ThumbOwn = slot?.Made == "own";
        CutNone = slot?.Cut == "none";
        // Any own picture from an earlier opening is dropped, so an own thumbnail needs its file
        // chosen again before it can be used.
        _own?.Dispose();
        _own = null;
        OwnPicture = null;
        OwnText = ""; OwnWarning = "";
        BoxPhoto = _thumbPhoto is { } p ? MainViewModel.MenuBitmap(p.Pixels, p.W, p.H) : null;
        // _thumbPhoto has changed, so its size and whether the thumbnail can be used are read
        // again.
        foreach (var n in (string[])["BoxPhotoW", "BoxPhotoH", "CanUseThumb", nameof(ReplaceTitle)])
            OnPropertyChanged(n);
        BoxMoved();
        Thumbing = true;
    }

    public void ChooseOwn(string path)
    {
        _own?.Dispose();
        _own = MenuGalleries.Open(path);
        OwnPicture = null;
        if (_own != null)
        {
            using var small = MenuGalleries.Smaller(_own, 700);
            OwnPicture = ToBitmap(small);
        }
        OwnText = Path.GetFileName(path);
        OwnWarning = _own == null ? "This file can't be read" : "";
        OnPropertyChanged(nameof(CanUseThumb));
        ShowThumbPreview();
    }

    // The thumbnail as it would be made from what is chosen: what is shown is what would be kept
    private byte[]? MakeThumb()
    {
        if (ThumbOwn)
            return _own == null ? null : MenuGalleries.ThumbFromPicture(_own, _thumbMask, CutNone);
        if (_thumbPhoto is not { } p) return null;
        return MenuGalleries.ThumbFromPhoto(p, _boxX, _boxY, BoxW, CutNone ? null : _thumbMask);
    }

    private void ShowThumbPreview()
    {
        var png = MakeThumb();
        var shown = png != null ? MenuGalleries.Decode(png) : null;
        ThumbPreview = shown is { } s ? MainViewModel.MenuBitmap(s.Texels, s.W, s.H) : null;
    }

    [RelayCommand]
    private async Task UseThumb()
    {
        var png = MakeThumb();
        if (png == null) return;
        Thumbing = false;
        Remember();
        var here = (Girl: _girl, Slot: _slot);
        // BoxNow is stored rather than the raw fields, so a later cut uses the same box as this
        // one.
        var (boxX, boxY, boxW, _) = BoxNow;
        // The own picture is kept too, smaller, so the thumbnail can be cut from it again
        byte[]? source = null;
        if (ThumbOwn && _own != null)
        {
            using var small = MenuGalleries.Smaller(_own, 1024);
            source = MenuGalleries.Encode(small);
        }
        _slots[(here.Girl, here.Slot)] = (Slot ?? new MenuGallerySlot()) with
        {
            Thumbnail = null, NewThumbnail = png,
            Made = ThumbOwn ? "own" : "photo",
            Cut = CutNone ? "none" : "",
            BoxX = boxX, BoxY = boxY, BoxW = boxW,
            ThumbSource = null, NewThumbSource = source
        };
        Refresh();
        await RefreshTileAsync(_slot);
    }

    // ---- several photos at once

    public string AddTitle => Girl.Name + " · ADD PHOTOS";
    public bool HasAddWarning => AddWarning.Length > 0;
    public bool CanUseAdd => _toAdd.Count > 0;

    partial void OnAddWarningChanged(string value) => OnPropertyChanged(nameof(HasAddWarning));

    [RelayCommand]
    private void AskAdd()
    {
        ClearAdd();
        AddText = "";
        AddWarning = "";
        Fit = "fill";
        OnPropertyChanged(nameof(AddTitle));
        OnPropertyChanged(nameof(CanUseAdd));
        Adding = true;
    }

    private void ClearAdd()
    {
        foreach (var a in _toAdd) { a.Full.Dispose(); a.Small.Dispose(); }
        _toAdd.Clear();
        AddRows.Clear();
    }

    public void ChooseAdd(IReadOnlyList<string> paths)
    {
        ClearAdd();
        // Only the girl's empty places: what is already there is never replaced in a batch
        var empty = Enumerable.Range(0, MenuGalleries.Photos).Where(s => Slot0(s) is not { HasPicture: true }).ToList();

        var next = 0; // the next empty place
        var skipped = 0; // can't be read
        var placed = 0;
        // File names sort case-blind, so "b.png" comes before "C.png" whatever their case.
        foreach (var path in paths.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var full = MenuGalleries.Open(path);
            // An unreadable file takes no place, so the next readable one gets it.
            if (full == null) { skipped++; continue; }
            // Every readable file counts, also those past the last empty place, so the overflow
            // can be reported.
            placed++;
            if (next >= empty.Count)
            {
                full.Dispose(); continue; // counted below
            }
            _toAdd.Add((path, full, MenuGalleries.Smaller(full, 160), empty[next++], full.Width > full.Height));
        }
        // The count is of every file chosen, the unreadable ones too.
        AddText = $"{paths.Count} picture{(paths.Count == 1 ? "" : "s")}";
        // For example 5 readable files and 3 empty places give over = 2: "2 pictures don't fit: 3
        // photos are still original". An unreadable file's warning is shown instead of this one.
        var over = placed - empty.Count;
        AddWarning = skipped > 0
            ? $"{skipped} can't be read"
            : over > 0
                ? empty.Count == MenuGalleries.Photos
                    ? $"{over} picture{(over == 1 ? "" : "s")} don't fit: {Girl.Name} has {MenuGalleries.Photos} photos"
                    : $"{over} picture{(over == 1 ? "" : "s")} don't fit: {empty.Count} photos are still original"
                : "";
        OnPropertyChanged(nameof(CanUseAdd));
        ShowAddRows();
    }

    // The place's slot in the girl being edited
    private MenuGallerySlot? Slot0(int s) => _slots.GetValueOrDefault((_girl, s));

    // What the place will look like: each picture as it will be placed, by its own shape and the fit
    private void ShowAddRows()
    {
        AddRows.Clear();
        foreach (var (path, _, small, slot, across) in _toAdd)
        {
            using var fitted = MenuGalleries.Compose(small, across, Fit);
            AddRows.Add(new MenuGalleryAddRow(ToBitmap(fitted), slot + 1,
                Path.GetFileName(path), across ? "Across" : "Upright"));
        }
    }

    [RelayCommand] private void CancelAdd() { Adding = false; ClearAdd(); }

    [RelayCommand]
    private async Task UseAdd()
    {
        Adding = false;
        Remember();
        var girl = _girl;
        // A copy is walked, so the list can be cleared afterwards without upsetting the loop.
        foreach (var a in _toAdd.ToList())
        {
            // Remember was called once before the loop, so the whole batch is undone in one step.
            _slots[(girl, a.Slot)] = await MakePhotoAsync(
                _slots.GetValueOrDefault((girl, a.Slot)), a.Full, Path.GetFileName(a.Path), a.Across, Fit, girl, a.Slot);
        }
        // The full and small bitmaps are disposed only now, after every place has been made from
        // them.
        ClearAdd();
        Refresh();
        await LoadTilesAsync();
    }

    // ---- put everything back as it is in the game

    public string ResetText => $"{_slots.Keys.Count(k => k.Girl == _girl)} of {Girl.Name}'s photos go back to original";
    [RelayCommand] private void AskReset() { OnPropertyChanged(nameof(ResetText)); AskingReset = true; }
    [RelayCommand] private void CancelReset() => AskingReset = false;

    [RelayCommand]
    private async Task DoReset()
    {
        AskingReset = false;
        Remember();
        // The keys are copied first, since a dictionary's keys can't be walked while entries are
        // removed.
        foreach (var k in _slots.Keys.Where(k => k.Girl == _girl).ToList()) _slots.Remove(k);
        Refresh();
        await LoadTilesAsync();
    }

    // The game's own thumbnail of a place, which a cut is made against; kept for the run
    private async Task<(int[] Pixels, int W, int H)?> GameThumbAsync(int girl, int slot)
    {
        if (_gameThumbs.TryGetValue((girl, slot), out var t)) return t;
        // Only a found thumbnail is kept; a place with none is asked for again next time.
        var found = await _main.MenuGalleryThumbAsync(MenuGalleries.Girls[girl].Chunk, slot);
        return found == null ? null : _gameThumbs[(girl, slot)] = found.Value;
    }

    // A picture as it is, whether it has been replaced or not
    private (int[] Pixels, int W, int H)? ThumbOf(MenuGallerySlot s)
    {
        try
        {
            // Unsaved bytes come first; a file is read only when none are held.
            if (s.NewThumbnail != null) return MenuGalleries.Decode(s.NewThumbnail);
            if (s.Thumbnail != null && File.Exists(Where(s.Thumbnail))) return MenuGalleries.Decode(File.ReadAllBytes(Where(s.Thumbnail)));
        }
        catch (Exception) { }
        return null;
    }

    private (int[] Pixels, int W, int H)? PhotoOf(MenuGallerySlot s)
    {
        try
        {
            if (s.NewPicture != null) return MenuGalleries.Decode(s.NewPicture);
            if (s.Picture != null && File.Exists(Where(s.Picture))) return MenuGalleries.Decode(File.ReadAllBytes(Where(s.Picture)));
        }
        catch (Exception) { }
        return null;
    }

    // A place's thumbnail: its own, or the game's
    private async Task<Bitmap?> TileBitmapAsync(int girl, int slot)
    {
        (int[] Pixels, int W, int H)? thumb = null;
        var s = _slots.GetValueOrDefault((girl, slot));
        if (s is { HasThumbnail: true })
            thumb = await Task.Run(() => ThumbOf(s));
        thumb ??= await GameThumbAsync(girl, slot);
        return thumb is { } t ? MainViewModel.MenuBitmap(t.Pixels, t.W, t.H) : null;
    }

    // ---- the places' pictures

    // Every place of the girl, one after another; ON CHOOSE PHOTO is drawn again when they are in
    private async Task LoadTilesAsync()
    {
        var girl = _girl;
        for (var s = 0; s < MenuGalleries.Photos; s++)
        {
            var picture = await TileBitmapAsync(girl, s);
            // A later girl's tiles must not be overwritten by this one's, so the loop stops once
            // another girl is picked.
            if (girl != _girl) return; // chose another girl meanwhile
            Slots[s].Picture = picture;
            if (s == _slot) ThumbPicture = picture;
        }
        if (_shownView == 2) Redraw();
    }

    private async Task RefreshTileAsync(int slot)
    {
        var picture = await TileBitmapAsync(_girl, slot);
        Slots[slot].Picture = picture;
        if (slot == _slot) ThumbPicture = picture;
    }

    private async Task ShowThumbAsync()
    {
        var girl = _girl;
        var slot = _slot;
        var game = await TileBitmapAsync(girl, slot);
        // Shown only if neither girl nor place changed during the await.
        if (girl == _girl && slot == _slot) ThumbPicture = game;
    }

    // The screen seen wide or at 4:3
    public bool SeeWide => MenuScreenDraw.SeeWide;
    public bool SeeAs43 => !MenuScreenDraw.SeeWide;

    [RelayCommand] private void SeeAsWide() => _theme.SeeWide(true);
    [RelayCommand] private void SeeAsFourThree() => _theme.SeeWide(false);

    public void SeenWideChanged()
    {
        OnPropertyChanged(nameof(SeeWide));
        OnPropertyChanged(nameof(SeeAs43));
        Redraw();
    }

    private int _drawing;

    /// <summary>
    /// Several draws can run at once; each takes a ticket, and only the newest one's picture is
    /// shown, so a slow older draw never covers a newer choice.
    /// </summary>
    private async void Redraw()
    {
        var ticket = ++_drawing;
        var girl = _girl;
        var slot = _slot;
        var shownView = _shownView;
        // The side THIS picture is shown at: its own wish if it has one, the game's own otherwise
        var across = ShownAcross(girl, slot);
        // The screen to draw: the photo as it is shown, zoomed in, or the girl's choose-photo screen
        var view = shownView switch
        {
            0 => across ? "photo-zoom-turned" : "photo-zoom",
            1 => across ? "photo-zoomed-turned" : "photo-zoomed",
            _ => MenuGalleries.Girls[girl].View
        };
        var item = Item;
        // The places are copied before the background work, because the page can change _slots
        // while it runs; the slot records are shared, which is fine since they are only ever
        // replaced with "with", never changed.
        var slots = new Dictionary<(int Girl, int Slot), MenuGallerySlot>(_slots);
        var look = await Task.Run(() =>
        {
            // The theme's look, read in the background
            var made = MenuThemePictures.Look(item.Shared,
                item.ScreenFiles.Select(f => (f.Key, f.Value)),
                inMenus => Path.Combine(item.MenusFolder, inMenus.Replace('/', Path.DirectorySeparatorChar)));
            // The place's own photo, or the game's by its key
            var own = slots.GetValueOrDefault((girl, slot));
            if (own is { HasPicture: true } && PhotoOf(own) is { } p)
                made.PhotoPicture = p;
            else
                made.PhotoKey = $"{MenuGalleries.Toc(girl, slot)}{(MenuGalleries.IsGameAcross(girl, slot) ? ":turned" : "")}";
            // ON CHOOSE PHOTO shows the girl's thumbnails, the changed ones too
            if (shownView == 2)
                foreach (var (key, sl) in slots)
                {
                    if (key.Girl != girl || !sl.HasThumbnail) continue;
                    if (ThumbOf(sl) is { } t) made.GalleryThumbs[key.Slot] = t;
                }
            return made;
        });
        var drawn = await _main.DrawMenuScreenAsync(view, look,
            MenuScreenDraw.IsWide(look), false, false);
        // A null drawing, or one overtaken by a later ticket, leaves the screen as it was.
        if (drawn != null && ticket == _drawing)
            ScreenPicture = MainViewModel.MenuBitmap(drawn.Pixels, drawn.W, 480);
    }

    // ---- undo / redo, and saving

    private void Remember()
    {
        _undo.Push(new Dictionary<(int, int), MenuGallerySlot>(_slots));
        _redo.Clear();
    }

    private bool CanUndo => _undo.Count > 0;
    private bool CanRedo => _redo.Count > 0;
    private bool CanSave => Dirty;

    [RelayCommand(CanExecute = nameof(CanUndo))] private void Undo() => Step(_undo, _redo);
    [RelayCommand(CanExecute = nameof(CanRedo))] private void Redo() => Step(_redo, _undo);

    private void Step(Stack<Dictionary<(int, int), MenuGallerySlot>> from,
                      Stack<Dictionary<(int, int), MenuGallerySlot>> to)
    {
        // The present state goes on the other stack before the pop, so undo and redo can be walked
        // back and forth.
        to.Push(new Dictionary<(int, int), MenuGallerySlot>(_slots));
        // A fresh copy, so editing _slots never changes a snapshot still held in either stack.
        _slots = new Dictionary<(int, int), MenuGallerySlot>(from.Pop());
        Refresh();
        LoadTilesAsync();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        try
        {
            MenuGalleries.Save(Item, _slots);
            // Re-read it, so what is shown is what is on disk
            Item = MenuThemeLibrary.Touch(MenuThemeLibrary.Read(Item.Folder) ?? Item);
            _theme.ThemeSaved(Item);
            // Read back from disk, so the saved copy and _saved hold the same records and Dirty is
            // false.
            _slots = MenuGalleries.Read(Item);
            _saved = new Dictionary<(int, int), MenuGallerySlot>(_slots);
            // History is dropped: its snapshots hold unsaved bytes that no longer match the files.
            _undo.Clear(); _redo.Clear();
            BuildTabs();
            Refresh();
            _main.Message = "GALLERIES is saved in " + Item.Name + ".";
        }
        catch (Exception ex) { _main.Message = "It couldn't be saved: " + ex.Message; }
    }

    // ---- going on, keeping or losing what is not saved

    public void OpenTab(MenuScreen screen)
    {
        // The galleries tab is this page.
        if (screen.Key == "galleries") return;
        WhenSaved(() => { _theme.Refresh(); _theme.OpenScreen(screen); });
    }

    [RelayCommand]
    private void Back() => WhenSaved(() => _theme.CloseScreen());

    private void WhenSaved(Action then)
    {
        if (!Dirty)
        {
            then();
            return;
        }
        // Kept until one of the three answers below, which each clear it.
        _afterUnsaved = then;
        AskingUnsaved = true;
    }

    /// <summary>
    /// The pending step runs only when the save worked; after a failed save the page stays.
    /// </summary>
    [RelayCommand] private void UnsavedSave() { AskingUnsaved = false; Save(); if (!Dirty) _afterUnsaved?.Invoke(); _afterUnsaved = null; }
    [RelayCommand] private void UnsavedDiscard() { AskingUnsaved = false; _afterUnsaved?.Invoke(); _afterUnsaved = null; }
    [RelayCommand] private void UnsavedCancel() { AskingUnsaved = false; _afterUnsaved = null; }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private async Task BackToGame()
    {
        Remember();
        // Without an entry the place shows the game's own photo and thumbnail.
        _slots.Remove((_girl, _slot));
        Refresh();
        await RefreshTileAsync(_slot);
    }

    public bool CanGoBack => Slot != null;

    // Changed anywhere in this girl
    public bool AnyChanged => _slots.Keys.Any(k => k.Girl == _girl);

    public string StepText => $"{_slot + 1} of {MenuGalleries.Photos}";
    public string SlotTitle => $"PHOTO {_slot + 1}";
    public string PictureText => Slot is not { HasPicture: true } ? "original" : Slot.W > 0 ? $"{Slot.From} · {Slot.W} × {Slot.H}" : Slot.From;
    public string ShownText => ShownAcross(_girl, _slot) ? "Across, 640 × 416" : "Upright, 320 × 480";
    public string ThumbText => Slot is not { HasThumbnail: true } ? "original"
        : Slot.Made == "own" ? "Own picture" : "Made from the photo";

    // The normal thumbnail's own cut, turned in one click: the thumbnail is made again from what
    // it already is made from
    public bool UseGameCut
    {
        get => Slot?.Cut != "none";
        set => SetCutAsync(value);
    }

    // Only one made from the photo, or an own one whose picture was kept, can be cut again
    public bool CanToggleCut => Slot is { HasThumbnail: true } s && (s.Made == "photo" || s.HasThumbSource);

    // The thumbnail made again, cut against the game's own thumbnail or not
    private async Task SetCutAsync(bool game)
    {
        var here = (Girl: _girl, Slot: _slot);
        var slot = _slots.GetValueOrDefault((here.Girl, here.Slot));
        // Nothing to do when there is no thumbnail or its cut already is the one asked for.
        if (slot == null || !slot.HasThumbnail || (slot.Cut != "none") == game) return;
        var mask = await GameThumbAsync(here.Girl, here.Slot);
        byte[]? png = null;
        if (slot.Made == "own")
        {
            // An own one is cut again from the picture it was made from
            var source = slot.NewThumbSource
                ?? (slot.ThumbSource != null && File.Exists(Where(slot.ThumbSource))
                    ? await File.ReadAllBytesAsync(Where(slot.ThumbSource)) : null);
            if (source != null)
                png = await Task.Run(() =>
                {
                    // The kept bytes are decoded as unpremultiplied BGRA, the layout the thumbnail
                    // is cut from.
                    using var data = SKData.CreateCopy(source);
                    using var codec = SKCodec.Create(data);
                    using var full = codec == null ? null : SKBitmap.Decode(codec, new SKImageInfo(
                        codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
                    return full == null ? null : MenuGalleries.ThumbFromPicture(full, mask, !game);
                });
        }
        else
        {
            var photo = slot.HasPicture
                ? await Task.Run(() => PhotoOf(slot))
                : null;
            photo ??= await _main.MenuGalleryPhotoAsync($"{MenuGalleries.Toc(here.Girl, here.Slot)}{(MenuGalleries.IsGameAcross(here.Girl, here.Slot) ? ":turned" : "")}");
            if (photo is { } p)
                png = await Task.Run(() => MenuGalleries.ThumbFromPhoto(p, slot.BoxX, slot.BoxY, slot.BoxW, game ? mask : null));
        }
        // Raised again so a toggle bound to UseGameCut goes back to the stored cut when nothing
        // could be made.
        if (png == null) { OnPropertyChanged(nameof(UseGameCut)); return; }
        // Remembered only once the new thumbnail is made, so a failed try leaves no undo step.
        Remember();
        _slots[here] = slot with { Thumbnail = null, NewThumbnail = png,
            Cut = game ? "" : "none" };
        Refresh();
        // The tile is redrawn only while the same girl is still shown.
        if (here.Girl == _girl)
            await RefreshTileAsync(here.Slot);
    }

    // A place whose file has gone from the theme's folder
    public string MissingText
    {
        get
        {
            if (!IsMissing(_girl, _slot)) return "";
            return "This file is missing: the original photo shows";
        }
    }
    public bool HasMissing => MissingText.Length > 0;

    // Where a file named in the theme stands: under the menus' own folder
    private string Where(string inMenus) => Path.Combine(
        Item.MenusFolder, inMenus.Replace('/', Path.DirectorySeparatorChar));

    private bool IsMissing(int girl, int slot)
    {
        if (_slots.GetValueOrDefault((girl, slot)) is not { } s) return false;
        // A file counts as missing only when no unsaved replacement is held for it.
        return (s.Picture != null && s.NewPicture == null && !File.Exists(Where(s.Picture)))
            || (s.Thumbnail != null && s.NewThumbnail == null && !File.Exists(Where(s.Thumbnail)));
    }

    public void PickGirl(int g)
    {
        _girl = g;
        // Each girl starts at her first place.
        _slot = 0;
        Refresh();
        LoadTilesAsync();
    }

    public void PickSlot(int s)
    {
        _slot = s;
        Refresh();
    }

    public void PickShown(int i)
    {
        _shownView = i;
        foreach (var chip in ShownChips)
            chip.IsOn = chip.Index == i;
        Redraw();
    }

    /// <summary>
    /// Photos is added before the remainder so it never goes negative: with 10 places, (0 + 10 - 1)
    /// % 10 = 9.
    /// </summary>
    [RelayCommand] private void StepBack() => PickSlot((_slot + MenuGalleries.Photos - 1) % MenuGalleries.Photos);
    [RelayCommand] private void StepNext() => PickSlot((_slot + 1) % MenuGalleries.Photos);

    private void Refresh()
    {
        for (var g = 0; g < Girls.Count; g++)
        {
            Girls[g].IsOn = g == _girl;
            Girls[g].IsChanged = _slots.Keys.Any(k => k.Girl == g);
        }
        foreach (var tile in Slots)
        {
            tile.IsOn = tile.Index == _slot;
            tile.IsChanged = _slots.ContainsKey((_girl, tile.Index));
            tile.IsMissing = IsMissing(_girl, tile.Index);
        }
        foreach (var n in (string[])[nameof(SlotTitle), nameof(StepText), nameof(PictureText), nameof(ShownText),
                nameof(ThumbText), nameof(UseGameCut), nameof(CanToggleCut), nameof(CanGoBack), nameof(AnyChanged),
                nameof(MissingText), nameof(HasMissing), nameof(Dirty), nameof(SavedText)])
            OnPropertyChanged(n);
        BackToGameCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        // The checks and the shown tile follow every change, since each change comes through here.
        RunChecks();
        ShowThumbAsync();
        Redraw();
    }

    // ---- checks

    private void RunChecks()
    {
        FixChecks.Clear();
        // Tuple keys sort by girl, then place, so the list reads in screen order.
        foreach (var ((girl, slot), _) in _slots.OrderBy(k => k.Key))
        {
            if (!IsMissing(girl, slot)) continue;
            FixChecks.Add(new ArenaCheck($"{MenuGalleries.Girls[girl].Name}, photo {slot + 1}: its file isn't in the theme's folder, so the original photo shows: replace it again.", true));
        }
        foreach (var n in (string[])["ChecksOk", "ChecksFix", "ChecksText", nameof(FixHeading)])
            OnPropertyChanged(n);
    }

    public bool ChecksOk => FixChecks.Count == 0;
    public bool ChecksFix => FixChecks.Count > 0;
    public string ChecksText => ChecksOk ? "Checks: all OK" : $"Checks: {FixChecks.Count} to fix";
    public string FixHeading => $"TO FIX · {FixChecks.Count}";
}
