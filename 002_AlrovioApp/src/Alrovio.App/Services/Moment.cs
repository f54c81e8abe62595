using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.App.Services;

// One marked stretch of an animation: what it labels, where it falls on the
// timeline, and which part of the move file holds it (Key says whether it is
// a top-level time, a "from X to Y" block, or an entry in one of the two
// lists, windows and sounds; Index says which list entry - the file can list
// the same sound or the same window twice, so a moment's position in the
// timeline cannot be what ties the label back to the file).
public sealed record Moment(
    string Label, int From, int To, MomentKind Kind, string Key, int Index = -1)
{
    /// <summary>
    /// Only "whole animation" spans set this to false.
    /// </summary>
    public bool Draggable { get; init; } = true;
}

public sealed class RoleAnimation
{
    public required int Index { get; init; }
    public required string Role { get; init; }
    public required Clip Clip { get; init; }
    public required int Speed { get; init; }
    public required bool Loop { get; init; }
    public required IReadOnlyList<Moment> Moments { get; init; }
    public required IReadOnlyList<int> KeyFrames { get; init; }
    public int LastFrame => Clip.LastFrame;
}

public sealed class LoadedAnimation
{
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required IReadOnlyList<RoleAnimation> Roles { get; init; }
    public required Start[] Starts { get; init; }
    public string? PlacementNote { get; init; }
    public Start[]? DivePath { get; init; }

    public LoadedAnimation WithStarts(Start[] starts, string note, Start[]? divePath = null) =>
        new() { Name = Name, Kind = Kind, Roles = Roles, Starts = starts, PlacementNote = note, DivePath = divePath };

    // Where role i stands at a frame. A role whose index is 0 follows the dive
    // path when there is one, a step per frame scaled by the role's speed;
    // every other role keeps its own start.
    public Start StartAt(int i, double frame)
    {
        var s = Starts[Math.Min(i, Starts.Length - 1)];
        // Roles[i].Index is the role's place in the part's roles, not its place in the shown list.
        if (DivePath is { Length: > 0 } path && Roles[i].Index == 0)
            return path[Math.Clamp((int)Math.Floor(frame * 100 / Roles[i].Speed + 1e-6), 0, path.Length - 1)];
        return s;
    }

    // Clips are kept by bin file in the dictionary passed in, so roles that
    // share a file share one clip.
    public static LoadedAnimation From(PartDoc part, IReadOnlyList<int> shown, string name, Skeleton skeleton,
        Dictionary<string, Clip> clips)
    {
        var roles = new List<RoleAnimation>();
        foreach (int index in shown)
        {
            var role = part.Roles[index];
            // Clips are cached by BinFile, so a file is read once per dictionary.
            if (!clips.TryGetValue(role.BinFile, out var clip))
                clips[role.BinFile] = clip = Clip.Read(role.Bin, skeleton);
            var settings = role.Settings;
            roles.Add(new()
            {
                Index = index, Role = role.Role, Clip = clip,
                Speed = PyJson.TryInt(settings["speed"], out long s) && s > 0 ? (int)s : 100,
                Loop = settings["loop"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b) && b,
                Moments = MomentsOf(settings, clip.LastFrame),
                KeyFrames = clip.KeyFrames(),
            });
        }
        // DivePath is left unset here; only WithStarts sets it.
        var (starts, note) = Placement.For(part.Type, roles.Count);
        return new() { Name = name, Kind = part.Type, Roles = roles, Starts = starts, PlacementNote = note };
    }

    private static int? Frame(System.Text.Json.Nodes.JsonNode? v, int last)
    {
        if (v is System.Text.Json.Nodes.JsonValue jv)
        {
            // "end" stands for the clip's last frame. Any other value gives null and the mark is
            // dropped.
            if (PyJson.TryInt(jv, out long n)) return (int)n;
            if (jv.TryGetValue<string>(out var s) && s == "end") return last;
        }
        return null;
    }

    // The editable times in one role's animation settings - exactly which
    // move fields become timeline marks. Index is the entry's position in the
    // windows and sounds lists, not the moment's place in the returned list.
    private static IReadOnlyList<Moment> MomentsOf(System.Text.Json.Nodes.JsonObject s, int last)
    {
        var list = new List<Moment>();
        void Point(string key, string label)
        {
            if (Frame(s[key], last) is int t) list.Add(new($"{label} {t}", t, t, MomentKind.Point, key));
        }
        void Span(string key, string label)
        {
            // a span can say "whole animation" instead of two frames; it
            // covers the whole clip and cannot be dragged
            if (s[key] is System.Text.Json.Nodes.JsonValue jv && jv.TryGetValue<string>(out var w) && w == "whole animation")
                list.Add(new(label, 0, last, MomentKind.Span, key) { Draggable = false });
            else if (s[key] is System.Text.Json.Nodes.JsonObject o && Frame(o["from"], last) is int a && Frame(o["to"], last) is int b)
                list.Add(new($"{label} {a}-{b}", a, b, MomentKind.Span, key));
        }
        // The order of these calls sets the order of the moments in the list.
        Span("hit window", "hit window");
        Span("catch window", "catch window");
        Span("can't be grabbed", "can't be grabbed");
        Point("takeoff", "takeoff");
        Point("landing", "landing");
        Point("replay mark", "replay mark");
        Point("impact", "impact");
        Point("damage frame", "damage");
        Point("release", "release");
        Point("pushed together until", "pushed together until");
        if (s["windows"] is System.Text.Json.Nodes.JsonArray wa)
            for (int i = 0; i < wa.Count; i++)
                if (wa[i] is System.Text.Json.Nodes.JsonObject win && Frame(win["from"], last) is int a
                    && Frame(win["to"], last) is int b)
                    list.Add(new(win["what"]?.ToString() ?? "window", a, b, MomentKind.Window, "windows", i));
        if (s["sounds"] is System.Text.Json.Nodes.JsonArray sa)
            for (int i = 0; i < sa.Count; i++)
                if (sa[i] is System.Text.Json.Nodes.JsonObject so && Frame(so["frame"], last) is int t)
                    list.Add(new(so["sound"]?.ToString() ?? "sound", t, t, MomentKind.Sound, "sounds", i));
        return list;
    }
}
