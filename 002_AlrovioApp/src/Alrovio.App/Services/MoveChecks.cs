/*
 * Loads a move folder into editable objects, then writes it back and checks it. Load reads the top
 * move.json, each animation's bin and settings file, and any picture the settings name under
 * "eyes". It then recurses into the second stage and the two reply folders, so Parts hold every
 * folder in load order. Snapshot and Restore turn all editable state into one JSON string and
 * back, matching by position. WriteTo and Save put the files on disk, and Check packs a copy in a
 * temporary folder. MoveChecks.Run combines that pack verdict with range, speed and frame-timing
 * checks into a list of CheckItem.
 */
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>One folder of a move as the editor holds it: the full move.json object, every setting file,
/// and the main attack record.</summary>
public sealed class RoleDoc
{
    public required string Role { get; init; }
    /// <summary>
    /// Relative to the document's root folder, with the part's folder already in front, as built in
    /// LoadPart.
    /// </summary>
    public required string BinFile { get; init; }
    public required byte[] Bin { get; set; }
    public required JsonObject Settings { get; set; }
    /// <summary>
    /// Only the extension changes, so "sub\hit.bin" pairs with "sub\hit.json" next to it.
    /// </summary>
    public string SettingsFile => Path.ChangeExtension(BinFile, ".json");
    /// <summary>
    /// The picture's bytes, resolved against the part's own folder; null when the settings name
    /// none or the file is missing.
    /// </summary>
    public byte[]? Eyes { get; set; }
}

/// <summary>
/// One folder holding a move.json, plus the animations listed under its "animations" object.
/// </summary>
public sealed class PartDoc
{
    public required string Name { get; init; }
    /// <summary>
    /// Empty for the top folder; for nested parts, a chain such as "stage\reply" built by LoadPart.
    /// </summary>
    public required string RelativeFolder { get; init; }
    public required JsonObject Move { get; set; }
    public required List<RoleDoc> Roles { get; init; }
    /// <summary>
    /// Empty when "type" is missing or not a string, so range lookups still get a key.
    /// </summary>
    public string Type => Move["type"] is JsonValue v && v.TryGetValue<string>(out var t) ? t : "";
}

/// <summary>
/// Owns every part of a move and the notes; Parts order is fixed at load and Restore relies on it.
/// </summary>
public sealed class MoveDocument
{
    public string Folder { get; }
    public List<PartDoc> Parts { get; } = new();

    /// <summary>The human notes, one object. The game doesn't read it. It is kept apart from the
    /// settings files and not written into them.</summary>
    public JsonObject Notes { get; set; } = new JsonObject();

    /// <summary>
    /// Instances come only from Load, which fills Parts.
    /// </summary>
    private MoveDocument(string folder) => Folder = folder;

    public static MoveDocument Load(string moveFolder)
    {
        var doc = new MoveDocument(moveFolder);
        // Path.Combine with an empty relative folder yields Folder itself.
        doc.LoadPart("", "The move");
        return doc;
    }

