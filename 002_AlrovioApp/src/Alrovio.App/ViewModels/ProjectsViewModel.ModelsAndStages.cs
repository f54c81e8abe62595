/*
 * Works out which model a roster slot or pick row should show and feeds it to a ModelTurntable,
 * and builds the stages tab. A model comes from the mod's own model file first, then from the
 * from-the-game attire its attire.json names, and last from the game attire at the slot's
 * position. ReadStages fills _stages with the game venues, then the recomp venues, then new
 * places, and calls ShowStageRows. ShowStageRows filters them by the search text, sorts them into
 * the changed, new and unchanged lists, and words each one through DescribeStage.
 * OriginalArenaAsync gives an original stage its own entry in a project, reusing an earlier copy
 * when that copy's folder still exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Input;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>the "SEE THE PROJECT" page. It shows both: the parts that changed — w…</summary>
public partial class ProjectsViewModel : ObservableObject
{
    /// <summary>
    /// Built on first use and then kept, so every pick shows on the same turntable.
    /// </summary>
    public ModelTurntable PickTable => _pickTable ??= new ModelTurntable(_main) { KeepPicture = true };
    public bool HasPickSelected => PickSelected != null;

    /// <summary>Finds the block a from-the-game model is made from — reads its attire.j…</summary>
    (string Wrestler, int Attire)? OriginalOf(SlotPlace place)
    {
        // Game places, mods that aren't originals and mods with no copy in the project all give
        // null.
        if (place.IsGame || !IsOriginal(place.Mod) || !_copies.TryGetValue(place.Mod, out var copy)) return null;
        try
        {
            // The first folder whose attire.json names a known game wrestler decides the result.
            // Folders without the file are skipped.
            foreach (var folder in FoldersOf(copy, place))
            {
                var path = System.IO.Path.Combine(folder, "attire.json");
                if (!System.IO.File.Exists(path)) continue;
                var model = GamePick.FromJson(JsonNode.Parse(System.IO.File.ReadAllText(path))?["model"]);
                if (model != null && GameWrestler(model.Wrestler) is { } g) return (g.Short, model.Attire);
            }
        }
        catch { }
        // Reached when no folder matched. An error reading or parsing any attire.json also ends
        // the whole search here, not just that folder.
        return null;
    }

    /// <summary>
    /// One cached turntable per card index, made the same way as PickTable.
    /// </summary>
    ModelTurntable CardTable(int index) => _cardTables[index] ??= new ModelTurntable(_main) { KeepPicture = true };

    /// <summary>The original venue a from-the-game stage copy was made from, or -1.</summary>
    int OriginalVenueOf(StagePlace place)
    {
        // -1 means not an original copy, or not in the project, or no readable "from the game"
        // model in its arena.json.
        if (!IsOriginal(place.Mod) || !_copies.TryGetValue(place.Mod, out var copy)) return -1;
        try
        {
            var path = System.IO.Path.Combine(copy.Folder, place.Arena, "arena.json");
            if (System.IO.File.Exists(path) && JsonNode.Parse(System.IO.File.ReadAllText(path))?["from the game"]?["model"]
                is JsonValue v && v.TryGetValue<string>(out var model))
                return ArenaMod.PlaceOf(model);
        }
        catch { }
        return -1;
    }

    /// <summary>The wrestlers of the game, each expanding to his attires, up to three.</summary>
    void AddOriginalGroup(Slot slot, List<SlotPlace> here)
    {
        // Each wrestler row is followed by its attire rows, which start hidden and hang under that
        // wrestler through Parent and Attires.
        var attires = new List<AttirePickRow>();
        foreach (var (short_, _, _, _, recomp) in _game)
        {
            // The slot's own wrestler is left out unless the slot is new.
            if (slot != null && !slot.IsNew && slot.Short.Equals(short_, StringComparison.OrdinalIgnoreCase)) continue;
            // Probes attires 1 to 3 and keeps those that exist. If only 1 and 3 exist, avail has
            // two entries and the line reads "2 attires".
            var avail = Enumerable.Range(1, 3).Select(n => (n, a: GameAttireOf(short_, n))).Where(x => x.a != null).ToList();
            if (avail.Count == 0) continue;
            var name = short_.ToUpperInvariant();
            var wrestler = new AttirePickRow { IsWrestler = true, Text = name,
                Line = (recomp ? "RECOMP · " : "") + (avail.Count == 1 ? "1 attire" : $"{avail.Count} attires") };
            attires.Add(wrestler);
            foreach (var (attire, a) in avail)
            {
                var place = OriginalPlace(short_, attire);
                // Marks an attire that already sits in this slot's places as "here now".
                bool isHere = here.Contains(place);
                var row = new AttirePickRow
                {
                    IsAttire = true, Parent = wrestler, IsShown = false,
                    Text = name, Line = $"attire {attire} of {name}", Attire = attire,
                    Game = a, GameShort = short_, IsHere = isHere, Right = isHere ? "here now" : "",
                };
                // Not awaited, so the row shows at once and its icon arrives later.
                _ = SetThumbAsync(row, a);
                wrestler.Attires.Add(row);
                attires.Add(row);
            }
        }
        // The ORIGINAL heading is added only when at least one wrestler had an attire.
        if (attires.Count == 0) return;
        PickRows.Add(new AttirePickRow { IsHeading = true, Text = "ORIGINAL" });
        foreach (var a in attires) PickRows.Add(a);
    }

    async Task SetThumbAsync(AttirePickRow row, Alrovio.Core.MoveFormat.GameAttire a)
    {
        // A failed load leaves Thumb as it was.
        try { row.Thumb = await _main.GamePictureAsync(Alrovio.Core.MoveFormat.SelectPictureKind.Icon, a); }
        catch { }
    }

    async Task SetCardIconAsync(AttireCardRow card, Alrovio.Core.MoveFormat.GameAttire a)
    {
        try { card.Picture = await _main.GamePictureAsync(Alrovio.Core.MoveFormat.SelectPictureKind.Icon, a); }
        catch { }
    }

    /// <summary>Shows whichever model a slot holds — modded or original — and names the…</summary>
    async Task ShowModelAsync(ModelTurntable table, Slot slot, SlotPlace place, int index, string caption)
    {
        // At most one of model and game ends up driving the turntable, and model wins when both
        // are set.
        Alrovio.Core.MoveFormat.GameAttire game = null;
        ModelItem model = null;
        if (place.IsGame)
            game = GameAttireOf(slot.Short, place.Game);
        else if (_copies.TryGetValue(place.Mod, out var modCopy))
        {
            // A modded attire carries its own model — the same one the roster library uses.
            foreach (var dir in FoldersOf(modCopy, place))
            {
                // Within a folder, model.wrs is preferred to .glb and then .gltf. The first folder
                // with any of them wins.
                var file = new[] { "model.wrs", "model.glb", "model.gltf" }
                    .Select(n => System.IO.Path.Combine(dir, n)).FirstOrDefault(System.IO.File.Exists);
                if (file != null) { model = new ModelItem { Folder = dir, File = file }; break; }
            }
            // No model of its own — but a block built from a from-the-game one is made f…
            if (model == null)
                foreach (var dir in FoldersOf(modCopy, place))
                {
                    try
                    {
                        var path = System.IO.Path.Combine(dir, "attire.json");
                        if (!System.IO.File.Exists(path)) continue;
                        var node = JsonNode.Parse(System.IO.File.ReadAllText(path))?["model"];
                        if (node?["game wrestler"] is JsonValue g && g.TryGetValue<string>(out var gw)
                            && GameWrestler(gw) is { } gm)
                        {
                            // A missing or non-integer "attire" falls back to attire 1.
                            var attire = (node["attire"] as JsonValue)?.TryGetValue<int>(out var a) == true ? a : 1;
                            game = GameAttireOf(gm.Short, attire);
                            break;
                        }
                    }
                    catch { }
                }
            // Still nothing — the stage and the attire number it was made from, which is…
            if (model == null && game == null && !slot.IsNew && index >= 0 && index < slot.Count)
                game = GameAttireOf(slot.Short, index + 1);
        }
        // The show starts before the caption is set. The caption is written again after the await,
        // so it ends up as this caption once showing finishes.
        var show = model != null ? table.ShowAsync(model, "No model")
             : game != null ? table.ShowGameAsync(game) : table.ShowAsync(null, "No model");
        table.Caption = caption;
        await show;
        table.Caption = caption;
    }

    [RelayCommand]
    void SelectPick(AttirePickRow row)
    {
        if (row == null || row.IsHeading) return;
        // When whole-wrestler picking is off, clicking a wrestler picks it straight away instead
        // of selecting it.
        if (row.IsWrestler && !_pickWhole) { _ = Pick(row); return; }
        if (PickSelected != null) PickSelected.IsSelected = false;
        PickSelected = row;
        row.IsSelected = true;
        // A wrestler row previews its first attire, and one with no attires shows "No model".
        var shown = row.IsWrestler ? row.Attires.FirstOrDefault() : row;
        if (shown == null) { _ = PickTable.ShowAsync(null, "No model"); return; }
        var library = shown.Library;
        // Attire numbers are 1-based, so attire 2 maps to library.Attires[1]. Out-of-range numbers
        // fall through to the game or place branches.
        if (library != null && shown.Attire > 0 && shown.Attire <= library.Attires.Count)
        {
            var caption = $"{shown.Text} · Attire {shown.Attire} · drag to turn";
            var show = PickTable.ShowKeyAsync(library.Attires[shown.Attire - 1].Model, "No model");
            PickTable.Caption = caption;
            // Puts the caption back once the show ends, running on the UI synchronisation context.
            show.ContinueWith(_ => PickTable.Caption = caption, TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }
        if (shown.Game is { } game)
        {
            var caption = $"{shown.Text} · Attire {shown.Attire} · drag to turn";
            var show = PickTable.ShowGameAsync(game);
            PickTable.Caption = caption;
            show.ContinueWith(_ => PickTable.Caption = caption, TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }
        if (shown.Place is { } place)
        {
            // An empty-key slot is used when picking for a new slot or when nothing is picked.
            var slot = !_pickNewSlot ? Picked ?? new Slot { Key = "" } : new Slot { Key = "" };
            int attire = place.IsGame ? place.Game : place.Attire;
            // Game places pass Game - 1 so the position fallback in ShowModelAsync can apply. Mod
            // places pass -1, which turns it off.
            _ = ShowModelAsync(PickTable, slot, place, place.IsGame ? place.Game - 1 : -1, $"{shown.Text} · Attire {attire} · drag to turn");
        }
    }

    [RelayCommand] Task UsePick() => Pick(PickSelected);

    void ReadStages()
    {
        // Rebuilt from scratch, so stage numbers follow the current venue order.
        _stages.Clear();
        // Game arenas come first, then the recomp ones. Stage numbers count from 1 in this order.
        var venues = GameArenas.PlaceOrder.Concat(StandardArenas.Names().Select(StandardArenas.Place)).ToList();
        for (int i = 0; i < venues.Count; i++)
        {
            var name = ArenaMod.PlaceName(venues[i]);
            // A venue with no entry in the list gets the default tuple, so its Arena is null and
            // the stage counts as unchanged.
            var placed = _list.Stages.FirstOrDefault(s => ArenaMod.PlaceOf(s.Item1) == venues[i]);
            _stages.Add(new Stage { Key = name.ToUpperInvariant(), Name = name.ToUpperInvariant(), Venue = venues[i], Number = i + 1, Arena = placed.Item2 });
        }
        for (int i = 0; i < _list.NewPlaces.Count; i++)
            _stages.Add(new Stage { Key = $"new:{i}", Number = venues.Count + i + 1, Arena = _list.NewPlaces[i] });
        ShowStageRows();
    }

    /// <summary>"NEW STAGE" for a new stage, otherwise the stage's own name.</summary>
    string StageTitleOf(Stage s) => s.IsNew ? "NEW STAGE" : s.Name.ToUpperInvariant();

    /// <summary>Word the stage's picture source and where the file came from; it is rea…</summary>
    (string Name, string Source, bool Modded) DescribeStage(Stage s)
    {
        var place = s.Arena;
        // Venue numbers of 100 and above are recomp stages.
        if (place == null) return (s.Name, s.Venue >= 100 ? "RECOMP" : "ORIGINAL", false);
        var fileName = System.IO.Path.GetFileName(place.Arena.TrimEnd('/')).ToUpperInvariant();
        // The place is known by its own name — a re-labelled copy of the Rising Stadium…
        if (OriginalVenueOf(place) is var venue && venue >= 0)
            return (ArenaMod.PlaceName(venue).ToUpperInvariant(), venue >= 100 ? "RECOMP" : "ORIGINAL", false);
        // A place whose mod has no copy here is named by its folder's file name.
        if (!_copies.TryGetValue(place.Mod, out var copy)) return (fileName, "NOT IN THE PROJECT", false);
        // A stage counts as custom when its mod id matches an entry in the user's arena library.
        bool custom = ArenaLibrary.List(_main.Home).Any(a => place.Mod.Equals(ArenaMod.IdOf(a), StringComparison.OrdinalIgnoreCase));
        return (ArenaMod.NameIn(copy.Folder, place.Arena).ToUpperInvariant(),
                custom ? "CUSTOM" : "IN THIS PROJECT", custom);
    }

    void ShowStageRows()
    {
        var find = StageSearch.Trim();
        // An empty search keeps every stage. Otherwise it matches the title or the described name,
        // ignoring case.
        bool Fits(Stage s) => find.Length == 0
            || StageTitleOf(s).Contains(find, StringComparison.OrdinalIgnoreCase)
            || (DescribeStage(s).Name ?? "").Contains(find, StringComparison.OrdinalIgnoreCase);
        StageChanged.Clear();
        StageNew.Clear();
        StageUnchanged.Clear();
        foreach (var s in _stages.Where(Fits))
            (s.IsNew ? StageNew : s.Arena != null ? StageChanged : StageUnchanged).Add(StageRow(s));
        StageTiles.Clear();
        foreach (var s in _stages.Where(Fits)) StageTiles.Add(StageRow(s));
        // A trailing add tile. PickStage turns a click on it into a new place.
        StageTiles.Add(new SlotListRow { Key = "", Title = "", Line = "", Right = "", IsAdd = true });
        // Headings and counts ignore the search, so they show totals rather than matches.
        var real = _stages.Where(s => !s.IsNew).ToList();
        StageChangedHeading = $"CHANGED · {real.Count(s => s.Arena != null)}";
        StageNewHeading = $"NEW STAGES · {_stages.Count(s => s.IsNew)}";
        StageUnchangedHeading = $"ORIGINAL, UNCHANGED · {real.Count(s => s.Arena == null)}";
        StagesCount = $"{real.Count(s => s.Arena != null)} changed · {_stages.Count(s => s.IsNew)} new";
        // Keeps the stage picked before if it still exists, else the first changed stage, else the
        // first stage.
        ShowStage(_stages.FirstOrDefault(s => s.Key == _stagePicked)
                  ?? _stages.FirstOrDefault(s => s.Arena != null) ?? _stages.FirstOrDefault());
    }

    SlotListRow StageRow(Stage s)
    {
        var row = new SlotListRow
        {
            Key = s.Key, Title = StageTitleOf(s), IsNew = s.IsNew,
            Right = s.IsNew ? "" : $"STAGE {s.Number}",
            Number = $"Stage {s.Number}",
            IsChanged = !s.IsNew && s.Arena != null,
            Name = DescribeStage(s).Name is { Length: > 0 } stageName ? stageName : StageTitleOf(s),
            Line = s.Arena != null ? DescribeStage(s).Name : DescribeStage(s).Source.ToLowerInvariant(),
        };
        // The icon loads in the background and is set on the row when it arrives.
        _ = LoadStagePictureAsync(s.Venue, s.Arena, true, b => row.Icon = b);
        return row;
    }

    [RelayCommand]
    void PickStage(SlotListRow row)
    {
        // The add tile is checked before the null test, so it never looks up a stage.
        if (row != null && row.IsAdd) { NewPlaceCommand.Execute(null); return; }
        if (row == null) return;
        var stage = _stages.FirstOrDefault(s => s.Key == row.Key);
        if (stage != null) ShowStage(stage);
    }

    /// <summary>A stage that keeps its own catalogue entry — a ring or music cue was pu…</summary>
    async Task<(string Error, StagePlace Place)> OriginalArenaAsync(GameProject project, int venue)
    {
        var place = OriginalStagePlace(venue);
        // An earlier copy is reused only while its arena folder still exists on disk. It is just
        // switched back on.
        if (ProjectSaver.Copies(project).FirstOrDefault(c => c.Id.Equals(place.Mod, StringComparison.OrdinalIgnoreCase)) is { } earlier
            && Directory.Exists(System.IO.Path.Combine(earlier.Folder, place.Arena)))
        {
            ProjectSaver.TurnOnCopy(project, earlier);
            return (null, place);
        }
        var name = $"ORIGINAL {ArenaMod.PlaceName(venue).ToUpperInvariant()}";
        try
        {
            // Game venues (below 100) are built through ArenaMod.Mod with every part keyed to the
            // game's own. Recomp venues get a hand-built arena.json.
            if (venue < 100)
            {
                var key = ArenaParts.GameKey(venue);
                var item = new ArenaItem
                {
                    Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "alrovio-original", "none"),
                    Name = ArenaMod.PlaceName(venue).ToUpperInvariant(),
                    Parts = ArenaParts.Empty with { Model = key, Picture = key, Thumbnail = key, NameStrip = key, Sounds = key, FlyIn = key },
                    Source = "", Saved = DateTime.Now,
                };
                var flyIns = await _main.LoadGameFlyInsAsync();
                var slot = ProjectSaver.PlanFor(name, project, place.Mod, null);
                // The model is the game's own, so a shared copy is added once and a new sl…
                using var built = ArenaMod.Mod(_main.Home, flyIns, item, place.Mod, _main.Author, "1", null);
                // The mod is renamed so its name carries the ORIGINAL prefix.
                built.ModJson["name"] = name;
                return ProjectSaver.SaveFiles(slot, built.ModJson, built.Files, name) is { } error ? (error, null) : (null, place);
            }
            // The throw is caught below and comes back as the error text.
            var game = StandardArenas.NameOfPlace(venue) ?? throw new InvalidOperationException("That arena isn't in the recomp.");
            // BUILD THE ARENA.JSON FROM THE GAME'S OWN SLOT.
            var standard = new JsonObject { ["name"] = game, ["from the game"] = new JsonObject { ["model"] = game, ["picture"] = game, ["thumbnail"] = game, ["name"] = game } };
            try
            {
                var folder = StandardArenas.Folder(game);
                var node = folder != null && System.IO.File.Exists(System.IO.Path.Combine(folder, "arena.json"))
                    ? JsonNode.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "arena.json")))
                    : null;
                // Ring, sounds and fly-in are deep-cloned from the recomp arena's own arena.json
                // when it can be read. A read failure just leaves them out.
                foreach (var key in new[] { "ring", "sounds", "fly-in" })
                    if (node?[key] is { } part) standard[key] = part.DeepClone();
            }
            catch { }
            // The six-sided ring is read from the six-sided copy; otherwise a class four…
            if (standard["ring"] == null && StandardArenas.Sides(game) == 6) standard["ring"] = ArenaMod.SixSidedRing();
            // The temporary folder holds arena.json only until SaveFiles has run. The finally
            // deletes it either way.
            var temp = OriginalTemp();
            try
            {
                var path = System.IO.Path.Combine(temp, "arena.json");
                System.IO.File.WriteAllText(path, standard.ToJsonString(OriginalIndented) + "\n");
                var node = new JsonObject { ["name"] = name, ["id"] = place.Mod, ["category"] = "Arenas", ["author"] = _main.Author, ["version"] = "1", ["description"] = "" };
                node["new"] = new JsonObject { ["arenas"] = new JsonArray(place.Arena) };
                // The mod declares one new arena, whose arena.json is taken from the temporary
                // file.
                return ProjectSaver.SaveFiles(ProjectSaver.PlanFor(name, project, place.Mod, null), node, [(place.Arena + "/arena.json", path)], name) is { } error ? (error, null) : (null, place);
            }
            finally { try { Directory.Delete(temp, true); } catch { } }
        }
        catch (Exception error) { return (error.Message, null); }
    }

    /// <summary>Opens the roster tab.</summary>
    [RelayCommand] void ShowRoster() => Tab = "ROSTER";

    /// <summary>Opens the stages tab.</summary>
    [RelayCommand] void ShowStages() => Tab = "STAGES";

    /// <summary>The tabs that carry changes the saved form doesn't know — the roster a…</summary>
    public bool IsRoster => Tab == "ROSTER";
    public bool IsStages => Tab == "STAGES";

    /// <summary>
    /// An empty StageTitle means no stage is shown.
    /// </summary>
    public bool HasStage => StageTitle.Length > 0;

    /// <summary>Shows or hides the stages that no mod has touched — every original sta…</summary>
    [RelayCommand] void ToggleStageUnchanged() => StageUnchangedOpen = !StageUnchangedOpen;
}
