using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrovio.App.Services;

/// <summary>One song in Music files: the file, what it is (counted off the file itself), and what the tool
/// keeps about it: its names as the game shows them, its loop marks, and the mod it came from.</summary>
public sealed class MusicFileItem
{
    /// <summary>
    /// The full path. Name is the key in _songs.json, _info.json and _peaks.
    /// </summary>
    public required string File { get; init; }
    public string Name => Path.GetFileName(File);
    /// <summary>Null when the runtime isn't there or the file couldn't be read.</summary>
    public MusicInfo? Info { get; init; }
    /// <summary>"" when fine, else what is wrong with the file.</summary>
    public string Problem { get; init; } = "";
    public string Artist { get; init; } = "";
    public string Song { get; init; } = "";
    public string Album { get; init; } = "";
    public double? LoopFrom { get; init; }
    public double? LoopTo { get; init; }
    /// <summary>The mod it came with, and that mod's author.</summary>
    public string? From { get; init; }
    public string? Author { get; init; }

    /// <summary>The song's own name, else the file's.</summary>
    public string Title => Song.Length > 0 ? Song : Path.GetFileNameWithoutExtension(File);
    public string Length => Info?.LengthText ?? "";

    /// <summary>How it plays in a match: the start once, the loop again and again, the end at the finish.</summary>
    public string Parts
    {
        get
        {
            // Without the file's length, the loop end stands in, then 0.
            var total = Info?.Seconds ?? LoopTo ?? 0;
            var from = LoopFrom ?? 0;
            var to = LoopTo ?? total;
            var parts = new List<string>();
            // For example, 200 s with loop from 10 and loop to 180 gives START 10 s, LOOP 170 s,
            // END 20 s. With no marks it is one LOOP of the whole song.
            if (from > 0) parts.Add("START " + VideoShapes.Clock(from));
            parts.Add("LOOP " + VideoShapes.Clock(to - from));
            // END appears only when an end mark is set and falls before the song's end.
            if (to < total && LoopTo is not null) parts.Add("END " + VideoShapes.Clock(total - to));
            return string.Join(" · ", parts);
        }
    }
}

/// <summary>
/// The shared Music files folder: its songs, what is kept about each (_songs.json), their details counted
/// once and cached (_info.json), their waveforms (_peaks), and adding, renaming and removing them.
/// </summary>
public static class MusicFileLibrary
{
    /// <summary>The files taken as music.</summary>
    public static readonly string[] Extensions = [".wav", ".mp3", ".ogg", ".flac", ".m4a", ".aac", ".wma", ".opus"];

    /// <summary>
    /// Case-insensitive: ".MP3" counts.
    /// </summary>
    public static bool IsMusic(string file) => Extensions.Contains(Path.GetExtension(file).ToLowerInvariant());

    /// <summary>
    /// Reading and writing of _info.json and _songs.json goes through this lock, but only within
    /// this process.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Every song here, newest first, each counted off the file once.</summary>
    public static List<MusicFileItem> List(ToolHome home, RecompLink? link)
    {
        var found = new List<MusicFileItem>();
        if (!Directory.Exists(home.MusicFiles)) return found;
        // Without the runtime, a song not already cached is listed with no Info and nothing is
        // cached for it, so it is probed on a later listing.
        var readable = VideoFfmpeg.Ready(link);
        lock (Gate)
        {
            var cache = ReadJson(home, InfoFile);
            var songs = ReadJson(home, SongsFile);
            var changed = false;
            // Names starting with '_' are this class's own files. Newest write first.
            foreach (var file in Directory.GetFiles(home.MusicFiles)
                         .Where(f => IsMusic(f) && !Path.GetFileName(f).StartsWith('_'))
                         .OrderByDescending(System.IO.File.GetLastWriteTime))
            {
                var name = Path.GetFileName(file);
                var stamp = Stamp(file);
                MusicInfo? info = null;
                var problem = "";
                // Cached details are used only while the file's size and write time match the
                // stamp.
                if (cache[name] is JsonObject o && Text(o, "stamp") == stamp)
                {
                    info = InfoOf(o);
                    problem = Text(o, "problem");
                }
                else if (readable)
                {
                    info = MusicMedia.Probe(file, out var why);
                    problem = info is null ? why : "";
                    // Failures are cached as well, so a bad file isn't probed again until it
                    // changes.
                    cache[name] = CacheOf(info, why, stamp);
                    changed = true;
                }
                found.Add(Item(file, info, problem, songs[name] as JsonObject));
            }
            // Written only when something was probed. Entries for files that are gone stay in the
            // cache.
            if (changed) WriteJson(home, InfoFile, cache);
        }
        return found;
    }

