using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>
/// The roster wrestlers kept by the tool: one folder each under the roster folder. A wrestler's folder holds an
/// <c>attires.json</c> (<c>{"format":1,"attires":[...]}</c>, at most <see cref="MaxAttires"/> attires, each naming the saved
/// character profile it is built on) next to an <c>about.json</c> with its title, source, save times and, for an imported one,
/// the "from" block, author, id and the character it was made for. <c>attires.json</c> is written through a ".new" sibling and
/// then moved into place. A folder whose files can't be read is simply not in the list.
/// </summary>
public static class RosterLibrary
{
    /// How many attires one wrestler can carry; reading and writing keep no more than this.
    public const int MaxAttires = 3;

    /// Every one of them, the newest saved first, so a fresh one is at the top of the list.
    public static List<RosterWrestler> List(ToolHome home)
    {
        var items = new List<RosterWrestler>();
        if (!Directory.Exists(home.Roster))
        {
            return items;
        }
        foreach (var dir in Directory.GetDirectories(home.Roster))
        {
            var item = Read(home, dir);
            if (item is not null)
            {
                items.Add(item);
            }
        }
        // Newest first. A wrestler without a readable "saved" time sorts by its folder's last
        // write time.
        items.Sort((a, b) => b.Saved.CompareTo(a.Saved));
        return items;
    }

