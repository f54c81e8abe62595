/*
 * Keeps the project's saved fighter order, stage order and starter picks in step with the game,
 * and shows them as tiles. KeepOrders rebases saved orders against the new-slot and new-place
 * lists that NoteNewAsRead recorded. FillOrder turns the ordered slots and stages into tiles and
 * loads their icons into a shared cache. Moves, starter picks and resets write to _list, then
 * SaveOrder saves, rereads and reshows. The rest builds ids and folders for original projects, and
 * OriginalAttireAsync either turns on an installed copy or writes one attire of the game's roster
 * to a temporary folder and saves it as a project.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Alrovio.Core;
using Alrovio.Core.MoveFormat;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class ProjectsViewModel : ObservableObject
{
    /// <summary>
    /// Carries the saved orders over to the lists as they are now: new slots and places
    /// follow their renumbering, names the game no longer has drop out, anything missing
    /// goes at the end, and an order that comes out as the game's own is cleared.
    /// </summary>
    private void KeepOrders()
    {
        // Without a linked game roster there are no names to check entries against, so saved
        // orders are left untouched.
        if (_game.Count == 0)
            return;

        List<OrderEntry> fighters = _list.FighterOrder;
        if (fighters != null)
        {
            // IndexMap relates positions in the new-slot list as it was at the last NoteNewAsRead
            // to positions now. A negative result drops the entry. For example, if map(1) gives 0,
            // then Added(2) becomes Added(1).
            Func<int, int> map = IndexMap(_newSlotsAtRead, _list.NewSlots);
            List<OrderEntry> kept = fighters
                .Select(e =>
                {
                    if (!e.IsNew)
                        return e;
                    int at = map(e.New - 1);
                    return at < 0 ? null : OrderEntry.Added(at + 1);
                })
                .OfType<OrderEntry>()
                .ToList();
            List<string> names = _game.Select(g => g.Item1.ToUpperInvariant()).ToList();

            List<OrderEntry> all = new();
            foreach (OrderEntry e in kept)
            {
                OrderEntry entry;
                if (!e.IsNew)
                {
                    // A saved name matches either of the game's two names, ignoring case, and is
                    // rewritten as the first name in upper case, the form used in names. When
                    // nothing matches, FirstOrDefault gives a default tuple with a null Item1.
                    string name = _game.FirstOrDefault(g =>
                        g.Item1.Equals(e.Name, StringComparison.OrdinalIgnoreCase) ||
                        g.Item2.Equals(e.Name, StringComparison.OrdinalIgnoreCase)).Item1;
                    entry = name != null ? OrderEntry.Named(name.ToUpperInvariant()) : null;
                }
                else
                {
                    // An added slot number past the current count is discarded even after
                    // renumbering.
                    entry = e.New <= _list.NewSlots.Count ? e : null;
                }
                // Contains keeps only the first occurrence, so two saved entries that end up as
                // the same name or slot count once.
                if (entry != null && !all.Contains(entry))
                    all.Add(entry);
            }

            // The standard order is every game name in roster order, followed by Added(1) through
            // Added(count). Whatever the saved order lacks is appended in that order. A result
            // identical to the standard is stored as null, so the project records no change.
            List<OrderEntry> standard = names.Select(OrderEntry.Named)
                .Concat(Enumerable.Range(1, _list.NewSlots.Count).Select(OrderEntry.Added))
                .ToList();
            all.AddRange(standard.Where(e => !all.Contains(e)));
            _list.FighterOrder = all.SequenceEqual(standard) ? null : all;
        }

        List<OrderEntry> stages = _list.StageOrder;
        if (stages != null)
        {
            Func<int, int> map = IndexMap(_newPlacesAtRead, _list.NewPlaces);
            // Stage names are the game's places followed by the standard arenas' places, each
            // turned into its upper-case place name. Saved names are matched case-insensitively
            // against this list and rebuilt from it.
            List<string> names = GameArenas.PlaceOrder
                .Concat(StandardArenas.Names().Select(StandardArenas.Place))
                .Select(v => ArenaMod.PlaceName(v).ToUpperInvariant())
                .ToList();

            List<OrderEntry> all = new();
            foreach (OrderEntry e in stages)
            {
                OrderEntry entry;
                if (!e.IsNew)
                {
                    string name = names.FirstOrDefault(n => n.Equals(e.Name, StringComparison.OrdinalIgnoreCase));
                    entry = name != null ? OrderEntry.Named(name) : null;
                }
                else
                {
                    // Unlike fighter entries, added places are only renumbered through the map;
                    // there is no separate check against the count.
                    int at = map(e.New - 1);
                    entry = at >= 0 ? OrderEntry.Added(at + 1) : null;
                }
                if (entry != null && !all.Contains(entry))
                    all.Add(entry);
            }

            List<OrderEntry> standard = names.Select(OrderEntry.Named)
                .Concat(Enumerable.Range(1, _list.NewPlaces.Count).Select(OrderEntry.Added))
                .ToList();
            all.AddRange(standard.Where(e => !all.Contains(e)));
            _list.StageOrder = all.SequenceEqual(standard) ? null : all;
        }

        if (_list.FighterStarts != null)
        {
            // The starters are recomputed from the current lists and cleared when they equal
            // GameStarters.
            List<string> starts = Starters();
            _list.FighterStarts = starts.SequenceEqual(GameStarters) ? null : starts;
        }
    }

    private void NoteNewAsRead()
    {
        // ToList takes copies, so later changes to NewSlots and NewPlaces leave this snapshot as
        // it was; KeepOrders compares against it.
        _newSlotsAtRead = _list.NewSlots.ToList();
        _newPlacesAtRead = _list.NewPlaces.ToList();
    }

    private void FillOrder()
    {
        List<Slot> slots = FighterOrdered();
        List<string> starters = Starters();

        List<OrderTile> fighterTiles = new();
        foreach (Slot slot in slots)
        {
            // The icon cache key combines the slot key with its first place, so changing the first
            // place loads a new icon instead of the cached one.
            string key = slot.Key + "|" + slot.Places.FirstOrDefault()?.ToString();
            // Starter is the 1-based position in the starter list. It is 0 for new slots, and also
            // for fighters not among the starters, since IndexOf then gives -1.
            OrderTile tile = new()
            {
                Key = slot.Key,
                Name = slot.IsNew ? "NEW SLOT" : FighterName(slot),
                Icon = _orderIcons.GetValueOrDefault(key),
                Starter = slot.IsNew ? 0 : starters.IndexOf(FighterName(slot)) + 1,
            };
            if (!_orderIcons.ContainsKey(key) && slot.Places.Count > 0)
            {
                // The callback fills both the cache and the tile it captured, so a load that
                // finishes later still updates that tile. It then refreshes the starter options'
                // icons.
                LoadPictureAsync(slot, slot.Places[0], true, bitmap =>
                {
                    _orderIcons[key] = bitmap;
                    tile.Icon = bitmap;
                    UpdateStarterIcons();
                }, 0);
            }
            fighterTiles.Add(tile);
        }
        Replace(FighterOrderTiles, fighterTiles);

        List<OrderTile> stageTiles = new();
        foreach (Stage stage in StageOrdered())
        {
            // Stage icons are keyed by stage key, venue and arena together; a null arena leaves
            // the last part empty.
            string key = "stage|" + stage.Key + "|" + stage.Venue.ToString() + "|" + stage.Arena?.ToString();
            // The described name is used when it is not empty, otherwise the stage title.
            string described = DescribeStage(stage).Item1;
            OrderTile tile = new()
            {
                Key = stage.Key,
                Name = !string.IsNullOrEmpty(described) ? described : StageTitleOf(stage),
                Icon = _orderIcons.GetValueOrDefault(key),
            };
            if (!_orderIcons.ContainsKey(key))
            {
                LoadStagePictureAsync(stage.Venue, stage.Arena, true, bitmap =>
                {
                    _orderIcons[key] = bitmap;
                    tile.Icon = bitmap;
                });
            }
            stageTiles.Add(tile);
        }
        Replace(StageOrderTiles, stageTiles);

        FighterOrderChanged = _list.FighterOrder != null || _list.FighterStarts != null;
        StageOrderChanged = _list.StageOrder != null;
        OrderCount = FighterOrderChanged || StageOrderChanged ? "changed" : "original";
        ShowStarters(starters);
    }

    private static void Replace(ObservableCollection<OrderTile> into, List<OrderTile> tiles)
    {
        // Clearing and refilling keeps the same collection instance that the view is bound to.
        into.Clear();
        foreach (OrderTile tile in tiles)
            into.Add(tile);
    }

    private void ShowStarters(List<string> starters)
    {
        List<string> names = StarterNames();
        // Options and the four picks are rebuilt only when the list of names changes; otherwise
        // the existing pick objects and their options stay in place.
        if (!_starterOptions.Select(o => o.Name).SequenceEqual(names))
        {
            _starterOptions = names.Select(n => new StarterOption { Name = n }).ToList();
            StarterPicks.Clear();
            for (int i = 0; i < 4; i++)
            {
                StarterPicks.Add(new StarterPick
                {
                    Number = i + 1,
                    Options = _starterOptions,
                    Picked = (pick, option) => SetStarter(pick.Number, option.Name),
                });
            }
        }

        // starters is indexed by pick position, so it must hold at least as many entries as
        // StarterPicks, which is four. A name absent from the options leaves the pick with no
        // selection. Quiet is raised only around the assignment of Selected.
        for (int i = 0; i < StarterPicks.Count; i++)
        {
            StarterPick pick = StarterPicks[i];
            pick.Quiet = true;
            pick.Selected = _starterOptions.FirstOrDefault(o => o.Name == starters[i]);
            pick.Quiet = false;
        }
        UpdateStarterIcons();
    }

    private void UpdateStarterIcons()
    {
        foreach (StarterOption option in _starterOptions)
        {
            // Tiles whose key starts with "new:" are skipped. An option keeps its current icon
            // when the matching tile has none yet.
            OrderTile tile = FighterOrderTiles.FirstOrDefault(t => t.Name == option.Name && !t.Key.StartsWith("new:"));
            if (tile?.Icon is { } icon)
                option.Icon = icon;
        }
    }

    public void MoveFighter(int from, int to)
    {
        List<Slot> slots = FighterOrdered();
        // Both indexes refer to the displayed order; indexes that are out of range or equal change
        // nothing.
        if (from < 0 || from >= slots.Count || to < 0 || to >= slots.Count || from == to)
            return;
        Slot moved = slots[from];
        slots.RemoveAt(from);
        // to is an index into the list after removal: moving from 0 to 2 in A,B,C,D gives B,C,A,D.
        slots.Insert(to, moved);
        // The whole order is stored, not just the move. KeepOrders later clears it if it comes out
        // equal to the standard.
        _list.FighterOrder = slots.Select(EntryOf).ToList();
        SaveOrder();
    }

    public void MoveStagePlace(int from, int to)
    {
        List<Stage> stages = StageOrdered();
        if (from < 0 || from >= stages.Count || to < 0 || to >= stages.Count || from == to)
            return;
        Stage moved = stages[from];
        stages.RemoveAt(from);
        stages.Insert(to, moved);
        _list.StageOrder = stages.Select(EntryOf).ToList();
        SaveOrder();
    }

    public void SetStarter(int number, string name)
    {
        List<string> starts = Starters();
        int at = number - 1;
        // number is 1-based, so only 1 to 4 are accepted, and starts is expected to hold four
        // names.
        if (at < 0 || at >= 4 || starts[at] == name)
            return;
        // If the name is already a starter elsewhere, the two places swap. With A,B,C,D,
        // SetStarter(1, "C") gives C,B,A,D, so no name appears twice.
        int was = starts.IndexOf(name);
        if (was >= 0)
            starts[was] = starts[at];
        starts[at] = name;
        _list.FighterStarts = starts;
        SaveOrder();
    }

    [RelayCommand]
    private void ResetFighterOrder()
    {
        // Resetting the fighter order also drops the starter picks, since FillOrder counts both as
        // a fighter order change.
        _list.FighterOrder = null;
        _list.FighterStarts = null;
        SaveOrder();
    }

    [RelayCommand]
    private void ResetStageOrder()
    {
        _list.StageOrder = null;
        SaveOrder();
    }

    private void SaveOrder()
    {
        // The project is read back after saving, so the tiles are rebuilt from what was saved
        // rather than from the edited lists.
        Save();
        ReadProject();
        ShowSlots();
    }

    public string FighterOrderInWords() => string.Join(", ", FighterOrderTiles.Select(t => t.Name));

    public string StageOrderInWords() => string.Join(", ", StageOrderTiles.Select(t => t.Name));

    /// <summary>
    /// A null id is not an original, and the prefix check ignores case.
    /// </summary>
    public static bool IsOriginal(string id) =>
        id != null && id.StartsWith(OriginalPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For attire 2 this gives the prefix, then the id part of the short name, a hyphen and 2.
    /// </summary>
    private static string OriginalAttireId(string shortName, int attire) =>
        $"{OriginalPrefix}{WorkLibrary.IdPart(shortName)}-{attire}";

    private static string OriginalArenaId(int venue) =>
        OriginalPrefix + WorkLibrary.IdPart(ArenaMod.PlaceName(venue));

    /// <summary>
    /// Folder names use the upper-case short name or place name passed through SafeName.
    /// </summary>
    private static string OriginalWrestlerFolder(string shortName) =>
        "wrestlers/" + ModExport.SafeName(shortName.ToUpperInvariant());

    private static string OriginalArenaFolder(int venue) =>
        "arenas/" + ModExport.SafeName(ArenaMod.PlaceName(venue).ToUpperInvariant());

    private static SlotPlace OriginalPlace(string shortName, int attire)
    {
        string id = OriginalAttireId(shortName, attire);
        return SlotPlace.Of(id, OriginalWrestlerFolder(shortName), 1);
    }

    private static StagePlace OriginalStagePlace(int venue) =>
        StagePlace.Of(OriginalArenaId(venue), OriginalArenaFolder(venue));

    /// <summary>
    /// A fresh temporary folder for the files of one original project.
    /// </summary>
    private static string OriginalTemp()
    {
        // The "N" format gives 32 hex digits with no hyphens, so every call gets its own folder.
        // CreateDirectory also creates the parent folders.
        string folder = Path.Combine(Path.GetTempPath(), "alrovio-original", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// One attire of the game's own roster as a project of its own. An installed copy
    /// is just turned on; otherwise its wrestler and attire files are written from the
    /// game's data. Gives an error message, or the place the attire now has.
    /// </summary>
    private async Task<(string, SlotPlace)> OriginalAttireAsync(GameProject project, string shortName, int attire)
    {
        SlotPlace place = OriginalPlace(shortName, attire);

        // Already installed: turning the copy on is all there is to do.
        InstalledCopy copy = ProjectSaver.Copies(project)
            .FirstOrDefault(c => c.Id.Equals(place.Mod, StringComparison.OrdinalIgnoreCase));
        // An installed copy counts only if its folder also holds the wrestler folder; otherwise
        // the files are written again.
        if (copy != null && Directory.Exists(Path.Combine(copy.Folder, place.Wrestler)))
        {
            ProjectSaver.TurnOnCopy(project, copy);
            return (null, place);
        }

        // The attire as the game itself holds it; without a linked game nothing can be read.
        (string gameName, string gameId, int slot, int attireSlot, bool costume) located =
            _game.FirstOrDefault(w => w.Item1.Equals(shortName, StringComparison.OrdinalIgnoreCase));
        // When the short name is not on the roster, the default tuple has a null name, so pick
        // stays null and the message below is returned.
        GameAttire pick = located.gameName != null ? GameAttireOf(located.gameName, attire) : null;
        if (pick == null)
            return ($"{shortName.ToUpperInvariant()}'s attire {attire} can't be read from the game: link the recomp on Linked games.", null);

        string temp = OriginalTemp();
        // Any exception becomes the returned message. The temporary folder is removed in every
        // case, with errors from that deletion ignored. The files only need to exist until
        // SaveFiles returns.
        try
        {
            (Game game, Catalog _, IReadOnlyDictionary<int, string> _) = await _main.LoadGameAsync();
            // Building the start data runs on the thread pool.
            JsonObject start = await Task.Run(
                () => WrestlerLibrary.StartJson(game, located.slot, located.gameId));
            string startPath = Path.Combine(temp, "wrestler.json");
            File.WriteAllText(startPath, start.ToJsonString(OriginalIndented) + "\n");

            // The same pick overrides the model, render, icon and logo.
            JsonNode asset = GamePick.Of(pick).ToJson();
            // Each override gets its own clone because a JsonNode can belong to only one parent.
            JsonObject overrides = new();
            foreach (string kind in new[] { "model", "render", "icon", "logo" })
                overrides[kind] = asset.DeepClone();
            string overridesPath = Path.Combine(temp, "attire.json");
            File.WriteAllText(overridesPath, overrides.ToJsonString(OriginalIndented) + "\n");

            string name = $"ORIGINAL {shortName.ToUpperInvariant()} {attire}";
            JsonObject manifest = new()
            {
                ["name"] = name, ["id"] = place.Mod, ["category"] = "Wrestlers",
                ["author"] = _main.Author, ["version"] = "1", ["description"] = "",
                ["new"] = new JsonObject
                {
                    ["wrestlers"] = new JsonArray(place.Wrestler),
                },
            };
            string prefix = place.Wrestler + "/attires/1";
            // Each pair is a path inside the project and the temporary file it is copied from.
            List<(string, string)> files = new()
            {
                (prefix + "/wrestler.json", startPath), (prefix + "/attire.json", overridesPath),
            };

            // A non-null result from SaveFiles is returned as the message; null means the save
            // went through, and the place is returned.
            string rows = ProjectSaver.SaveFiles(ProjectSaver.PlanFor(name, project, place.Mod),
                manifest, files, name);
            return rows != null ? (rows, null) : (null, place);
        }
        catch (Exception ex) { return (ex.Message, null); }
        finally { try { Directory.Delete(temp, recursive: true); } catch { } }
    }
}
