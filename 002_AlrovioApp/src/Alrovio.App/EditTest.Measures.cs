using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.App;

/// <summary>Drives the editor's view models the way a person would. Any wait
/// spins the UI loop, so the work a click queued completes in order.</summary>
public static partial class EditTest
{
    static string Describe(FieldRow r) => r switch
    {
        InfoRow i => $"{r.Label} = {i.Value}",
        UnusedRow => $"{r.Label}: unused",
        NumberRow n => $"{r.Label} {n.Text}",
        ChoiceRow c => $"{r.Label}: {c.Value}",
        SwitchRow s => $"{r.Label} {(s.Value ? "on" : "off")}",
        FrameRow f => $"{r.Label} {f.Text}",
        SpanRow s => $"{r.Label}: {(s.IsRange ? $"{s.From}-{s.To}" : s.Mode)}",
        WindowRow w => $"{w.From}-{w.To} {w.What}",
        SoundRow s => $"{s.Frame} {s.Sound}{(s.HasSlots ? " " + s.ValuesText : "")}"
                      + (s.FirstTimeOnly ? " (first time)" : ""),
        CameraKeyRow k => $"key {k.Frame}: eye {k.Eye}",
        TextRow t => $"{r.Label}: {t.Value}",
        PickRow p => $"{r.Label}: {p.Selected?.Text}",
        SetRow s => $"{r.Label}: {s.Selected?.Text}",
        AreasRow a => $"{r.Label}: " + string.Join(" ", a.Cells.Select(c => $"{c.Name} {c.Value}")),
        _ => r.Label,
    };

    static void Check(bool ok, string what, ref int fails)
    {
        // "ok" is padded to the width of "FAIL" so the lines stay aligned.
        Console.WriteLine("  " + (ok ? "ok  " : "FAIL") + " " + what);
        if (!ok) fails++;
    }

    /// <summary>Every camera key row in the editor's sections.</summary>
    static List<CameraKeyRow> CameraKeys(EditorViewModel ed) =>
        ed.Sections.SelectMany(s => s.Rows).OfType<CameraKeyRow>().ToList();

    /// <summary>
    /// This throws when the editor holds no camera key row.
    /// </summary>
    static CameraKeyRow CameraKey(EditorViewModel ed) => CameraKeys(ed)[0];

    static bool KeyIs(string eye, string at, EditorViewModel ed)
    {
        // Both sides are compared as text rounded to four places. With no fight shot the result is
        // false.
        if (ed.FightShot is { } k)
            return $"{k.Eye.X:0.####}, {k.Eye.Y:0.####}, {k.Eye.Z:0.####}" == Round(eye)
                && $"{k.Aim.X:0.####}, {k.Aim.Y:0.####}, {k.Aim.Z:0.####}" == Round(at);
        return false;
    }