    private void LoadPart(string rel, string name)
    {
        var folder = Path.Combine(Folder, rel);
        // A null load result becomes a FormatError naming the part's move.json.
        var move = PyJson.Load(Path.Combine(folder, "move.json"))?.AsObject()
                   ?? throw new FormatError($"{rel}\\move.json can't be read.");
        var roles = new List<RoleDoc>();
        if (move["animations"] is JsonObject anims)
            foreach (var (role, entry) in anims)
            {
                // Each animations entry must be a string file name; it is stored relative to the
                // root by prefixing the part folder.
                var bin = Path.Combine(rel, entry!.GetValue<string>());
                var settingsFile = Path.Combine(Folder, Path.ChangeExtension(bin, ".json"));
                // A missing or null settings file gives an empty object, so the animation still
                // loads with no settings.
                var settings = File.Exists(settingsFile)
                    ? PyJson.Load(settingsFile)?.AsObject() ?? new JsonObject()
                    : new JsonObject();
                // Only a string "eyes" value counts; any other value gives no picture.
                var eyesName = settings["eyes"] is JsonValue ev && ev.TryGetValue<string>(out var en) ? en : null;
                var eyes = eyesName != null ? Path.Combine(folder, eyesName) : null;
                // The bin file itself must exist; File.ReadAllBytes throws otherwise and the whole
                // load fails.
                roles.Add(new RoleDoc
                {
                    Role = role, BinFile = bin,
                    Bin = File.ReadAllBytes(Path.Combine(Folder, bin)),
                    Settings = settings,
                    Eyes = eyes != null && File.Exists(eyes) ? File.ReadAllBytes(eyes) : null,
                });
            }
        // The part is added before its children load, so Parts is in depth-first order: this part,
        // its second stage (with its own children), then next hit, then parry.
        Parts.Add(new PartDoc { Name = name, RelativeFolder = rel, Move = move, Roles = roles });

        // The rests travel with the move: its second stage, and the two replies (not the shared ones).
        if (move["then"] is JsonObject then &&
            then["second stage"] is JsonValue sv && sv.TryGetValue<string>(out var sub))
            LoadPart(Path.Combine(rel, sub), $"{name} › {sub} (second stage)");
        // A reply is skipped when its value is "none", starts with "shared", or its folder has no
        // move.json.
        foreach (var key in new[] { "next hit", "parry" })
            if (move[key] is JsonValue nv && nv.TryGetValue<string>(out var nn) && nn != "none"
                && !nn.StartsWith("shared", StringComparison.Ordinal)
                && File.Exists(Path.Combine(Folder, rel, nn, "move.json")))
                LoadPart(Path.Combine(rel, nn), $"{name} › {nn} ({key})");
    }

    /// <summary>Everything the editor may change, as one string: comparing it after an edit says whether
    /// there is anything to save, and it's what Undo and Redo store.</summary>
    public string Snapshot()
    {
        // One array entry per part in Parts order, then a final notes entry. DeepClone detaches
        // the snapshot from later edits, and Base64 keeps the bytes as text.
        var arr = new JsonArray();
        foreach (var part in Parts)
        {
            var roles = new JsonArray();
            foreach (var r in part.Roles)
                roles.Add(new JsonObject { ["settings"] = r.Settings.DeepClone(), ["bin"] = Convert.ToBase64String(r.Bin),
                                           ["eyes"] = r.Eyes == null ? null : Convert.ToBase64String(r.Eyes) });
            arr.Add(new JsonObject { ["move"] = part.Move.DeepClone(), ["roles"] = roles });
        }
        // The notes sit at index Parts.Count, which is where Restore looks for them.
        arr.Add(new JsonObject { ["notes"] = Notes.DeepClone() });
        return arr.ToJsonString();
    }

    public void Restore(string snapshot)
    {
        // Restore matches parts and roles by position. It assumes the same number and order as
        // when the snapshot was taken, and leaves names, folders and file names as they are.
        var arr = JsonNode.Parse(snapshot)!.AsArray();
        for (var i = 0; i < Parts.Count; i++)
        {
            var part = arr[i]!.AsObject();
            Parts[i].Move = part["move"]!.DeepClone().AsObject();
            var roles = part["roles"]!.AsArray();
            for (var j = 0; j < Parts[i].Roles.Count; j++)
            {
                var item = roles[j]!.AsObject();
                Parts[i].Roles[j].Settings = item["settings"]!.DeepClone().AsObject();
                Parts[i].Roles[j].Bin = Convert.FromBase64String(item["bin"]!.GetValue<string>());
                // Missing eyes were stored as JSON null, which is not a JsonValue here, so they
                // come back as null.
                Parts[i].Roles[j].Eyes = item["eyes"] is JsonValue ev ? Convert.FromBase64String(ev.GetValue<string>()) : null;
            }
        }
        // A snapshot without a trailing notes object leaves Notes unchanged.
        if (arr.Count > Parts.Count && arr[Parts.Count]?["notes"] is JsonObject notes)
            Notes = notes.DeepClone().AsObject();
    }

