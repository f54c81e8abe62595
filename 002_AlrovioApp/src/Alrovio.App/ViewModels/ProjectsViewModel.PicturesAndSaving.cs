using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Avalonia.Media.Imaging;

namespace Alrovio.App.ViewModels;

/// <summary>The members the other parts of the Projects page call that no part held: pictures of a slot's
/// places, the order's index map, the starters, the picker's library groups and the stage picker's save path.</summary>
public partial class ProjectsViewModel
{
    private static readonly JsonSerializerOptions OriginalIndented = new() { WriteIndented = true };

    /// <summary>The game's own four starting fighters, in order.</summary>
    private static readonly IReadOnlyList<string> GameStarters = ["BRIGGS", "SPIDER", "TANK", "PROOF"];

    /// <summary>The game's wrestlers that can be played from the start.</summary>
    private static IEnumerable<string> StartUnlocked => GameStarters;

    /// <summary>One picture of a slot's place: a game attire's from the game, an installed copy's from its
    /// attire folder (its own file, or the game attire its attire.json names).</summary>
    private async Task LoadKindAsync(Slot slot, SlotPlace place, SelectPictureKind kind, Action<Bitmap?> set, int index = -1)
    {
        Bitmap? picture = null;
        try
        {
            GameAttire? game = null;
            if (place.IsGame) game = GameAttireOf(slot.Short, place.Game);
            else if (_copies.TryGetValue(place.Mod, out var copy))
            {
                string name = kind == SelectPictureKind.Icon ? "icon" : kind == SelectPictureKind.Logo ? "logo" : "render";
                foreach (var folder in FoldersOf(copy, place))
                {
                    string file = Path.Combine(folder, name + ".png");
                    if (File.Exists(file)) { picture = new Bitmap(file); break; }
                    string attire = Path.Combine(folder, "attire.json");
                    if (File.Exists(attire) && GamePick.FromJson(JsonNode.Parse(File.ReadAllText(attire))?[name]) is { } pick)
                    {
                        game = pick.Find(_gameAttires);
                        break;
                    }
                }
                if (picture is null && game is null && !slot.IsNew && index >= 0 && index < slot.Count)
                    game = GameAttireOf(slot.Short, index + 1);
            }
            if (picture is null && game is not null) picture = await _main.GamePictureAsync(kind, game);
        }
        catch { }
        set(picture);
    }

    /// <summary>The game's own picture of one of its stages.</summary>
    private async Task DrawStagePictureAsync(int venue, Action<Bitmap?> set, PictureKind which = PictureKind.StagePicture)
    {
        Bitmap? picture = null;
        try { picture = await _main.GamePictureAsync(AttirePictures.Of(which), venue); }
        catch { }
        set(picture);
    }

    /// <summary>Whether a standard arena's name is one the recomp brings.</summary>
    private static bool NameIsRecomp(string name) => StandardArenas.Named(name) is not null;

    /// <summary>Where an entry of a list as it was read stands in the list now: the same entry, or, when the list
    /// kept its length, the entry at the same place; -1 when it is gone.</summary>
    private static Func<int, int> IndexMap<T>(List<T> atRead, List<T> now) => i =>
    {
        if (i < 0 || i >= atRead.Count) return -1;
        int at = now.FindIndex(x => ReferenceEquals(x, atRead[i]));
        if (at < 0) at = now.FindIndex(x => EqualityComparer<T>.Default.Equals(x, atRead[i]));
        return at >= 0 ? at : atRead.Count == now.Count ? i : -1;
    };

    /// <summary>A menus entry of a theme's mod.json as an object for its look: the file it names, in the copy's folder.</summary>
    private static JsonObject Picking(string folder, string? file)
    {
        try { return file is null ? new JsonObject() : JsonNode.Parse(File.ReadAllText(Path.Combine(folder, file.Replace('/', Path.DirectorySeparatorChar)))) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    /// <summary>The picker's group of the library's wrestlers: each one's heading, then his attires.</summary>
    private void AddGroup(string heading, IEnumerable<RosterWrestler> items)
    {
        var here = (_pickNewSlot ? null : Picked)?.Places ?? [];
        var rows = new List<AttirePickRow>();
        foreach (var w in items.OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var group = new AttirePickRow { IsWrestler = true, Library = w, Text = w.Name.ToUpperInvariant(),
                Line = w.Attires.Count == 1 ? "1 attire" : $"{w.Attires.Count} attires" };
            rows.Add(group);
            string? id = RosterMod.IdOf(w);
            for (int n = 1; n <= w.Attires.Count; n++)
            {
                bool isHere = id is not null && here.Contains(SlotPlace.Of(id, "wrestlers/" + ModExport.SafeName(w.Name), n));
                var row = new AttirePickRow { IsAttire = true, Parent = group, IsShown = false, Library = w, Attire = n,
                    Text = w.Name.ToUpperInvariant(), Line = $"attire {n} of {w.Name.ToUpperInvariant()}",
                    IsHere = isHere, Right = isHere ? "here now" : "",
                    Thumb = AttirePictures.Now(_main, w.Attires[n - 1].Render, PictureKind.Render, 64) };
                group.Attires.Add(row);
                rows.Add(row);
            }
        }
        if (rows.Count == 0) return;
        PickRows.Add(new AttirePickRow { IsHeading = true, Text = heading });
        foreach (var row in rows) PickRows.Add(row);
    }

    /// <summary>Runs a step of a change; a failure is said and gives null.</summary>
    private string? Tried(string what, Func<string> action)
    {
        try { return action(); }
        catch (Exception e) { Error = $"{what}: {e.Message}"; return null; }
    }

    /// <summary>Writes the project's list as it stands, before a stage picked in the picker changes it.</summary>
    private void SaveArenaParts() => Save();

    /// <summary>The same before a changed stage takes another arena; whether it went well.</summary>
    private bool SaveChangedStage()
    {
        Save();
        return Error.Length == 0;
    }

    /// <summary>The same before a stage's arena is put back or swapped for another place.</summary>
    private void SavePartsOver(StagePlace? arena) => Save();

    /// <summary>Puts the library arena whose parts file is given into the project, as its own mod.</summary>
    private bool BuildStageChange(string artworkFolder, string? partsFile)
    {
        var project = _project;
        var item = partsFile is null ? null : ArenaLibrary.Read(Path.GetDirectoryName(partsFile)!);
        if (project is null || item is null) return false;
        try
        {
            string id = ArenaMod.IdFor(item, _main.Author);
            var plan = ProjectSaver.PlanFor(item.Name, project, id);
            using var made = ArenaMod.Mod(_main.Home, _main.GameFlyInsNow, item, id, _main.Author, ProjectSaver.NextVersion(plan), null);
            if (ProjectSaver.SaveFiles(plan, made.ModJson, made.Files, item.Name) is { } error) { Error = error; return false; }
            return true;
        }
        catch (Exception e) { Error = e.Message; return false; }
    }

    /// <summary>A stage of the game's own keeps nothing of the project's: its name is all there is to say.</summary>
    private static string RestoreArena(string projectFolder, int venue) => ArenaMod.PlaceName(venue);
}
