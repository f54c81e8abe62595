using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class ProjectsViewModel
{
    /// <summary>The picked stage, if it is still in the list.</summary>
    private Stage? PickedStage => _stages.FirstOrDefault(s => s.Key == _stagePicked);

    /// <summary>Show one stage, or none, on the card.</summary>
    private void ShowStage(Stage? stage)
    {
        // With no stage the key is empty, so no row is on.
        _stagePicked = stage?.Key ?? "";
        foreach (var row in StageChanged.Concat(StageNew).Concat(StageUnchanged).Concat(StageTiles))
            row.IsOn = !row.IsAdd && row.Key == _stagePicked;
        if (stage is null)
        {
            StageTitle = "";
            return;
        }
        var describe = DescribeStage(stage);
        StageTitle = StageTitleOf(stage);
        StageNumber = $"STAGE {stage.Number}";
        StageName = describe.Name;
        StageSource = describe.Source;
        StageIsCustom = describe.Modded;
        // StageLine names the copy the arena came from. An original's arena, or a mod not among
        // the copies, gives an empty line.
        StageLine = stage.Arena is null ? "" : IsOriginal(stage.Arena.Mod)
            ? "" : _copies.TryGetValue(stage.Arena.Mod, out var copy) ? copy.Name : "";
        StageTag = stage.IsNew ? "BATTLE ONLY" : "BATTLE, SURVIVAL AND STORY";
        StageIsNew = stage.IsNew;
        StageIsChanged = !stage.IsNew && stage.Arena is not null;
        // New comes first, then changed. An untouched stage at venue 100 or above is the recomp's,
        // below that it is the original's.
        StageStatus = stage.IsNew ? "NEW STAGE"
            : StageIsChanged ? "CHANGED"
            : stage.Venue >= 100 ? "RECOMP" : "ORIGINAL";
        // The status is dropped when it only repeats the source.
        if (StageStatus == StageSource) StageStatus = "";
        StageIsChangedOrNew = stage.IsNew || StageIsChanged;
        // The key is taken now so each late picture is compared with the stage it was asked for. A
        // picture for a stage no longer picked is dropped.
        string key = stage.Key;
        // Three pictures of the place: the big one, the thumbnail and the
        // nameplate. Each is only taken if the stage is still the picked
        // one when it arrives.
        _ = LoadStagePictureAsync(stage.Venue, stage.Arena,
            PictureKind.StagePicture, bitmap => { if (_stagePicked == key) StagePicture = bitmap; });
        _ = LoadStagePictureAsync(stage.Venue, stage.Arena,
            PictureKind.StageThumbnail, bitmap => { if (_stagePicked == key) StageThumbPicture = bitmap; });
        _ = LoadStagePictureAsync(stage.Venue, stage.Arena,
            PictureKind.StageName, bitmap => { if (_stagePicked == key) StageNamePicture = bitmap; });
        StageFrom = $"{describe.Name} · " + (stage.Arena is null
            ? stage.Venue >= 100 ? "from the recomp" : "original"
            : StageLine.Length > 0 ? "from " + StageLine : describe.Source.ToLowerInvariant());
        StageCaption = describe.Name + " · drag to turn, ctrl + scroll to zoom";
        ShowStageArena(StageView, stage.Venue, stage.Arena);
    }
    private Task LoadStagePictureAsync(int venue, StagePlace? arena, bool thumbnail, Action<Bitmap?> set)
        => LoadStagePictureAsync(venue, arena, thumbnail ? PictureKind.StageThumbnail : PictureKind.StagePicture, set);

    /// <summary>
    /// Load one of a stage's pictures - the game's own or a copy's - and hand
    /// it over once it is there.
    /// </summary>
    private Task LoadStagePictureAsync(int venue, StagePlace? arena, PictureKind which, Action<Bitmap?> set)
    {
        // A copy's own picture is used first and set at once.
        var custom = arena is not null && _copies.TryGetValue(arena.Mod, out var copy)
            ? Pictures.DecodeArenaPicture(copy, arena.Arena, which)
            : null;
        if (custom is not null) { set(custom); return Task.CompletedTask; }
        // Venue 100 and above is decoded off the interface thread and handed back on it. 0 to 99
        // is drawn from the game, and a negative venue sets null on the interface thread.
        return venue switch
        {
            var v when v >= 100 => Task.Run(() =>
                {
                    string? name = StandardArenas.NameOfPlace(v);
                    return name is null ? null : Pictures.DecodeStandardArena(name, which is not PictureKind.StageThumbnail, NameIsRecomp(name));
                })
                .ContinueWith(t => set(t.IsCompletedSuccessfully ? t.Result : null),
                    TaskScheduler.FromCurrentSynchronizationContext()),
            >= 0 and < 100 => DrawStagePictureAsync(venue, set, which),
            _ => Task.FromResult<Bitmap?>(null).ContinueWith(_ => set(null), TaskScheduler.FromCurrentSynchronizationContext())
        };
    }

    /// <summary>Put the stages in</summary>
    private void ApplyStages()
    {
        // The lists are rebuilt from _stages. A stage with no arena is the game's own and is not
        // saved. New places keep their order, and changed stages go by place name.
        _list.Stages.Clear();
        _list.NewPlaces.Clear();
        foreach (var stage in _stages.Where(s => s.Arena is not null))
        if (stage.IsNew) _list.NewPlaces.Add(stage.Arena!);
        else _list.Stages.Add((ArenaMod.PlaceName(stage.Venue), stage.Arena!));
        Save();
        ReadProject();
        ShowSlots();
    }
    /// <summary>
    /// Put a changed stage back to the game's own.
    /// </summary>
    [RelayCommand] private void BackToGamesStage()
    {
        var stage = PickedStage;
        if (stage is null || stage.IsNew) return;
        // Without an arena, ApplyStages leaves the stage out, so the game's own comes back.
        stage.Arena = null;
        ApplyStages();
    }

    /// <summary>
    /// Throw a new place away altogether.
    /// </summary>
    [RelayCommand] private void RemovePlace()
    {
        var stage = PickedStage;
        if (stage is null || !stage.IsNew) return;
        _stages.Remove(stage);
        // The removed stage can't stay picked.
        _stagePicked = "";
        ApplyStages();
    }

    /// <summary>
    /// Move one new place along the line of new places, to the given
    /// position among them.
    /// </summary>
    public void MoveNewPlace(SlotListRow row, int to)
    {
        var news = _stages.Where(s => s.IsNew).ToList();
        int at = news.FindIndex(s => s.Key == row.Key);
        if (at < 0 || to < 0 || to >= news.Count || to == at) return;
        // Positions among new places count from the first new stage on, which holds while the new
        // stages sit together. With new stages at 3, 4 and 5, moving the first to 2 removes it and
        // inserts it at 5.
        int first = _stages.IndexOf(news[0]);
        var mover = news[at];
        _stages.Remove(mover);
        _stages.Insert(first + to, mover);
        // The pick follows the moved place. A new place's key is "new:" and its index among new
        // places.
        _stagePicked = $"new:{to}";
        ApplyStages();
    }

    [RelayCommand] private void ChangeStage() => OpenStagePicker(false);

    [RelayCommand] private void NewPlace() => OpenStagePicker(true);
    [RelayCommand] private void CloseStagePicker() => StagePickerOpen = false;

    /// <summary>
    /// Open the stage picker, with the row that is here now chosen, or else
    /// the first one.
    /// </summary>
    private void OpenStagePicker(bool newPlace)
    {
        var project = _project;
        // Changing needs a picked stage, while a new place doesn't.
        if (project is null || (!newPlace && PickedStage is null)) return;
        _stagePickNew = newPlace;
        var stage = newPlace ? null : PickedStage;
        StagePickRows.Clear();
        StagePickSearch = "";
        // Changing a stage puts the stage itself at the top of the list - the
        // places it could become follow.
        if (stage is not null && !stage.IsNew)
        {
            StagePickRows.Add(new StagePickRow { IsHeading = true, Text = stage.Venue >= 100 ? "RECOMP" : "ORIGINAL" });
            var row = new StagePickRow { Text = stage.Name, IsGame = true,
                IsHere = stage.Arena is null, Right = stage.Arena is null ? "here now" : "" };
            _ = LoadStagePictureAsync(stage.Venue, null, true, bitmap => row.Thumb = bitmap);
            StagePickRows.Add(row);
        }
        // Every place the game has of its own, bar the stage being changed.
        var rows = new List<StagePickRow>();
        // The game's places first, then the recomp's standard arenas. The stage being changed is
        // skipped.
        foreach (int place in GameArenas.PlaceOrder.Concat(StandardArenas.Names().Select(StandardArenas.Place)))
        {
            if (stage is not null && !stage.IsNew && stage.Venue == place) continue;
            bool here = stage?.Arena == OriginalStagePlace(place);
            var row = new StagePickRow { Text = ArenaMod.PlaceName(place).ToUpperInvariant(),
                Line = place >= 100 ? "recomp" : "", OriginalVenue = place,
                IsHere = here, Right = here ? "here now" : "" };
            _ = LoadStagePictureAsync(place, null, true, bitmap => row.Thumb = bitmap);
            rows.Add(row);
        }
        if (rows.Count > 0)
        {
            // The ORIGINAL heading is added only when the heading above isn't already ORIGINAL.
            // For a changed original stage its rows fall under that one.
            if (stage is null || stage.IsNew || stage.Venue >= 100)
                StagePickRows.Add(new StagePickRow { IsHeading = true, Text = "ORIGINAL" });
            foreach (var row in rows) StagePickRows.Add(row);
        }
        // The arenas in the library, each with its own thumbnail.
        var bundled = ArenaLibrary.List(_main.Home).OrderBy(a => a.Name,
            StringComparer.CurrentCultureIgnoreCase).ToList();
        if (bundled.Count > 0)
        {
            StagePickRows.Add(new StagePickRow { IsHeading = true, Text = "CUSTOM" });
            foreach (var arena in bundled)
                StagePickRows.Add(new StagePickRow { Text = arena.Name.ToUpperInvariant(),
                    Library = arena, Thumb = AttirePictures.Now(_main, arena.Parts.Thumbnail, PictureKind.StageThumbnail, 64) });
        }
        // Copies whose id is a library arena's, or an original's, aren't listed again.
        var known = new HashSet<string>(bundled.Select(ArenaMod.IdOf).OfType<string>(), StringComparer.OrdinalIgnoreCase);
        var copies = new List<StagePickRow>();
        // The places brought by the project's copies that are not in the
        // library.
        foreach (var copy in ProjectPlaces.OnInOrder(project).Where(c => !known.Contains(c.Id)
            && !IsOriginal(c.Id)))
        foreach (var place in ArenaMod.Of(copy))
        {
            var here = StagePlace.Of(copy.Id, place.Folder);
            bool isHere = stage?.Arena == here;
            var row = new StagePickRow { Text = place.Name.ToUpperInvariant(), Line = copy.Name, Place = here,
                IsHere = isHere, Right = isHere ? "here now" : "" };
            // Venue -1 means only the copy's own picture is tried.
            _ = LoadStagePictureAsync(-1, here, true, bitmap => row.Thumb = bitmap);
            copies.Add(row);
        }
        if (copies.Count > 0)
        {
            StagePickRows.Add(new StagePickRow { IsHeading = true, Text = "IN THIS PROJECT" });
            foreach (var row in copies) StagePickRows.Add(row);
        }
        StagePickSelected = null;
        // The row that is here now is chosen, or else the first row that isn't a heading.
        var choice = StagePickRows.FirstOrDefault(r => r.IsHere)
            ?? StagePickRows.FirstOrDefault(r => !r.IsHeading);
        SelectStagePick(choice);
        StagePickerOpen = true;
        if (StagePickSelected is not null) ScrollPickTo?.Invoke(StagePickSelected, null);
    }

    [RelayCommand]
    private async Task PickStageRow(StagePickRow? row)
    {
        if (row is null) return;
        StagePickerOpen = false;
        if (_stagePickNew)
        {
            // A place made whole here stays as it is; the other kinds are
            // the arena's own files with the stage's name added, as every
            // other place is made. Either way the picker's own further look
            // is saved before the working copy is taken apart, so nothing
            // the folder holds is lost or half-new.
            StagePlace place;
            if (row.Place is { } made)
            {
                SaveArenaParts();
                place = made;
            }
            else
            {
                // A library row gives its folder, and a game row an empty folder with its venue. A
                // row with neither throws.
                string picked = row.Library?.Folder
                    ?? (row.OriginalVenue < 0 ? throw new AlrovioException("Arena not found") : "");
                string name = row.Text.ToLowerInvariant();
                place = StagePlace.Of(ModPreview.NewStagePlace(
                    _main.ArtworkFolder(ProjectSlots.Arenas), name, picked, row.OriginalVenue, name), name);
            }
            // With two new places already, this is number 3 with key "new:2". Number counts every
            // stage.
            int number = _stages.Count(s => s.IsNew) + 1;
            string key = $"new:{number - 1}";
            _stages.Add(new Stage { Number = _stages.Count + 1,
                Venue = ArenaMod.PlaceOf(place.Arena), Arena = place, IsNew = true, Key = key });
            _stagePicked = key;
            ApplyStages();
        }
        else if (row.Library is { } bundled)
        {
            // Saving comes before building, and a failed save skips the build. Either way fine
            // decides the place.
            bool fine = SaveChangedStage() && BuildStageChange(_main.ArtworkFolder(ProjectSlots.Arenas),
                Tried("Arena", () => Path.Combine(bundled.Folder, "parts.json")));
            PickedStage!.Arena = StagePlace.Of(ModPreview.StagePlace(fine, ArenaMod.IdFor(bundled, _main.Author)), "arenas/" + ModExport.SafeName(bundled.Name));
            ApplyStages();
        }
        else if (row.IsGame)
        {
            // The current arena's parts are saved before the stage goes back to the game's own.
            SavePartsOver(PickedStage!.Arena);
            Tried("Turning the stage back", () => RestoreArena(_project!.Folder, PickedStage!.Venue));
            PickedStage.Arena = null;
            ApplyStages();
        }
        else if (row.OriginalVenue >= 0)
        {
            SavePartsOver(PickedStage!.Arena);
            var (error, original) = await OriginalArenaAsync(_project!, row.OriginalVenue);
            // On error the stage keeps its arena; its parts were already saved.
            if (error != null) { Error = error; return; }
            PickedStage!.Arena = original;
            ApplyStages();
        }
        else if (row.Place is { } found)
        {
            // Another stage's files are never taken to pieces for one stage.
            SavePartsOver(PickedStage!.Arena);
            PickedStage!.Arena = found;
            ApplyStages();
        }
    }

    /// <summary>The stage a stage name in the command picks, if there is one.</summary>
    public bool PickStageNamed(string name)
    {
        var stage = _stages.FirstOrDefault(s =>
            s.Key.Equals(name, StringComparison.OrdinalIgnoreCase) || StageTitleOf(s).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (stage is not null) ShowStage(stage);
        return stage is not null;
    }

    /// <summary>
    /// The stage currently on show, in words.
    /// </summary>
    public string PickedStageInWords()
    {
        var stage = PickedStage;
        if (stage is null) return "";
        return $"{StageTitleOf(stage)} = {DescribeStage(stage).Name} ({DescribeStage(stage).Source})";
    }

    /// <summary>The stage's view</summary>
    public ArenaViewState StageView => _stageView ??= new ArenaViewState(_main, false, false) { KeepPicture = true };

    /// <summary>The view of whichever place is picked in the list</summary>
    public ArenaViewState StagePickView => _stagePickView ??= new ArenaViewState(_main, false, false) { KeepPicture = true };

    /// <summary>Whether a place is picked in the list, so its view takes a place on the card</summary>
    public bool HasStagePickSelected => StagePickSelected is not null;

    private void ShowStageArena(ArenaViewState view, int venue, StagePlace? place)
    {
        // Four sides unless the copy's arena.json says otherwise, as in "ring": { "sides": 6 }.
        int sides = 4;
        if (place is not null && _copies.TryGetValue(place.Mod, out var copy))
        {
            string folder = Path.Combine(copy.Folder, place.Arena);
            System.Text.Json.Nodes.JsonNode? doc = null;
            try
            {
                string meta = Path.Combine(folder, "arena.json");
                doc = File.Exists(meta) ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(meta)) : null;
            }
            catch { }
            if (doc?["ring"]?["sides"] is System.Text.Json.Nodes.JsonValue s && s.TryGetValue<int>(out int n)) sides = n;
            string file = Path.Combine(folder, "model.arena");
            // A copy with its own model is shown from it. Otherwise a game model named under "from
            // the game" gives the venue, or -1 when there is none.
            if (File.Exists(file))
            {
                view.Show(new ArenaModelItem { Folder = folder, File = file }, null, sides);
                return;
            }
            venue = doc?["from the game"]?["model"] is System.Text.Json.Nodes.JsonValue fg
                && fg.TryGetValue<string>(out string? model) ? ArenaMod.PlaceOf(model) : -1;
        }
        if (venue >= 100)
        {
            string? name = StandardArenas.NameOfPlace(venue);
            var picture = name is null ? null : StandardArenas.Model(name);
            if (picture is not null) { view.Show(picture, null, StandardArenas.Sides(name)); return; }
        }
        // A place of the game's own is shown by the game's view; anything
        // else shows nothing.
        if (venue is >= 0 and < 100) { view.ShowGame(venue); return; }
        view.Show(null, null, 4);
    }

    /// <summary>
    /// Choose one row of the picker and show its place.
    /// </summary>
    [RelayCommand] private void SelectStagePick(StagePickRow? row)
    {
        // Headings can't be chosen. The previous row is unmarked so only one is selected.
        if (row is null || row.IsHeading) return;
        if (StagePickSelected is not null) StagePickSelected.IsSelected = false;
        StagePickSelected = row;
        row.IsSelected = true;
        StagePickCaption = row.Text + " · drag to turn";
        // A library arena, then a game place, then the stage's own venue, then a copy's place.
        if (row.Library is not null) { StagePickView.ShowArena(row.Library); return; }
        if (row.OriginalVenue >= 0) { ShowStageArena(StagePickView, row.OriginalVenue, null); return; }
        if (row.IsGame && PickedStage is { } stage) { ShowStageArena(StagePickView, stage.Venue, null); return; }
        ShowStageArena(StagePickView, -1, row.Place);
    }
    [RelayCommand] private Task UseStagePick() => PickStageRow(StagePickSelected);

    public bool HasThemeScreenPicture => ThemeScreenPicture is not null;

    /// <summary>Whether the screens below are laid out the way the wide game draws them</summary>
    public bool ThemeSeeWide => MenuScreenDraw.SeeWide;
    public bool ThemeSee43 => !MenuScreenDraw.SeeWide;

    /// <summary>How many screens the copy changes, under their heading</summary>
    public string ThemeScreensTag => $"SCREENS · {ThemeScreens.Count}";

    /// <summary>The game's own look, what is laid under the ones the copy changes</summary>
    private static MenuLook OriginalLook() => MenuThemePictures.Look(new System.Text.Json.Nodes.JsonObject(),
        Array.Empty<(string, System.Text.Json.Nodes.JsonObject)>(), s => s);

    /// <summary>
    /// Every screen of the picked theme, under its own name, each one the
    /// game's layout with the copy's artwork on it.
    /// </summary>
    private void ShowMenuPreview(InstalledCopy? copy)
    {
        string key = copy is null ? "original" : ThemePictureKey(copy);
        // Nothing is rebuilt for the same theme while its screens are listed.
        if (key == _menuPreviewKey && ThemeScreens.Count > 0) return;
        _menuPreviewKey = key;
        // Which one is on is kept across copies that lay their screens out
        // the same, and falls back to the main menu otherwise.
        string picked = ThemeScreens.FirstOrDefault(t => t.IsOn)?.Key ?? "main-menu";
        ThemeScreens.Clear();
        // The GENERAL group and galleries are left out. A screen whose view can't be found or
        // drawn is skipped.
        foreach (var screen in MenuCatalogue.Screens.Where(s => s.Group != "GENERAL" && s.Key != "galleries"))
        {
            string view;
            try
            {
                view = MenuCatalogue.MainView(screen.Key);
                if (!MenuScreenDraw.Has(view)) continue;
            }
            catch { continue; }
            ThemeScreens.Add(new ThemeScreenTile { Key = screen.Key, View = view, Name = screen.Name,
                Picture = _themeScreenPictures.GetValueOrDefault(PictureKeyOf(view)) });
        }
        OnPropertyChanged(nameof(ThemeScreensTag));
        _ = DrawMenuPreviewAsync(copy, picked);
    }

    /// <summary>
    /// One screen's picture, keyed against this theme's look at whichever
    /// shape it is being seen in.
    /// </summary>
    private string PictureKeyOf(string view) => $"{_menuPreviewKey}|{MenuScreenDraw.SeeWide}|{view}";

    private async Task DrawMenuPreviewAsync(InstalledCopy? copy, string picked)
    {
        // Each draw takes a new number. An older draw stops once a newer one has started, so only
        // the latest fills the tiles.
        int mine = ++_menuDrawing;
        // The theme's whole look once up front; each screen after that is
        // the look drawn under its own controls, off the interface thread,
        // held by where it draws so coming back to one is free.
        _menuPreviewLook = copy is null ? Task.FromResult(OriginalLook())
            : Task.Run(() => CopyLook(copy) ?? OriginalLook());
        await _menuPreviewLook;
        if (mine != _menuDrawing) return;
        await PickThemeScreen(ThemeScreens.FirstOrDefault(t => t.Key == picked) ?? ThemeScreens.FirstOrDefault());
        foreach (var tile in ThemeScreens.ToList())
        {
            if (mine != _menuDrawing) return;
            var tileReference = tile;
            var picture = await DrawScreenAsync(tile.View);
            // A failed draw keeps the tile's old picture.
            tileReference.Picture = picture ?? tile.Picture;
        }
    }

    /// <summary>
    /// One screen, drawn under the copy's own look - or picked back out of
    /// the ones already drawn.
    /// </summary>
    private async Task<Bitmap?> DrawScreenAsync(string view)
    {
        string key = PictureKeyOf(view);
        // A key such as "original|True|view" holds one screen per theme and shape.
        if (_themeScreenPictures.TryGetValue(key, out var held)) return held;
        var look = await _menuPreviewLook!;
        Bitmap? picture = null;
        try { picture = await _main.MenuLookScreenAsync(look, view, MenuScreenDraw.SeeWide); }
        catch { }
        // A failed draw is not held, so it is tried again next time.
        if (picture is not null) _themeScreenPictures[key] = picture;
        return picture;
    }
    /// <summary>
    /// Pick one screen out of the theme's to be looked at. The drawing of it
    /// happens away from the interface thread, so this checks which one is
    /// on once more before it lets the drawing through.
    /// </summary>
    [RelayCommand]
    private async Task PickThemeScreen(ThemeScreenTile? tile)
    {
        if (tile is null) return;
        foreach (var row in ThemeScreens) row.IsOn = ReferenceEquals(row, tile);
        ThemeScreenName = tile.Name;
        // The third of twelve screens reads "3 of 12".
        ThemeScreenPlace = $"{ThemeScreens.IndexOf(tile) + 1} of {ThemeScreens.Count}";
        if (tile.Picture is not null) ThemeScreenPicture = tile.Picture;
        var drawn = await DrawScreenAsync(tile.View);
        // The picture is only taken if the tile is still on after the wait.
        if (drawn is not null && tile.IsOn) { tile.Picture = drawn; ThemeScreenPicture = drawn; }
    }

    /// <summary>One screen along, back through the screens it changes</summary>
    [RelayCommand] private Task PreviousThemeScreen() => StepThemeScreen(-1);

    /// <summary>One screen along, on through the screens it changes</summary>
    [RelayCommand] private Task NextThemeScreen() => StepThemeScreen(1);

    private Task StepThemeScreen(int by)
    {
        if (ThemeScreens.Count == 0) return Task.CompletedTask;
        int at = ThemeScreens.IndexOf(ThemeScreens.FirstOrDefault(t => t.IsOn) ?? ThemeScreens[0]);
        // Adding Count keeps the remainder positive, so -1 from the first screen gives the last.
        return PickThemeScreen(ThemeScreens[(at + by + ThemeScreens.Count) % ThemeScreens.Count]);
    }

    /// <summary>Lay every screen out the way the wide game would draw it</summary>
    [RelayCommand] private void SeeThemeWide() => SeeThemeShape(true);

    /// <summary>Lay every screen out the way 4:3 draws it</summary>
    [RelayCommand] private void SeeTheme43() => SeeThemeShape(false);

    /// <summary>
    /// Set how the screens are laid out, and lay them out that way once
    /// more. A shape already drawn is picked back out of the ones already
    /// drawn instead of drawn again.
    /// </summary>
    private void SeeThemeShape(bool wide)
    {
        // The same shape draws nothing again.
        if (MenuScreenDraw.SeeWide == wide) return;
        MenuScreenDraw.SeeWide = wide;
        OnPropertyChanged(nameof(ThemeSeeWide));
        OnPropertyChanged(nameof(ThemeSee43));
        string picked = ThemeScreens.FirstOrDefault(t => t.IsOn)?.Key ?? "main-menu";
        foreach (var tile in ThemeScreens)
            tile.Picture = _themeScreenPictures.GetValueOrDefault(PictureKeyOf(tile.View)) ?? tile.Picture;
        _ = RedrawMenuPreviewAsync(picked);
    }

    private async Task RedrawMenuPreviewAsync(string picked)
    {
        // A new number stops any draw still under way.
        int mine = ++_menuDrawing;
        await PickThemeScreen(ThemeScreens.FirstOrDefault(t => t.Key == picked));
        foreach (var tile in ThemeScreens.ToList())
        {
            if (mine != _menuDrawing) return;
            var tileReference = tile;
            var picture = await DrawScreenAsync(tile.View);
            tileReference.Picture = picture ?? tile.Picture;
        }
    }

    public bool HasThemeVideo => ThemeVideo is not null;
    public bool NoThemeVideo => ThemeVideo is null;
}
