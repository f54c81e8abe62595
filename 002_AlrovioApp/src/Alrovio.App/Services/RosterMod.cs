using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.Core.Wrestlers;

namespace Alrovio.App.Services;

/// <summary>
/// Building a mod out of a roster wrestler: its id, what's wrong with its
/// attires, and every file the mod ships with.
/// </summary>
public static class RosterMod
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// A wrestler you haven't chosen anything for yet - your own profile
    /// with a fight Attire of its own, and nothing else to build on yet.
    /// It stays on disk, unchanged, until there's something to put in it.
    /// </summary>
    public static RosterWrestler ForProfile(WrestlerItem profile) =>
        new() { Folder = profile.Folder, Attires = [AttireParts.Empty with { Profile = profile.FolderName }], Name = profile.Name, Source = profile.Source, Saved = profile.Saved };

    /// <summary>
    /// The roster wrestler's id - what files are written under, what
    /// <c>from</c> and <c>replace</c> ask for, and where its moveset edits
    /// are filed. Kept in its <c>about.json</c>, so it doesn't change the
    /// next time you come back.
    /// </summary>
    public static string IdFor(RosterWrestler item, string author)
    {
        // An id already kept is returned unchanged, so a later change of name or author never
        // moves the files filed under it.
        if (IdOf(item) is { } given) return given;
        var who = WorkLibrary.IdPart(author);
        var name = WorkLibrary.IdPart(item.Name) +
            (File.Exists(Path.Combine(item.Folder, "wrestler.json")) ? "-profile" : "");
        // With no usable author part, the id is just the name, without a leading dot.
        var baseId = who.Length > 0 ? who + "." + name : name;
        // Ids are gathered from every sibling folder. Folders without a readable id drop out, and
        // the set compares case-sensitively.
        var take = Directory.GetParent(item.Folder)!.GetDirectories()
            .Where(d => d.FullName != item.Folder)
            .Select(d => IdOf(new RosterWrestler { Folder = d.FullName, Attires = [], Name = "", Source = "", Saved = default })).OfType<string>().ToHashSet();
        // Another folder beside it may already have this id, so it gets a
        // numbered suffix instead: the same wrestler twice, under two names
        // instead of confusing the two folders.
        var id = baseId;
        // Suffixes start at 2: with "ana.rex" taken by a sibling folder, this gives "ana.rex-2",
        // then "ana.rex-3" if that is taken too.
        for (var n = 2; take.Contains(id); n++) id = $"{baseId}-{n}";
        var json = Path.Combine(item.Folder, "about.json");
        // A missing about.json throws here, unlike in IdOf. A file holding just null starts from
        // an empty object, and a non-object throws.
        var about = JsonNode.Parse(File.ReadAllText(json))?.AsObject() ?? [];
        about["id"] = id;
        // Its other keys are kept; only "id" is set before the whole file is rewritten.
        File.WriteAllText(json, about.ToJsonString(Indented) + "\n");
        return id;
    }

    /// <summary>The id kept in the wrestler's <c>about.json</c>, null when it has none yet or it can't be read.</summary>
    public static string? IdOf(RosterWrestler item)
    {
        try
        {
            var about = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "about.json")))?.AsObject();
            // Only a non-empty string counts; a number or "" reads as no id, so IdFor files a new
            // one.
            return about?["id"] is JsonValue value && value.TryGetValue<string>(out var id) && id.Length > 0 ? id : null;
        }
        catch { return null; }
    }

    /// <summary>What's wrong with each of a wrestler's attires - missing profiles, models and pictures, and picks from wrestlers not in the game.</summary>
    public static List<string> Problems(ToolHome home, RosterWrestler item, IReadOnlyCollection<string> gameWrestlers)
    {
        var problems = new List<string>();
        for (var i = 0; i < item.Attires.Count; i++)
        {
            var parts = item.Attires[i];
            var profile = RosterLibrary.Profile(home, parts.Profile);
            // Without a profile, that attire's model and picture checks are skipped too. Attires
            // are numbered from 1 in every message.
            if (profile == null) { problems.Add($"Attire {i + 1} has no profile."); continue; }
            foreach (var p in WrestlerFile.Problems(WrestlerLibrary.Load(profile), gameWrestlers))
                problems.Add($"Attire {i + 1} ({profile.Name}): {p}");
            // Game picks aren't looked up in the tool; the last check tests their wrestler against
            // the game instead.
            if (parts.Model is { } m && !GamePick.IsPick(m) && ModelLibrary.Find(home, m) == null)
                problems.Add($"Attire {i + 1}'s model isn't in the tool any more.");
            foreach (var picked in (string?[])[parts.Render, parts.Icon, parts.Logo])
                if (picked is { } p && !GamePick.IsPick(p) && PictureLibrary.Find(home, p) == null)
                    problems.Add($"Attire {i + 1}'s picture {p} isn't in the tool any more.");
            foreach (var (value, kind) in new[] { (parts.Model, "model"), (parts.Render, "render"), (parts.Icon, "icon"), (parts.Logo, "logo") })
                if (GamePick.Parse(value) is { } pick && !gameWrestlers.Contains(pick.Wrestler, StringComparer.OrdinalIgnoreCase))
                    problems.Add($"Attire {i + 1}'s {kind} is {pick.Wrestler}'s, who isn't in the game.");
        }
        return problems;
    }

    /// <summary>Writes text the mod ships with to a file of its own in the temp folder and gives back its path.</summary>
    private static string Written(string text)
    {
        // One folder per process, and a fresh Guid per call, so no two written files share a path.
        // Nothing here deletes them.
        var folder = Path.Combine(Path.GetTempPath(), "alrovio-written", Environment.ProcessId.ToString());
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>Every file needed to post the wrestler, its mod, where those files come from.</summary>
    public static (JsonObject MainFile, List<(string File, string Source)> Files) Mod(
        ToolHome home, RosterWrestler item, string id, string author, string version, string? replaces)
    {
        var root = "wrestlers/" + ModExport.SafeName(item.Name);
        var mod = new JsonObject
        {
            ["name"] = item.Name,
            ["id"] = id,
            ["category"] = "Wrestlers",
            // the wrestler's own author; the pack's author only fills it in
            // for a wrestler that left it unset
            ["author"] = item.Author ?? author,
            ["version"] = version,
            ["description"] = ""
        };
        // A replacement maps the game's wrestler name to root, while a new wrestler lists root
        // under "new".
        if (replaces != null)
            mod["replace"] = new JsonObject { ["wrestlers"] = new JsonObject { [replaces] = root } };
        else
            mod["new"] = new JsonObject { ["wrestlers"] = new JsonArray(root) };
        var files = new List<(string, string)>();
        // Moveset names from every attire collect here, matched without regard to case, to pick
        // the moves below.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < item.Attires.Count; i++)
        {
            var parts = item.Attires[i];
            var folder = $"{root}/attires/{i + 1}";
            if (RosterLibrary.Profile(home, parts.Profile) is { } profile)
            {
                files.Add((folder + "/wrestler.json", profile.JsonPath));
                var voice = Path.Combine(profile.Folder, "voice");
                if (Directory.Exists(voice))
                    foreach (var file in Directory.GetFiles(voice).Order())
                        files.Add((folder + "/voice/" + Path.GetFileName(file), file));
                wanted.UnionWith(WrestlerLibrary.MovesetNames(profile));
            }
            if (ModelLibrary.Find(home, parts.Model) is { } model)
            {
                // The copy is always named "model" plus the lower-cased extension, e.g.
                // "Body.GLTF" becomes "model.gltf".
                files.Add((folder + "/model" + Path.GetExtension(model.File).ToLowerInvariant(), model.File));
                // A .gltf file names side files by relative path. Only those present beside it are
                // copied, with backslashes turned to slashes, so the references still resolve.
                if (Path.GetExtension(model.File).Equals(".gltf", StringComparison.OrdinalIgnoreCase))
                    foreach (var part in ModelLibrary.GltfFiles(model.File))
                        if (File.Exists(Path.Combine(model.Folder, part)))
                            files.Add((folder + "/" + part.Replace('\\', '/'), Path.Combine(model.Folder, part)));
                if (Directory.Exists(model.TexturesFolder))
                    foreach (var texture in Directory.GetFiles(model.TexturesFolder, "*", SearchOption.AllDirectories).Order())
                        files.Add((folder + "/textures/" + Path.GetRelativePath(model.TexturesFolder, texture).Replace('\\', '/'), texture));
            }
            // Pictures always ship under these fixed .png names, whatever the source file is
            // called.
            foreach (var (picked, name) in new[] { (parts.Render, "render.png"), (parts.Icon, "icon.png"), (parts.Logo, "logo.png") })
                if (PictureLibrary.Find(home, picked) is { } picture)
                    files.Add((folder + "/" + name, picture.File));
            // parts picked from the game's own wrestlers
            var attire = new JsonObject();
            // Game picks ship no file of their own; they go into attire.json, which is written
            // only when an attire has at least one.
            foreach (var (value, kind) in new[] { (parts.Model, "model"), (parts.Render, "render"), (parts.Icon, "icon"), (parts.Logo, "logo") })
                if (GamePick.Parse(value) is { } pick)
                    attire[kind] = pick.ToJson();
            if (attire.Count > 0)
                files.Add((folder + "/attire.json", Written(attire.ToJsonString(Indented))));
        }

        // the moves the movesets ask for: those made in the tool, and those
        // of the download the wrestler was built from
        var moves = new JsonArray();
        foreach (var work in WorkLibrary.List(home))
            if (wanted.Contains(WrestlerLibrary.MoveName(work)))
            {
                files.AddRange(ModExport.MoveFiles(work));
                moves.Add("moves/" + ModExport.SafeName(work.Name));
            }
        // A downloaded move counts when a moveset asks for it by id or by title.
        foreach (var (moveId, title, folder, _) in OriginMoves(home, item))
            if (wanted.Contains(moveId) || wanted.Contains(title))
            {
                var name = ModExport.SafeName(Path.GetFileName(folder));
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                    files.Add(("moves/" + name + "/" + Path.GetRelativePath(folder, file).Replace('\\', '/'), file));
                moves.Add("moves/" + name);
            }
        // Moves always go under "new", which is created here when the mod only replaces a slot.
        if (moves.Count > 0) ((JsonObject)(mod["new"] ??= new JsonObject()))["moves"] = moves;

        var needs = Needs(home, item);
        if (needs.Count > 0) mod["needs"] = new JsonArray(needs.Select(n => (JsonNode)n.Id).ToArray());
        return (mod, files);
    }

    /// <summary>Everything the wrestler's moveset sets ask for, by id or old name.</summary>
    public static HashSet<string> MovesetValues(ToolHome home, RosterWrestler item)
    {
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var parts in item.Attires)
            if (RosterLibrary.Profile(home, parts.Profile) is { } profile)
                values.UnionWith(WrestlerLibrary.MovesetNames(profile));
        return values;
    }

    /// <summary>
    /// The downloads whose moves the wrestler's moveset sets ask for that
    /// the mod doesn't ship itself - neither made in the tool nor taken from
    /// the download it was built from.
    /// </summary>
    public static List<DownloadedMod> Needs(ToolHome home, RosterWrestler item)
    {
        // Moves the mod ships itself: tool-made ones by name, and the origin download's by both id
        // and title. Only other wanted values reach Used.
        var own = new HashSet<string>(WorkLibrary.List(home).Select(WrestlerLibrary.MoveName), StringComparer.OrdinalIgnoreCase);
        foreach (var (id, title, _, _) in OriginMoves(home, item)) { own.Add(id); own.Add(title); }
        return DownloadLibrary.Used(home, MovesetValues(home, item).Where(v => !own.Contains(v)));
    }

    public static List<(string Id, string Title, string Folder, DownloadedMod Mod)> OriginMoves(ToolHome home, RosterWrestler item) =>
        item.FromId == null ? [] : [.. DownloadLibrary.Moves(home).Where(m => m.Mod.Id.Equals(item.FromId, StringComparison.OrdinalIgnoreCase) && m.Mod.Title == item.From)];

    /// <summary>
    /// Takes a spot's game slot out of the mod that replaces it, and with
    /// <c>toNewSlot</c> adds its wrestler to the mod as a new one instead.
    /// Null when it worked, otherwise why it didn't.
    /// </summary>
    public static string MoveOut(TakenSpot spot, bool toNewSlot)
    {
        try
        {
            var json = Path.Combine(spot.Copy.Folder, "mod.json");
            var mod = JsonNode.Parse(File.ReadAllText(json))?.AsObject()
                ?? throw new InvalidOperationException("its mod.json can't be read");
            if (mod["replace"] is JsonObject replace && replace["wrestlers"] is JsonObject slots)
            {
                // Emptied containers are removed so no empty "replace" is left behind.
                slots.Remove(spot.GameName);
                if (slots.Count == 0) replace.Remove("wrestlers");
                if (replace.Count == 0) mod.Remove("replace");
            }
            if (toNewSlot)
            {
                var added = mod["new"] as JsonObject ?? (JsonObject)(mod["new"] = new JsonObject())!;
                var wrestlers = added["wrestlers"] as JsonArray ?? (JsonArray)(added["wrestlers"] = new JsonArray())!;
                // The folder is listed only once, however often this runs.
                if (!wrestlers.Any(n => n?.ToString() == spot.WrestlerFolder)) wrestlers.Add(spot.WrestlerFolder);
            }
            // through a file of its own next to it, so a crash doesn't
            // leave the mod without one
            File.WriteAllText(json + ".new", mod.ToJsonString(Indented) + "\n");
            File.Move(json + ".new", json, overwrite: true);
            return null!;
        }
        catch (Exception error) { return "Couldn't move " + spot.Who + ": " + error.Message; }
    }

    /// <summary>
    /// Every game slot taken by another mod that's on in the project, one
    /// for each of its attires; the mod being edited is left out.
    /// </summary>
    public static List<TakenSpot> Taken(GameProject project, string ownId) => ProjectSaver.Copies(project)
        .Where(c => c.Id != ownId && ProjectPlaces.IsOn(project, c))
        .SelectMany(ProjectPlaces.Of)
        .Where(p => p.Replaces != null)
        .SelectMany(p => p.Attires.Select(n => new TakenSpot(p.Replaces!, n, p.Copy, p.Name, p.Folder)))
        .ToList();
}