    private static MusicFileItem Item(string file, MusicInfo? info, string problem, JsonObject? kept)
    {
        var from = kept?["from"] as JsonObject;
        return new MusicFileItem
        {
            File = file, Info = info, Problem = problem,
            Artist = Text(kept, "artist"), Song = Text(kept, "song"), Album = Text(kept, "album"),
            LoopFrom = Number(kept?["loop from"]), LoopTo = Number(kept?["loop to"]),
            From = from is null ? null : (Text(from, "name") + " " + Text(from, "version")).Trim(),
            Author = Text(kept, "author") is { Length: > 0 } a ? a : null,
        };
    }

    public static MusicFileItem? Find(ToolHome home, RecompLink? link, string name) =>
        List(home, link).FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private const string InfoFile = "_info.json";
    private const string SongsFile = "_songs.json";
    private static string PeaksFolder(ToolHome home) => Path.Combine(home.MusicFiles, "_peaks");

    private static string Stamp(string file)
    {
        var info = new FileInfo(file);
        // Length and UTC ticks: a change to either means a re-probe.
        return $"{info.Length}:{info.LastWriteTimeUtc.Ticks}";
    }

    private static string Text(JsonObject? o, string key) => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    private static double? Number(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

    private static MusicInfo? InfoOf(JsonObject o)
    {
        // A cached failure has no seconds, so it reads as no Info.
        if (o["seconds"] is not JsonValue) return null;
        double D(string k) => Number(o[k]) ?? 0;
        return new MusicInfo(D("seconds"), (int)D("rate"), (int)D("channels"), Text(o, "format"),
            Text(o, "artist"), Text(o, "title"), Text(o, "album"));
    }

    private static JsonObject CacheOf(MusicInfo? info, string why, string stamp)
    {
        var o = new JsonObject { ["stamp"] = stamp };
        if (info is null) { o["problem"] = why; return o; }
        o["seconds"] = info.Seconds; o["rate"] = info.Rate; o["channels"] = info.Channels; o["format"] = info.Format;
        o["artist"] = info.Artist; o["title"] = info.Title; o["album"] = info.Album;
        return o;
    }

    /// <summary>
    /// Any failure reads as empty; used only where nothing is written back.
    /// </summary>
    private static JsonObject ReadJson(ToolHome home, string file)
    {
        try
        {
            var path = Path.Combine(home.MusicFiles, file);
            return System.IO.File.Exists(path) ? JsonNode.Parse(System.IO.File.ReadAllText(path))?.AsObject() ?? [] : [];
        }
        catch { return []; }
    }

    // Read without swallowing a failure to read, so a file that can't be read now is never written back empty;
    // one that reads but doesn't parse holds nothing to keep.
    private static JsonObject ReadStrict(ToolHome home, string file)
    {
        var path = Path.Combine(home.MusicFiles, file);
        var text = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
        try { return text.Length > 0 ? JsonNode.Parse(text)?.AsObject() ?? [] : []; }
        catch { return []; }
    }

    private static void WriteJson(ToolHome home, string file, JsonObject json)
    {
        Directory.CreateDirectory(home.MusicFiles);
        var path = Path.Combine(home.MusicFiles, file);
        // Written to .new and moved over, so a failure mid-write never leaves the file half
        // written.
        System.IO.File.WriteAllText(path + ".new", json.ToJsonString(Indented) + "\n");
        System.IO.File.Move(path + ".new", path, overwrite: true);
    }

    // What is kept about one song, changed and written back.
    private static void Keep(ToolHome home, string name, Action<JsonObject, JsonObject> change)
    {
        lock (Gate)
        {
            var songs = ReadStrict(home, SongsFile);
            // The same object is added to songs and handed to change, so edits land in songs
            // directly.
            if (songs[name] is not JsonObject kept) songs[name] = kept = [];
            change(songs, kept);
            // An entry left empty is removed rather than kept as {}.
            if (kept.Count == 0) songs.Remove(name);
            WriteJson(home, SongsFile, songs);
        }
    }

    /// <summary>
    /// The song's own current name isn't taken, even when only its case is changed.
    /// </summary>
    private static bool Taken(ToolHome home, string name, string? except) =>
        System.IO.File.Exists(Path.Combine(home.MusicFiles, name))
        && !string.Equals(name, except, StringComparison.OrdinalIgnoreCase);

    /// <summary>The name a new file takes: its own, else the next free one along (song 2.mp3, song 3.mp3...).</summary>
    public static string FreeName(ToolHome home, string fileName, MusicFileItem? renaming)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        var last = stem.LastIndexOf(' ');
        var n = 2;
        // Stepping from a trailing number happens only when the name is taken. "song 2.mp3" taken
        // gives "song 3.mp3"; "song.mp3" taken gives "song 2.mp3".
        if (Taken(home, fileName, renaming?.Name) && last > 0 && int.TryParse(stem[(last + 1)..], out var had) && had > 0)
        { n = had + 1; stem = stem[..last]; }
        var name = fileName;
        while (Taken(home, name, renaming?.Name)) name = $"{stem} {n++}{ext}";
        return name;
    }

