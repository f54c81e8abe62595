using System.Text.Json;
using System.Text.Json.Nodes;
namespace Alrovio.App.Services;

//@ Where an author's exports are recorded. The versions go in about.json beside the move (exported: [versions]),
//@ or, for a song without a move folder, in exported.json in the home folder, keyed by the song:
//@   exported.json: {
//@     "Temple in the Forest-Odyssey": ["2.1.0", "2.1.1", "2.2"],
//@     "Once More": ["2.1.0", "2.1.1", "2.2"]
//@   }
public static class ExportVersions
{
    /// <summary>
    /// A missing file, bad JSON or an entry that is not a string gives an empty list instead of
    /// throwing. Folder wins over home and song.
    /// </summary>
    public static IReadOnlyList<string> Of(string? folder, string? home = null, string? song = null)
    {
        try
        {
            return (folder != null ? Read(Path.Combine(folder, "about.json"))?["exported"]
                 : home != null && song != null ? Read(Path.Combine(home, "exported.json"))?[song] : null)
                is JsonArray a ? a.Select(v => v?.GetValue<string>()).OfType<string>().ToList() : [];
        }
        catch { return []; }
    }

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public static void Add(string version, string? folder, string? home = null, string? song = null)
    {
        // With no folder, both home and song must be given.
        var file = folder != null ? Path.Combine(folder, "about.json") : Path.Combine(home!, "exported.json");
        var doc = Read(file) ?? [];
        var versions = doc[folder != null ? "exported" : song!] as JsonArray ?? [];
        // A version already listed is not added twice, but the file is still written again.
        if (!versions.Any(v => v?.GetValue<string>() == version)) versions.Add(version);
        // The array read from doc still has doc as its parent, and putting that same node back
        // would throw, so a copy goes in.
        doc[folder != null ? "exported" : song!] = versions.DeepClone();
        // Other keys in the file are kept as read.
        File.WriteAllText(file, doc.ToJsonString(Indented) + "\n");
    }

    static JsonObject? Read(string file) =>
        File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))?.AsObject() : null;

    //@ "2.1" → [2, 1], anything else → null. Whole numbers only: "2.1a" is not a version.
    public static int[]? Parse(string version)
    {
        var parts = version.Trim().Split('.');
        // Split always gives at least one part, so "" and "2..1" fail on an empty part. Six digits
        // at most keeps int.Parse from overflowing.
        return parts.Length > 0 && !parts.Any(p => p.Length == 0 || !p.All(char.IsDigit) || p.Length > 6)
            ? parts.Select(int.Parse).ToArray() : null;
    }

    public static int Compare(int[] a, int[] b)
    {
        // Missing parts count as 0, so [2] and [2, 0] compare equal.
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    //@ The highest version of a set. None names one → null.
    public static string? Last(IReadOnlyList<string> versions) =>
        versions.Select(v => (v, p: Parse(v))).Where(t => t.p != null)
                .OrderBy(t => t.p, Comparer<int[]>.Create(Compare)).Select(t => t.v).LastOrDefault();

    //@ One up from the highest: "1.9, 2.0" →"2.1"; the first version →"1.0".
    public static string Next(IReadOnlyList<string> versions)
    {
        var last = Last(versions);
        if (last == null || Parse(last) is not { } p) return "1.0";
        p[^1]++;
        return string.Join('.', p);
    }

    //@ Whether a version choice can go on: empty for one that can, else why not.
    public static string? Problem(string version, IReadOnlyList<string> versions)
    {
        if (Parse(version) is not { } mine)
            return "A version is numbers with dots, as 1.0 or 1.2.1";
        // Contains compares strings, so "2" against an existing "2.0" gets "Pick one higher"
        // rather than "already used".
        if (Last(versions) is { } last && Parse(last) is { } highest && Compare(mine, highest) <= 0)
            return versions.Contains(version.Trim())
                ? $"{version.Trim()} is already used. Pick a higher one"
                : $"Pick one higher than {last}";
        return "";
    }
}