    /// One wrestler by its folder (null if its "attires.json" or "about.json" can't be read).
    public static RosterWrestler? Read(ToolHome home, string dir)
    {
        // Any failure reading or parsing gives null, so one broken folder only drops out of List.
        try
        {
            var doc = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "attires.json")))?.AsObject();
            var about = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "about.json")))?.AsObject();
            if (doc is null || about is null)
            {
                return null;
            }
            var list = doc["attires"] as JsonArray ?? [];
            // Attires past MaxAttires are dropped on reading, and the next save writes them away.
            var attires = list.Select(AttireParts.FromJson).Take(MaxAttires).ToList();
            // There is always at least one attire, so attires[0] below always exists.
            if (attires.Count == 0)
            {
                attires.Add(AttireParts.Empty);
            }
            var item = new RosterWrestler
            {
                Folder = dir,
                Attires = attires,
                // Without a title of its own, the name comes from the first attire's profile and then the folder's name;
                // the game name comes from that profile's game and then the title or the folder's name.
                Name = Text(about, "name") is { Length: > 0 } t ? t : ProfileName(home, attires[0].Profile) ?? Path.GetFileName(dir),
                GameName = ProfileGameName(home, attires[0].Profile) ?? (Text(about, "name") is { Length: > 0 } tt ? tt : Path.GetFileName(dir)),
                Source = Text(about, "source"),
                From = about["from"] is JsonObject f ? (Text(f, "name") + " " + Text(f, "version")).Trim() : null,
                FromId = about["from"] is JsonObject g && Text(g, "id") is { Length: > 0 } gid ? gid : null,
                Author = Text(about, "author") is { Length: > 0 } a ? a : null,
                MadeFor = about["made for"] is JsonValue made && made.TryGetValue(out string? m) ? m : null,
                Saved = about["saved"] is JsonValue sv && DateTime.TryParse(sv.GetValue<string>(), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var when)
                    ? when : Directory.GetLastWriteTime(dir),
            };
            return item;
        }
        catch
        {
            return null;
        }
    }

    /// The saved character profile in the profiles folder named <paramref name="folderName"/>, or null when no name is given
    /// or the profile can't be read.
    public static WrestlerItem? Profile(ToolHome home, string folderName) =>
        string.IsNullOrEmpty(folderName) ? null : WrestlerLibrary.Read(Path.Combine(home.Profiles, folderName));

    private static string? ProfileName(ToolHome home, string folderName) => Profile(home, folderName)?.Name;
    private static string? ProfileGameName(ToolHome home, string folderName) => Profile(home, folderName)?.GameName;

    /// <summary>
    /// Missing keys and non-string values come back as "", not null.
    /// </summary>
    private static string Text(JsonObject o, string key) => o?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    /// A roster folder not yet taken for a wrestler named <paramref name="name"/>: its safe name, or that name with " 2", " 3"… added.
    private static string FreeFolder(ToolHome home, string name)
    {
        var safe = ModExport.SafeName(name);
        var dir = Path.Combine(home.Roster, safe);
        // Numbering starts at 2, so the folders go "Ace", "Ace 2", "Ace 3".
        for (int i = 2; Directory.Exists(dir); i++)
        {
            dir = Path.Combine(home.Roster, $"{safe} {i}");
        }
        return dir;
    }

    /// What's wrong with calling the item "<paramref name="name"/>" — ignoring <paramref name="renaming"/> itself
    /// (null if nothing is).
    public static string? CheckName(ToolHome home, string name, RosterWrestler? renaming = null)
    {
        name = name.Trim();
        if (name.Length == 0)
        {
            return "A name is needed.";
        }
        // Matching by folder lets an item keep its own name or change only its case. Names are
        // compared trimmed and ignoring case.
        if (List(home).Any(w => w.Folder != renaming?.Folder && w.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            return $"Another wrestler in the tool is called {name}: type another name.";
        }
        return null;
    }

    /// <paramref name="start"/>, or with the number after its last "space number" bumped while another wrestler already has that name.
    public static string FreeName(ToolHome home, string start)
    {
        string cur = start.Trim();
        if (CheckName(home, cur) is null)
        {
            return cur;
        }
        // A trailing number is continued rather than stacked. If "Ace 4" is taken, "Ace 5" is
        // tried next, not "Ace 4 2". A zero or negative number isn't treated as one.
        int i = cur.LastIndexOf(' ');
        int next = 2;
        if (i > 0 && int.TryParse(cur[(i + 1)..], out int bumped) && bumped > 0)
        {
            next = bumped + 1;
            cur = cur[..i];
        }
        // At most 1000 numbers are tried. After that the name is given back without its number.
        for (int n = next; n < next + 1000; n++)
        {
            var candidate = $"{cur} {n}";
            if (CheckName(home, candidate) is null)
            {
                return candidate;
            }
        }
        return cur;
    }

    /// A new wrestler with one empty attire on saved profile <paramref name="profile"/>, titled <paramref name="name"/> when it is
    /// given, else a free name from the profile's name.
    public static RosterWrestler Create(ToolHome home, WrestlerItem profile, string source, string? name = null)
    {
        // A blank or all-space name falls back to a free name from the profile.
        name = name?.Trim();
        name = name is { Length: > 0 } ? name : FreeName(home, profile.Name);
        var dir = FreeFolder(home, name);
        Write(dir, [AttireParts.Empty with { Profile = profile.FolderName }], source, true, name);
        return Read(home, dir) ?? throw new InvalidOperationException("The new wrestler couldn't be read back.");
    }

    /// A new wrestler from a shared file, under a free name: its <paramref name="attires"/>, with the "from" block
    /// (<paramref name="from"/>, written as sent), author, id and the character it was made for kept in its "about.json".
    public static RosterWrestler CreateImported(ToolHome home, string name, IReadOnlyList<AttireParts> attires, JsonObject from,
        string author, string id, string madeFor)
    {
        // An import always gets a free name, so it never clashes with a wrestler already in the
        // tool.
        name = FreeName(home, name);
        var dir = FreeFolder(home, name);
        // Missing name or version values come out empty. The Trim drops the spaces they leave.
        Write(dir, attires, $"From {from["name"]} {from["version"]}".Trim(), true, name);
        var path = Path.Combine(dir, "about.json");
        // This is the about.json Write has just made. The import's fields are added to it.
        var about = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // A JsonNode can have only one parent, so a clone is stored. This also leaves the caller's
        // object untouched.
        about["from"] = from.DeepClone();
        about["author"] = author;
        about["id"] = id;
        about["made for"] = madeFor ?? "";   // the character this file is stamped for (RosterWrestler.MadeFor); empty for an any-character file
        File.WriteAllText(path, about.ToJsonString(Indented) + "\n");
        return Read(home, dir) ?? throw new InvalidOperationException("The imported wrestler couldn't be read back.");
    }

    /// <paramref name="attires"/> written into the wrestler's folder, keeping its title and source.
    public static RosterWrestler Save(ToolHome home, RosterWrestler item, IReadOnlyList<AttireParts> attires)
    {
        // Passing false keeps the original "created" time. Only "saved" moves.
        Write(item.Folder, attires, item.Source, false, item.Name);
        return Read(home, item.Folder)!;
    }

    /// The wrestler under the title <paramref name="name"/>, read back from where its folder now is.
    public static RosterWrestler Rename(ToolHome home, RosterWrestler item, string name)
    {
        Write(item.Folder, item.Attires, item.Source, false, name.Trim());
        return Read(home, FolderNames.Follow(item.Folder, name))!;
    }

    /// Points every attire built on profile folder <paramref name="oldFolder"/> at <paramref name="newFolder"/>.
    public static void ProfileMoved(ToolHome home, string oldFolder, string newFolder) =>
        Follow(home, a => a.Profile == oldFolder, a => a with { Profile = newFolder });

    /// Points every attire using model folder <paramref name="oldFolder"/> at <paramref name="newFolder"/>.
    public static void ModelMoved(ToolHome home, string oldFolder, string newFolder) =>
        Follow(home, a => a.Model == oldFolder, a => a with { Model = newFolder });

    /// Points every render, icon or logo that is <paramref name="oldKey"/> at <paramref name="newKey"/>.
    public static void PictureMoved(ToolHome home, string oldKey, string newKey) =>
        Follow(home, a => a.Render == oldKey || a.Icon == oldKey || a.Logo == oldKey, a => a with
        {
            Render = a.Render == oldKey ? newKey : a.Render,
            Icon = a.Icon == oldKey ? newKey : a.Icon,
            Logo = a.Logo == oldKey ? newKey : a.Logo,
        });

    /// Rewrites the "attires.json" of each wrestler with an attire that <paramref name="uses"/> names, every such attire
    /// replaced by <paramref name="moved"/>'s version of it.
    private static void Follow(ToolHome home, Func<AttireParts, bool> uses, Func<AttireParts, AttireParts> moved)
    {
        foreach (var w in List(home))
        {
            if (w.Attires.Any(uses))
            {
                // Only attires.json is rewritten. The "saved" time in about.json stays, so the
                // list order doesn't change. The list was already cut to MaxAttires when read.
                var attires = w.Attires.Select(a => uses(a) ? moved(a) : a).ToList();
                var doc = new JsonObject
                {
                    ["format"] = 1,
                    ["attires"] = new JsonArray(attires.Select(a => (JsonNode)a.ToJson()).ToArray()),
                };
                var attiresPath = Path.Combine(w.Folder, "attires.json");
                // The file is written beside the old one and then moved over it. A write that
                // stops halfway leaves the previous attires.json as it was.
                File.WriteAllText(attiresPath + ".new", doc.ToJsonString(Indented) + "\n");
                File.Move(attiresPath + ".new", attiresPath, true);
            }
        }
    }

    /// Writes <paramref name="attires"/> and the title/source into <paramref name="dir"/>: "attires.json" (the attire list) and
    /// "about.json" (the folder's details, keeping whatever else it already holds).
    private static void Write(string dir, IReadOnlyList<AttireParts> attires, string source, bool created, string name)
    {
        Directory.CreateDirectory(dir);
        var doc = new JsonObject
        {
            ["format"] = 1,
            ["attires"] = new JsonArray(attires.Take(MaxAttires).Select(a => (JsonNode)a.ToJson()).ToArray()),
        };
        var attiresPath = Path.Combine(dir, "attires.json");
        File.WriteAllText(attiresPath + ".new", doc.ToJsonString(Indented) + "\n");
        File.Move(attiresPath + ".new", attiresPath, true);
        var aboutPath = Path.Combine(dir, "about.json");
        // The existing about.json is kept, so "from", "author", "id", "made for" and "created"
        // survive a save or a rename. A file holding JSON null starts from an empty object.
        var about = File.Exists(aboutPath) ? JsonNode.Parse(File.ReadAllText(aboutPath))?.AsObject() ?? new JsonObject() : new JsonObject();
        about["format"] = 1;
        about["name"] = name;
        about["source"] = source;
        // The round-trip "o" form is what Read parses back with RoundtripKind.
        var now = DateTime.Now.ToString("o");
        if (created)
        {
            about["created"] = now;
        }
        about["saved"] = now;
        File.WriteAllText(aboutPath, about.ToJsonString(Indented) + "\n");
    }

    /// Deletes the wrestler's folder and everything in it.
    public static void Delete(RosterWrestler item) => Directory.Delete(item.Folder, true);

    /// <paramref name="item"/>'s attires, with its "from" block, author and made-for character, under a new title.
    public static RosterWrestler Duplicate(ToolHome home, RosterWrestler item, string name)
    {
        name = name.Trim();
        // The folder is always free, but the title isn't checked here.
        var dir = FreeFolder(home, name);
        Write(dir, item.Attires, "Copy of " + item.Name, true, name);
        var aboutPath = Path.Combine(dir, "about.json");
        var about = JsonNode.Parse(File.ReadAllText(aboutPath))!.AsObject();
        // Only keys the original has are copied. Its "id" is not copied, so the copy doesn't share
        // it.
        var itemAbout = JsonNode.Parse(File.ReadAllText(Path.Combine(item.Folder, "about.json")))?.AsObject();
        foreach (var key in new[] { "from", "author", "made for" })
        {
            if (itemAbout?[key] is { } v)
            {
                about[key] = v.DeepClone();
            }
        }
        File.WriteAllText(aboutPath, about.ToJsonString(Indented) + "\n");
        return Read(home, dir) ?? throw new InvalidOperationException("The copy couldn't be read back.");
    }

    /// The roster wrestlers with an attire that <paramref name="uses"/> names, one line each: the title followed by the numbers
    /// of those attires.
    public static List<string> WrestlersUsing(ToolHome home, Func<AttireParts, bool> uses) =>
        WrestlersUsing(List(home), uses);

    /// The same, scanning <paramref name="wrestlers"/>, so a caller that has them already doesn't re-read them.
    public static List<string> WrestlersUsing(IEnumerable<RosterWrestler> wrestlers, Func<AttireParts, bool> uses)
    {
        var lines = new List<string>();
        foreach (var w in wrestlers)
        {
            // Attire numbers are shown counting from 1, so a match on the first and third gives
            // "Ace · Attires 1, 3".
            var nums = Enumerable.Range(0, w.Attires.Count).Where(a => uses(w.Attires[a])).Select(a => $"{a + 1}").ToList();
            if (nums.Count > 0)
            {
                lines.Add($"{w.Name} · Attire{(nums.Count == 1 ? "" : "s")} {string.Join(", ", nums)}");
            }
        }
        return lines;
    }

    /// Upgrade from the old layout: move the old roster folder to the profiles folder, then give each moved profile a roster
    /// wrestler of its own, which takes over the profile's "id" (the profile drops its "id" and "exported" fields).
    public static void MoveOldProfiles(ToolHome home)
    {
        // Once the move has happened, the profiles folder exists and a later run returns at the
        // first check. A failure partway through the loop is therefore not tried again.
        try
        {
            // Nothing happens if there is no roster folder, or if a profiles folder already
            // exists.
            if (!Directory.Exists(home.Roster) || Directory.Exists(home.Profiles))
            {
                return; // nothing to move, or already upgraded
            }
            var dirs = Directory.GetDirectories(home.Roster);
            // The old layout is any folder with a wrestler.json but no attires.json. One such
            // folder is enough to move the whole roster folder.
            if (dirs.Length == 0 || !dirs.Any(d => File.Exists(Path.Combine(d, "wrestler.json")) && !File.Exists(Path.Combine(d, "attires.json"))))
            {
                return; // an empty folder or not the old layout; leave it
            }
            // The move comes before any profile is listed, so WrestlerLibrary finds them in the
            // profiles folder. Once it is done, the roster folder is gone and Create makes it
            // again through Write.
            Directory.Move(home.Roster, home.Profiles);
            foreach (var item in WrestlerLibrary.List(home))
            {
                var aboutPath = Path.Combine(item.Folder, "about.json");
                var old = JsonNode.Parse(File.ReadAllText(aboutPath))?.AsObject();
                var id = old?["id"]?.ToString();
                var wrestler = Create(home, item, item.Source);
                // The profile loses its "id" only after the new wrestler's about.json holds it. A
                // failure between the two writes leaves the id in both rather than in neither.
                if (!string.IsNullOrEmpty(id) && old is not null)
                {
                    var path = Path.Combine(wrestler.Folder, "about.json");
                    var about = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
                    about["id"] = id;
                    File.WriteAllText(path, about.ToJsonString(Indented) + "\n");
                    old.Remove("id");
                    old.Remove("exported");
                    File.WriteAllText(aboutPath, old.ToJsonString(Indented) + "\n");
                }
            }
        }
        catch
        {
            // what couldn't be moved is left as it is
        }
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}

/// A spot that is already taken: the game, the attire, the installed copy, who holds it and that wrestler's folder.
public sealed record TakenSpot(string GameName, int Attire, InstalledCopy Copy, string Who, string WrestlerFolder);