    /// <summary>Why a name won't do, or null: never empty, never with letters a file name can't have, never another song's.</summary>
    public static string? CheckName(ToolHome home, string fileName, MusicFileItem? renaming)
    {
        fileName = fileName.Trim();
        // ".mp3" alone has an empty stem and is refused.
        if (Path.GetFileNameWithoutExtension(fileName).Trim().Length == 0) return "A name is needed.";
        if (fileName.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            return "A file's name can't have \\ / : * ? \" < > or |.";
        if (Taken(home, fileName, renaming?.Name))
            return $"Another song in Music files is called {fileName}: type another name.";
        return null;
    }

    /// <summary>Copies of the files, under names that don't collide: the names they took.</summary>
    public static List<string> Add(ToolHome home, IEnumerable<string> files)
    {
        Directory.CreateDirectory(home.MusicFiles);
        var added = new List<string>();
        foreach (var file in files)
        {
            var name = FreeName(home, Path.GetFileName(file), null);
            var to = Path.Combine(home.MusicFiles, name);
            // No overwrite: a file that took the name meanwhile makes this throw.
            System.IO.File.Copy(file, to);
            // Now, so it lists first, its stamp changes and any old waveform is stale.
            System.IO.File.SetLastWriteTime(to, DateTime.Now);
            added.Add(name);
        }
        return added;
    }

    /// <summary>Another file in this one's place, under its name. True when its loop marks no longer fit the
    /// new file and were cleared.</summary>
    public static bool Replace(ToolHome home, RecompLink? link, MusicFileItem item, string file)
    {
        // Copied to .new and moved over, so item.File is never half written.
        System.IO.File.Copy(file, item.File + ".new", overwrite: true);
        System.IO.File.Move(item.File + ".new", item.File, overwrite: true);
        System.IO.File.SetLastWriteTime(item.File, DateTime.Now);
        DropPeaks(home, item.Name);
        // The new stamp makes Find probe the new file, when the runtime is there.
        var now = Find(home, link, item.Name);
        var seconds = now?.Info?.Seconds;
        // Cleared when there are marks and the new length is unknown or a mark lies past it. For
        // example, loop to 95 s against a 90 s file.
        var cleared = (item.LoopFrom is not null || item.LoopTo is not null)
                      && (seconds is null || (item.LoopTo ?? 0) > seconds || (item.LoopFrom ?? 0) > seconds);
        if (cleared)
            Keep(home, item.Name, (_, kept) => { kept.Remove("loop from"); kept.Remove("loop to"); });
        return cleared;
    }

    /// <summary>A copy under a name of its own, with what is kept about it; the name it took.</summary>
    public static string Duplicate(ToolHome home, MusicFileItem item, string name)
    {
        name = name.Trim();
        // No overwrite: an existing file of that name makes this throw before anything is kept.
        System.IO.File.Copy(item.File, Path.Combine(home.MusicFiles, name));
        Keep(home, name, (songs, kept) =>
        {
            if (songs[item.Name] is JsonObject original)
                foreach (var (key, value) in original)
                    kept[key] = value?.DeepClone();
        });
        return name;
    }

    /// <summary>The file renamed; what is kept about it and every music theme choosing it follow.</summary>
    public static void Rename(ToolHome home, MusicFileItem item, string name)
    {
        name = name.Trim();
        // The file moves before its entry, so a failed move leaves the entry where it was.
        System.IO.File.Move(item.File, Path.Combine(home.MusicFiles, name));
        Keep(home, name, (songs, kept) =>
        {
            if (songs[item.Name] is JsonObject original)
            {
                songs.Remove(item.Name);
                foreach (var (key, value) in original)
                    kept[key] = value?.DeepClone();
            }
        });
        // The waveform is kept under the name, so the old one goes and the new name's is made
        // again when asked for.
        DropPeaks(home, item.Name);
        foreach (var theme in MusicThemeLibrary.List(home))
            MusicThemeLibrary.RenameFile(theme, item.Name, name);
    }

    /// <summary>The file, what is kept about it and its waveform.</summary>
    public static void Delete(ToolHome home, MusicFileItem item)
    {
        // Deleted first: if that throws, what is kept about it stays.
        System.IO.File.Delete(item.File);
        Keep(home, item.Name, (songs, _) => songs.Remove(item.Name));
        DropPeaks(home, item.Name);
    }

    /// <summary>The music themes choosing this file.</summary>
    public static IReadOnlyList<string> UsedBy(ToolHome home, string name)
        => MusicThemeLibrary.List(home)
            .Where(t => t.Entries.Values.Any(f => f.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .Select(t => t.Name).ToList();

    private static string PeaksPath(ToolHome home, string name) => Path.Combine(PeaksFolder(home), name + ".peaks");
    private static void DropPeaks(ToolHome home, string name)
    {
        if (System.IO.File.Exists(PeaksPath(home, name))) System.IO.File.Delete(PeaksPath(home, name));
    }

    /// <summary>The number of columns a waveform is kept at.</summary>
    public const int PeakCount = 2000;

    /// <summary>The waveform kept for the file, while the file hasn't changed since; null otherwise.</summary>
    public static byte[]? KeptPeaks(ToolHome home, MusicFileItem item)
    {
        var path = PeaksPath(home, item.Name);
        // Valid only while at least as new as the file. Add and Replace set the file's time to
        // now, so older waveforms lapse.
        return System.IO.File.Exists(path) && System.IO.File.GetLastWriteTimeUtc(path) >= System.IO.File.GetLastWriteTimeUtc(item.File)
            ? System.IO.File.ReadAllBytes(path) : null;
    }

    /// <summary>The waveform, decoded off the file and kept for next time.</summary>
    public static byte[] MakePeaks(ToolHome home, MusicFileItem item)
    {
        // Throws with the file's name and the reason.
        var pcm = MusicMedia.Decode(item.File, out var why) ?? throw new InvalidOperationException(item.Name + " " + why);
        var peaks = MusicMedia.Peaks(pcm, PeakCount);
        Directory.CreateDirectory(PeaksFolder(home));
        System.IO.File.WriteAllBytes(PeaksPath(home, item.Name), peaks);
        return peaks;
    }

    /// <summary>The song's names and loop marks, kept.</summary>
    public static void SaveSong(ToolHome home, MusicFileItem item, string artist, string song, string album,
        double? loopFrom, double? loopTo)
        => Keep(home, item.Name, (_, kept) =>
        {
            kept["artist"] = artist.Trim();
            kept["song"] = song.Trim();
            kept["album"] = album.Trim();
            // Rounded to three decimals (milliseconds). A null mark removes the key.
            if (loopFrom is { } f) kept["loop from"] = Math.Round(f, 3); else kept.Remove("loop from");
            if (loopTo is { } t) kept["loop to"] = Math.Round(t, 3); else kept.Remove("loop to");
            // The other keys are always set, even to "", so a saved song keeps its entry.
            kept["saved"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
        });

    /// <summary>A song's entry as the game reads it: its file, names and marks.</summary>
    internal static JsonObject SongJson(MusicFileItem item, string file)
    {
        // Empty names and unset marks are left out.
        var o = new JsonObject { ["file"] = file };
        if (item.Song.Length > 0) o["song"] = item.Song;
        if (item.Artist.Length > 0) o["artist"] = item.Artist;
        if (item.Album.Length > 0) o["album"] = item.Album;
        if (item.LoopFrom is { } f) o["loop from"] = f;
        if (item.LoopTo is { } t) o["loop to"] = t;
        return o;
    }

    /// <summary>One song as a mod: its mod.json and the file.</summary>
    public static (JsonObject json, List<(string, string)> files) SongMod(ToolHome home, MusicFileItem item, string author, string version)
    {
        var by = WorkLibrary.IdPart(author);
        // No leading dot when the author part is empty.
        var id = (by.Length > 0 ? by + "." : "") + WorkLibrary.IdPart(item.Title) + "-song";
        var json = new JsonObject
        {
            ["name"] = item.Title, ["id"] = id, ["category"] = MusicThemeLibrary.Category,
            ["author"] = item.Author ?? author, ["version"] = version,
            ["music song"] = SongJson(item, "music/" + item.Name),
        };
        // The package path is the same one named in "file" above.
        return (json, [("music/" + item.Name, item.File)]);
    }

    /// <summary>A file a mod brings, into Music files: the one already here when it's the same file, else a copy
    /// under a free name, kept with the song's names and marks and the mod it came from. The name it has here.</summary>
    internal static string? Bring(ToolHome home, DownloadedMod mod, string source, JsonObject? details)
    {
        if (!System.IO.File.Exists(source) || !IsMusic(source)) return null;
        Directory.CreateDirectory(home.MusicFiles);
        var name = Path.GetFileName(source);
        var have = Path.Combine(home.MusicFiles, name);
        // Same name and same length count as the same file; contents aren't compared.
        if (System.IO.File.Exists(have) && new FileInfo(have).Length == new FileInfo(source).Length)
            return name;
        name = FreeName(home, name, null);
        System.IO.File.Copy(source, Path.Combine(home.MusicFiles, name));
        Keep(home, name, (_, kept) =>
        {
            foreach (var key in new[] { "song", "artist", "album", "loop from", "loop to" })
                if (details?[key] is JsonValue v) kept[key] = v.DeepClone();
            kept["from"] = mod.FromJson();
            if (mod.Author.Length > 0) kept["author"] = mod.Author;
        });
        return name;
    }

    /// <summary>A song mod's song, into Music files.</summary>
    public static string? ImportSong(ToolHome home, RecompLink? link, DownloadedMod mod)
    {
        if (DownloadLibrary.ModJson(mod)["music song"] is not JsonObject song
            || song["file"] is not JsonValue fv || !fv.TryGetValue<string>(out var rel)) return null;
        var root = Path.GetFullPath(mod.Folder);
        // Ending the root with a separator stops a sibling folder such as "Mod2" passing as inside
        // "Mod".
        root = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var source = Path.GetFullPath(Path.Combine(mod.Folder, rel));
        return source.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? Bring(home, mod, source, song) : null;
    }

    /// <summary>The songs a mod brought that no music theme chooses any more.</summary>
    public static void RemoveBrought(ToolHome home, DownloadedMod mod)
    {
        // Every file any music theme chooses, case-insensitively.
        var used = MusicThemeLibrary.List(home).SelectMany(t => t.Entries.Values).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var songs = ReadJson(home, SongsFile);
        foreach (var (name, kept) in songs.ToList())
            if (kept?["from"]?["id"]?.ToString() == mod.Id && !used.Contains(name))
            {
                // File, then entry, then waveform; only songs whose "from" id is this mod's.
                var path = Path.Combine(home.MusicFiles, name);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                Keep(home, name, (all, _) => all.Remove(name));
                DropPeaks(home, name);
            }
    }
}