    /// <summary>Write the whole move into a folder: edited files replace what differs, the other files
    /// are copied only if missing (those whose names start with '_' are left out).</summary>
    public void WriteTo(string folder)
    {
        // move.json and every settings file are always rewritten; bins and pictures are written
        // only when their bytes differ or the file is absent.
        foreach (var part in Parts)
        {
            Directory.CreateDirectory(Path.Combine(folder, part.RelativeFolder));
            PyJson.WriteFile(Path.Combine(folder, part.RelativeFolder, "move.json"), part.Move, 2);
            foreach (var r in part.Roles)
            {
                PyJson.WriteFile(Path.Combine(folder, r.SettingsFile), r.Settings, 2);
                var bin = Path.Combine(folder, r.BinFile);
                if (!File.Exists(bin) || !File.ReadAllBytes(bin).AsSpan().SequenceEqual(r.Bin))
                    File.WriteAllBytes(bin, r.Bin);
                // The picture is written only while the settings still name it; clearing the name
                // leaves the bytes unwritten.
                if (r.Eyes != null && r.Settings["eyes"] is JsonValue ev && ev.TryGetValue<string>(out var en))
                {
                    var pic = Path.Combine(folder, part.RelativeFolder, en);
                    if (!File.Exists(pic) || !File.ReadAllBytes(pic).AsSpan().SequenceEqual(r.Eyes))
                        File.WriteAllBytes(pic, r.Eyes);
                }
            }
        }
        // Copying is skipped when writing into the document's own folder (full paths compared
        // ignoring case). This keeps a save from copying a folder onto itself.
        if (!string.Equals(Path.GetFullPath(folder), Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase))
            foreach (var f in Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(Folder, f);
                var dest = Path.Combine(folder, rel);
                // Existing files are never overwritten, so the edited files written above stay in
                // place.
                if (!File.Exists(dest) && !Path.GetFileName(f).StartsWith('_'))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(f, dest);
                }
            }
    }

    public void Save() => WriteTo(Folder);

    /// <summary>What the game would say about the move as it is now, packed (to a throwaway place, so
    /// the real file isn't touched); null if it's fine.</summary>
    public string? Check(IReadOnlyDictionary<int, string> endings)
    {
        // A fresh folder each call, named with the first 8 hex characters of a new GUID.
        var folder = Path.Combine(Path.GetTempPath(), "alrovio check " + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            WriteTo(folder);
            // The packed result is discarded; only a thrown exception changes the answer.
            MovePack.Pack(folder, endings);
            return null;
        }
        catch (FormatError e)
        {
            // The temp folder is cut from the message so paths read relative, e.g. "<temp
            // folder>\sub\move.json ..." becomes "sub\move.json ...".
            return e.Message.Replace(folder, "", StringComparison.OrdinalIgnoreCase).TrimStart('\\', '/');
        }
        catch (Exception e)
        {
            return "It can't be packed: " + e.Message;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the verdict being returned.
            try { Directory.Delete(folder, true); } catch { }
        }
    }
}

public static class MoveChecks
{
    /// <summary>
    /// Single-frame settings, each compared against the animation's last frame.
    /// </summary>
    private static readonly string[] MomentKeys =
    { "takeoff", "landing", "replay mark", "impact", "damage frame", "release", "pushed together until" };