    /// <summary>Rounds each comma-separated number to at most four places.</summary>
    internal static string Round(string xyz) =>
        string.Join(", ", xyz.Split(',').Select(x =>
            double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)
                .ToString("0.####")));

    internal static double KeyDist(EditorViewModel.PathKey k) =>
        (k.Eye - k.At).Length;

    /// <summary>
    /// Spins the UI loop until the task completes, and never returns if it never does. The last
    /// RunJobs drains work queued by the task's own completion.
    /// </summary>
    internal static void UiSettles(System.Threading.Tasks.Task task)
    {
        while (!task.IsCompleted)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // Without the short sleep the wait loop would busy-spin between job runs.
            System.Threading.Thread.Sleep(10);
        }
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Truncation happens twice, in the cast and in the integer halving, and the result is never
    /// below 1. For hit 100: 300 - 70 - 80 = 150, doubled gives 300. For hit 0: 150 - 120 - 80 is
    /// negative, clamps to 0, and the result becomes 1.
    /// </summary>
    internal static int HandlingFrames(int hit) =>
        Math.Max(1, 2 * Math.Max(0, (int)(1.5 * hit + 150) - (240 - hit) / 2 - 80));

    /// <summary>Atan2 of y and x, in degrees.</summary>
    internal static double AngleDeg(double y, double x) =>
        Math.Atan2(y, x) * 180.0 / Math.PI;

    /// <summary>The largest distance between the two poses at points 29, 30,
    /// 39 and 40.</summary>
    internal static double OverFeet(Posed a, Posed b) =>
        new[] { 29, 30, 39, 40 }.Select(k => (a.Point(k) - b.Point(k)).Length).Max();

    /// <summary>The heading from point 25 to point 35, in degrees.</summary>
    internal static double FrontAngle(Posed a) =>
        Math.Atan2(a.Point(35).X - a.Point(25).X, a.Point(35).Z - a.Point(25).Z)
        * 180.0 / Math.PI;

    /// <summary>The largest distance between each point's partner in the first
    /// pose and that point of the second pose mirrored side to side; point 41
    /// is left out.</summary>
    internal static double Reached(Posed a, Posed b) =>
        Enumerable.Range(3, 38).Where(k => k != 41)
            .Select(k => (a.Point(PoseKeys.Partner(k))
                          - new Vec3d(-b.Point(k).X, b.Point(k).Y, b.Point(k).Z)).Length)
            .Max();

    /// <summary>The largest distance between matching points of the two poses.</summary>
    internal static double Clearance(Posed a, Posed b) =>
        Enumerable.Range(1, 40).Select(k => (a.Point(k) - b.Point(k)).Length).Max();

    /// <summary>The largest distance between matching points, each measured
    /// from its pose's point 1.</summary>
    internal static double Influence(Posed a, Posed b) =>
        Enumerable.Range(1, 40)
            .Select(k => (a.Point(k) - a.Point(1) - (b.Point(k) - b.Point(1))).Length)
            .Max();

    /// <summary>As <see cref="Reached"/>, but with each point measured from its
    /// pose's point 1.</summary>
    internal static double ReachGap(Posed a, Posed b) =>
        Enumerable.Range(3, 38).Where(k => k != 41)
            .Select(k => (a.Point(PoseKeys.Partner(k)) - a.Point(1)
                          - new Vec3d(-(b.Point(k) - b.Point(1)).X,
                                      (b.Point(k) - b.Point(1)).Y, (b.Point(k) - b.Point(1)).Z))
                         .Length)
            .Max();

    /// <summary>
    /// Degrees become radians times 4096, rounded: 90 gives 6434. Angles beyond about ±458 degrees
    /// fall outside the range of short.
    /// </summary>
    internal static short Sh(double deg) =>
        (short)Math.Round(deg * Math.PI / 180 * 4096);

    /// <summary>
    /// This only inverts Sh up to rounding, so 6434 comes back as about 90.0008.
    /// </summary>
    internal static double Deg(short s) => s / 4096.0 * 180 / Math.PI;

    internal static double Rad(double deg) => deg * Math.PI / 180;

    /// <summary>The largest distance moved by points 29, 30, 39 and 40.</summary>
    internal static double Travel(Posed a, Posed b) =>
        new[] { 29, 30, 39, 40 }.Select(j => (a.Point(j) - b.Point(j)).Length).Max();

    /// <summary>
    /// This is null when "impact" is absent or not an integer.
    /// </summary>
    internal static int? Slot(int r, JsonObject s) =>
        s["impact"] is JsonValue v && PyJson.TryInt(v, out var i) ? (int?)(int)i : null;

    /// <summary>
    /// A missing "sounds" array gives an empty list. Entries that are not objects are skipped, and
    /// entries without an integer frame give -1.
    /// </summary>
    internal static List<int> Sounds(JsonObject s) =>
        (s["sounds"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(e => e["frame"] is JsonValue v && PyJson.TryInt(v, out var i) ? (int)i : -1).ToList();
}
