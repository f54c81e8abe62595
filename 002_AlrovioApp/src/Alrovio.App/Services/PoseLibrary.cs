using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.Core.Pose;

namespace Alrovio.App.Services;

/// <summary>A pose kept in the tool's library: its copy and the file it lives in.</summary>
public sealed record SavedPose(string Name, string File, PoseCopy Pose);

/// <summary>
/// The poses there are — kept in their own folder under the tool, so a pose kept for one
/// character isn't lost when that character is. A pose is a list of numbers per bone.
/// </summary>
public sealed class PoseLibrary
{
    private readonly string _folder;
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Poses live under the tool's root rather than beside any character.
    /// </summary>
    public PoseLibrary(ToolHome home) => _folder = Path.Combine(home.Root, "poses");

    /// <summary>Every pose kept, oldest first.</summary>
    public IReadOnlyList<SavedPose> All()
    {
        if (!Directory.Exists(_folder)) return [];
        var found = new List<(DateTime kept, SavedPose pose)>();
        foreach (var file in Directory.GetFiles(_folder, "*.json"))
        {
            try
            {
                var o = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
                // Creation time orders the list. Ties fall back to the ordinal path, so the order
                // is the same on every call.
                found.Add((File.GetCreationTimeUtc(file),
                    new SavedPose(o["name"]?.ToString() ?? Path.GetFileNameWithoutExtension(file), file, Read(o))));
            }
            catch { } // a damaged pose is skipped rather than spoiling the whole list
        }
        return found.OrderBy(x => x.kept).ThenBy(x => x.pose.File, StringComparer.Ordinal)
            .Select(x => x.pose).ToList();
    }

    /// <summary>Keeps a pose and gives it a name: the one given, or "My pose 2"-style when none.</summary>
    public SavedPose Save(PoseCopy pose, string? name = null)
    {
        Directory.CreateDirectory(_folder);
        // Taken names are compared ignoring case. Each save reads every pose file.
        var taken = All().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(name))
        {
            var n = 1; while (taken.Contains($"My pose {n}")) n++;
            name = $"My pose {n}";
        }
        // Characters that can't be in a file name become '_'. The kept name itself is unchanged.
        var stem = new string(name!.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        var file = Path.Combine(_folder, stem + ".json");
        // A taken "Run.json" makes the file "Run (2).json", then "Run (3).json".
        for (var n = 2; File.Exists(file); n++) file = Path.Combine(_folder, $"{stem} ({n}).json");
        Write(file, name!, pose);
        return new SavedPose(name!, file, pose);
    }

    public SavedPose Rename(SavedPose pose, string name)
    {
        // Only the name inside the file changes. The file keeps its path, and the new name isn't
        // checked against others.
        Write(pose.File, name, pose.Pose);
        return pose with { Name = name };
    }

    public void Delete(SavedPose pose) { if (File.Exists(pose.File)) File.Delete(pose.File); }

    private static void Write(string file, string name, PoseCopy pose)
    {
        var turns = new JsonObject();
        var places = new JsonObject();
        // Only bones holding a key are written, keyed by index. "bones" records the full length so
        // Read can restore the empty slots as null.
        for (var i = 0; i < pose.Rotations.Length; i++)
            if (pose.Rotations[i] is { } t) turns[i.ToString(CultureInfo.InvariantCulture)] = new JsonArray((JsonNode)t.X, (JsonNode)t.Y, (JsonNode)t.Z);
        for (var i = 0; i < pose.Positions.Length; i++)
            if (pose.Positions[i] is { } p) places[i.ToString(CultureInfo.InvariantCulture)] = new JsonArray((JsonNode)p.X, (JsonNode)p.Y, (JsonNode)p.Z);
        var o = new JsonObject { ["name"] = name, ["bones"] = pose.Rotations.Length, ["turns"] = turns, ["places"] = places };
        var part = file + ".new"; // never half a pose on disk
        File.WriteAllText(part, o.ToJsonString(Indented) + "\n");
        File.Move(part, file, overwrite: true);
    }

    private static PoseCopy Read(JsonObject j)
    {
        // A missing "bones", "turns" or "places" throws, and All then skips that pose.
        var n = (int)j["bones"]!;
        return new PoseCopy(Keys(j["turns"]!, n), Keys(j["places"]!, n));
    }

    private static Key?[] Keys(JsonNode node, int n)
    {
        var arr = new Key?[n];
        if (node is JsonObject o)
            foreach (var (k, v) in o)
                if (int.TryParse(k, out var i) && i >= 0 && i < n && v is JsonArray a && a.Count == 3)
                    arr[i] = new Key(0, (short)(int)a[0]!, (short)(int)a[1]!, (short)(int)a[2]!);
        return arr;
    }
}