    /// <summary>The move's checks: what the game would refuse, values past the original ranges, speeds,
    /// and times against each animation's actual length.</summary>
    public static List<CheckItem> Run(MoveDocument doc, IReadOnlyDictionary<int, string> endings,
        GameRanges? ranges, Func<string, int> lastFrameOf)
    {
        var items = new List<CheckItem>();
        // The pack verdict comes first and is the only item tied to the whole move rather than a
        // part.
        var verdict = doc.Check(endings);
        if (verdict != null)
            items.Add(new CheckItem(true, "The game would refuse it", verdict, "pack", 0, "move"));

        for (var p = 0; p < doc.Parts.Count; p++)
        {
            var part = doc.Parts[p];
            var type = part.Type;
            // The part name is added only when there are several parts. A range message shows one
            // number when the range is a single value (5 to 5 reads "use 5") and "3 to 8"
            // otherwise.
            var tail = doc.Parts.Count > 1 ? $" ({part.Name})" : "";

            // The original's value ranges: the move's values against the original moves of its type,
            // so a setting past the original says so.
            if (ranges != null)
                foreach (var (key, path, _, _) in GameRanges.Values)
                    if (PyJson.TryInt(At(part.Move, path), out var val) && ranges.Range(type, key) is var (lo, hi, vn))
                        if (val < lo || val > hi)
                            items.Add(new CheckItem(false,
                                $"{key} {val}{tail}",
                                $"Original {type} moves ({vn}) use {(lo == hi ? $"{lo}" : $"{lo} to {hi}")}.",
                                "range:" + part.RelativeFolder + ":" + key, p, "move"));

            // Speed: the original moves play at 100 or 110, and both animations of a pair at one speed.
            var speeds = part.Roles.Select(r => PyJson.TryInt(r.Settings["speed"], out var s) ? (long?)s : null).ToList();
            // The first role with an integer speed decides; with speeds [none, 120] the item says
            // "Speed 120".
            if (speeds.FirstOrDefault(s => s != null) is { } speed && speed != 100 && speed != 110)
                items.Add(new CheckItem(false,
                    $"Speed {speed}{tail}",
                    "Original moves play at 100 or 110 (its few 120s are general animations).",
                    "speed:" + part.RelativeFolder, p, "animation"));
            // Only roles that set a speed are compared: [100, 110] is reported, [100, none] is
            // not.
            if (speeds.Where(s => s != null).Distinct().Count() > 1)
                items.Add(new CheckItem(false,
                    $"The animations have different speeds{tail}",
                    "In every one of the original pairs both halves play at one speed (229 of 229), " +
                    "so they stay together.",
                    "speeds:" + part.RelativeFolder, p, "animation"));

            for (var i = 0; i < part.Roles.Count; i++)
            {
                var file = part.Roles[i];
                var s = file.Settings;
                // Frame numbers are checked against this animation's own length, and "end"
                // resolves to it.
                var last = lastFrameOf(file.BinFile);
                // With one role the text says "its animation"; with more it names the role.
                var who = part.Roles.Count > 1 ? $"the {file.Role}'s " : "its ";

                // A moment past the animation's end never happens.
                foreach (var key in MomentKeys)
                    if (FrameOf(s[key], last) is { } at && at > last)
                        items.Add(new CheckItem(false,
                            $"{Cap(key)} at frame {at}{tail}",
                            $"But {who}animation ends at frame {last}: it never happens.",
                            "late:" + file.BinFile + ":" + key, p, "animation", i, last));

                // A span that ends before it starts, or opens past the end.
                foreach (var key in new[] { "hit window", "catch window", "can't be grabbed" })
                    if (s[key] is JsonObject span &&
                        FrameOf(span["from"], last) is { } a && FrameOf(span["to"], last) is { } b)
                        if (b < a)
                            items.Add(new CheckItem(true,
                                $"{Cap(key)} {a} to {b}{tail}",
                                "It ends before it starts, so it is never open.",
                                "span:" + file.BinFile + ":" + key, p, "animation", i, (int)a));
                        else if (a > last)
                            items.Add(new CheckItem(false,
                                $"{Cap(key)} from frame {a}{tail}",
                                $"But {who}animation ends at frame {last}: it never opens.",
                                "late:" + file.BinFile + ":" + key, p, "animation", i, last));

                // The four effect slots.
                if (s["windows"] is JsonArray ws)
                {
                    // More than four entries is reported, and the window order checks below still
                    // run on every entry.
                    if (ws.Count > 4)
                        items.Add(new CheckItem(true, $"{ws.Count} windows{tail}",
                            "An animation holds up to four windows (its record has four places).",
                            "windows:" + file.BinFile, p, "animation", i));
                    // Windows missing a from or to frame are skipped; only reversed ones are
                    // reported.
                    for (var w = 0; w < ws.Count; w++)
                        if (ws[w] is JsonObject wo && FrameOf(wo["from"], last) is { } wa && FrameOf(wo["to"], last) is { } wb)
                            if (wb < wa)
                                items.Add(new CheckItem(true, $"Window {w + 1} ({wo["what"]}) {wa} to {wb}{tail}",
                                    "It ends before it starts.", $"window:{file.BinFile}:{w}", p, "animation", i, (int)wa));
                }
                if (s["sounds"] is JsonArray snds)
                    for (var k = 0; k < snds.Count; k++)
                        if (snds[k] is JsonObject so && FrameOf(so["frame"], last) is { } frame && frame > last)
                        {
                            var name = so["sound"]?.ToString() ?? "";
                            // A name not in Spec.Sounds gives the default key 0, so it is still
                            // reported. Names whose key is 65536 or more are not.
                            var numeric = Spec.Sounds.FirstOrDefault(kv => kv.Value == name).Key;
                            if (numeric < 65536)
                                items.Add(new CheckItem(false, $"{name} at frame {frame}{tail}",
                                    $"But {who}animation ends at frame {last}: it never plays " +
                                    "(a few of the original animations have such leftovers).",
                                    $"sound:{file.BinFile}:{k}", p, "sounds", i, last));
                        }
            }

            // A second pass over the roles, because the replay check reads the damage frame of
            // every role in the part.
            for (var i = 0; i < part.Roles.Count; i++)
            {
                var f = part.Roles[i];
                var last = lastFrameOf(f.BinFile);
                // With a last frame of 60, a mark at 35 reaches 65 and is reported, while a mark
                // at 30 reaches exactly 60 and passes.
                if (FrameOf(f.Settings["replay mark"], last) is not { } mark) continue;
                // The damage frame comes from the first role that has one, not necessarily this
                // role. Here "end" becomes int.MaxValue, so it never triggers the late-mark case.
                // A mark equal to the damage frame is reported as late.
                var dmg = part.Roles.Select(r => FrameOf(r.Settings["damage frame"], int.MaxValue)).FirstOrDefault(x => x != null);
                // the replay runs 30 frames from the mark, so it has to fit in the animation
                if (mark + 30 > last)
                    items.Add(new CheckItem(false,
                        $"The replay mark at {mark}{tail}",
                        $"The replay runs to 30 frames after the mark, past the end of the animation ({last}); in the original moves it always fits.",
                        "replay-end:" + f.BinFile, p, "animation", i, (int)mark));
                else if (dmg is { } d && mark >= d)
                    items.Add(new CheckItem(false,
                        $"The replay mark at {mark}{tail}",
                        $"It is after the damage frame ({d}), so the replay misses the hit; the original marks are mostly 14 to 20 frames before it.",
                        "replay-late:" + f.BinFile, p, "animation", i, (int)mark));
            }
        }
        // An empty list means the move packed and no check found anything.
        return items;
    }

    /// <summary>
    /// An integer is used as is, the string "end" becomes last, and anything else gives null so the
    /// caller skips that check.
    /// </summary>
    private static long? FrameOf(JsonNode? n, int last)
    {
        if (PyJson.TryInt(n, out var v)) return v;
        return n is JsonValue w && w.TryGetValue<string>(out var s) && s == "end" ? last : null;
    }

    /// <summary>
    /// Walks nested objects by key; a missing key or a non-object along the way gives null.
    /// </summary>
    private static JsonNode? At(JsonObject o, string[] path)
    {
        JsonNode? cur = o;
        foreach (var key in path)
            cur = cur is JsonObject jo ? jo[key] : null;
        return cur;
    }

    /// <summary>
    /// Upper-cases only the first character ("hit window" becomes "Hit window"); an empty string is
    /// returned unchanged.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
