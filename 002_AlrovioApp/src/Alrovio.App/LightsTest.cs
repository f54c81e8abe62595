using System.Globalization;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Avalonia.Media;

namespace Alrovio.App;

/// <summary>
/// Lights tests. `--selftest-lights` reads the game's own arenas through the linked recomp: each one's light sets are read
/// and written back byte for byte. It also works on a mod's model file: its own lights are read and written back, a light
/// is added and one taken out, and lights are given to a model that has none. The editor checks (`testrun lights`,
/// `testrun crowd-sets`) drive the Lights tab.
/// </summary>
internal static class LightsTest {
    /// <summary>
    /// Returns 0 when every check passes, 1 when any fails, and 2 when the recomp is not linked.
    /// </summary>
    public static int Run(string modelFile) {
        int fails = 0;
        void Fail(bool ok, string what) { Console.WriteLine((ok ? "ok    " : "FAIL  ") + what); if (!ok) fails++; }
        var (link, why) = RecompLink.Check(ToolHome.Find().RecompFolder);
        // The exit code 2 means nothing was tested, which keeps it apart from 1, one or more
        // checks failed.
        if (link == null) { Console.WriteLine("--selftest-lights reads the original arenas: link the recomp first (" + why + ")"); return 2; }
        fails = 0;
        var game = link.OpenGame();

        // each of the game's own arenas reads, keeps its sets and goes back the same
        int[] sets = [7, 9, 6, 7, 10, 3, 7, 12, 2, 6, 7, 10];
        // An arena that does not read counts as -1, so it shows in the list and fails the
        // comparison.
        List<int> counts = Enumerable.Range(0, 12).Select(v => ArenaLightsFile.ReadGame(game, v)?.Sets.Count ?? -1).ToList();
        Fail(counts.SequenceEqual(sets), $"original 12 arenas' light sets: {string.Join(", ", counts)}");
        int round = 0;
        foreach (int v in Enumerable.Range(0, 12)) {
            byte[] lit = ArenaLightsFile.GameLit(game, v);
            var back = ArenaLights.FromLit(lit);
            byte[] written = back.ToLit();
            if (written.AsSpan().SequenceEqual(lit)) { round++; continue; }
            // If one array is a prefix of the other, no byte differs. The default then reports the
            // shorter length as the first difference.
            int at = Enumerable.Range(0, Math.Min(lit.Length, written.Length)).FirstOrDefault(i => lit[i] != written[i], Math.Min(lit.Length, written.Length));
            Console.WriteLine($"      {GameArenas.Name(v)}: {written.Length} bytes written, {lit.Length} original; first difference at {at:X}");
        }
        Fail(round == 12, $"each one's lights read and written back by the tool: the original own bytes ({round} of 12)");
        var first = ArenaLightsFile.ReadGame(game, 4)!;
        // OfType skips empty (null) slots. Max throws if arena 4 has no lights at all.
        int max = first.Sets.SelectMany(s => s.Slots).OfType<ArenaLight>().Max(l => l.Keys.Count);
        Fail(max == 161, $"The Dragon House's firelight: {max} keys");
        // The lights go through a JSON string rather than the node itself, so the text form is
        // tested too.
        var back2 = ArenaLights.FromJson(JsonNode.Parse(first.ToJson().ToJsonString())!);
        Fail(back2 != null && back2.Same(first), "through the tool's lights.json and back: the same lights");

        // a mod's model: the model's own lights read, and going back the same is the model's own file, byte for byte
        byte[] model = File.ReadAllBytes(modelFile);
        var own = ArenaLightsFile.ReadModel(model)!;
        Fail(own.Sets.Count == ArenaModelFacts.Read(modelFile, out _)!.LightSets, $"the model's own lights: {own.Sets.Count} sets");
        byte[] round2 = ArenaLightsFile.WriteModel(model, own);
        Fail(model.AsSpan().SequenceEqual(round2), "written back unchanged: the same file, byte for byte");

        // a point light added: written at the scene's end, the other parts moved whole, and the model still reads
        var (s0, k0) = Enumerable.Range(0, own.Sets.Count).SelectMany(s => Enumerable.Range(0, 3).Select(k => (s, k))).First(p => own.Sets[p.s].Slots[p.k] == null);
        var bigger = own.WithSet(s0, own.Sets[s0].With(k0, ArenaLight.New(LightKind.Point)));
        byte[] model2 = ArenaLightsFile.WriteModel(model, bigger);
        var back3 = ArenaLightsFile.ReadModel(model2);
        // The header pairs at 24, 48 and 56 are each an offset and a length. The check compares
        // the bytes they point to, so a part may move as long as its contents stay whole.
        bool parts = new[] { 24, 48, 56 }.All(f => model.AsSpan(IntAt(model, f), IntAt(model, f + 4)).SequenceEqual(model2.AsSpan(IntAt(model2, f), IntAt(model2, f + 4))));
        // Both spans take the old scene length from model, so only the bytes the scene had before
        // are compared. When the lights' offset in the parts list changes, SameButTheLitEntry lets
        // that one entry differ.
        bool rest = model.AsSpan(IntAt(model, 16), IntAt(model, 20)).SequenceEqual(model2.AsSpan(IntAt(model2, 16), IntAt(model, 20))) || SameButTheLitEntry(model, model2);
        // The scene's length at offset 20 must grow, because the added light is written at the
        // scene's end.
        Fail(back3 != null && back3.Same(bigger) && parts && rest && IntAt(model2, 20) > IntAt(model, 20) && ArenaModelFacts.Read(Temp(model2), out _) != null,
            $"a point light added to set {s0}: written at the scene's end ({IntAt(model, 20):X} → {IntAt(model2, 20):X} bytes), read back the same, the textures, people and clips moved whole, the model still reads");

        // a light taken out: written in place, read back the same
        var (s1, k1) = Enumerable.Range(0, own.Sets.Count).SelectMany(s => Enumerable.Range(0, 4).Select(k => (s, k))).First(p => own.Sets[p.s].Slots[p.k] != null);
        var smaller = own.WithSet(s1, own.Sets[s1].With(k1, null));
        byte[] model3 = ArenaLightsFile.WriteModel(model, smaller);
        // Taking a light out must keep the file's length: it is written in place.
        Fail(model3.Length == model.Length && ArenaLightsFile.ReadModel(model3)!.Same(smaller), $"a light of set {s1} taken out: written in place, read back the same");

        // a model with no lights given them: once with room after the parts list, once with none (the parts move on);
        // read back the same, every part as it was, the textures, people and clips moved whole
        foreach (bool full in new[] { false, true }) {
            byte[] gap5 = WithoutLights(model, full);
            byte[] written = ArenaLightsFile.WriteModel(gap5, own);
            var back4 = ArenaLightsFile.ReadModel(written)!;
            var p1 = Parts(written);
            // A part may come back longer. Its span runs to the next start, so lights written
            // after it can add bytes at its end, but its old bytes must lead unchanged.
            bool same3 = Parts(gap5).All(p => p1.TryGetValue(p.Key, out var v) && v.Length >= p.Value.Length && v.AsSpan(0, p.Value.Length).SequenceEqual(p.Value));
            bool same1 = new[] { 24, 48, 56 }.All(f => gap5.AsSpan(IntAt(gap5, f), IntAt(gap5, f + 4)).SequenceEqual(written.AsSpan(IntAt(written, f), IntAt(written, f + 4))));
            // The copy must have no lights to read before they are given, so the test really
            // starts from a model without lights.
            Fail(ArenaLightsFile.ReadModel(gap5) == null && back4 != null && back4.Same(own) && same3 && same1 && ArenaModelFacts.Read(Temp(written), out _) != null,
                $"a model with no lights given them ({(full ? "no room after the parts list: the parts moved on by 16" : "room after the parts list")}): read back the same, every part as it was, the textures, people and clips moved whole");
            string? wrote = Environment.GetEnvironmentVariable("ALROVIO_LIGHTS_OUT");
            // When ALROVIO_LIGHTS_OUT names a folder, both written models are kept there to look
            // at.
            if (wrote is { Length: > 0 }) File.WriteAllBytes(Path.Combine(wrote, full ? "moved.arena" : "room.arena"), written);
        }

        // the crowd reads: its people's light sets, read from the file itself
        var crowd = ArenaLightsFile.CrowdSets(model);
        // Every person in the crowd must fall under some set, and no crowd set below 2 is
        // accepted.
        Fail(crowd.Values.Sum() == ArenaModelFacts.Read(modelFile, out _)!.People && crowd.Keys.All(k => k >= 2),
            "the crowd's people by light set: " + string.Join(", ", crowd.OrderBy(kv => kv.Key).Select(kv => $"set {kv.Key} {kv.Value}")));

        Console.WriteLine(fails == 0 ? "all ok" : $"{fails} failed");
        return fails != 0 ? 1 : 0;
    }

    /// <summary>**testrun lights**: the Lights tab in the editor, on a copy of the picked arena. It covers a light's kind
    /// changed and undone, adding and typing a light, Undo over a run of typing, lights taken from another arena, and
    /// saving and opening again. The copy is deleted at the end.</summary>
    public static async Task RunEditorAsync(MainViewModel main) {
        int fails = 0;
        void Fail(bool ok, string what) { Console.WriteLine((ok ? "ok    " : "FAIL  ") + what); if (!ok) fails++; }
        if (main.Arenas.Selected?.Item is not { } source) { Console.WriteLine("FAIL  no arena picked to test on"); return; }
        // The checks run on a duplicate under a free name, so the picked arena is never changed.
        var other = ArenaLibrary.Duplicate(main.Home, source, ArenaLibrary.FreeName(main.Home, "EDIT TEST LIGHTS"));
        main.OpenArena(other);
        var editor = main.ArenaEditor;
        editor.TabLightsCommand.Execute(null);
        // These numbers (7 sets, 15 people in the crowd on set 2) hold only for the picked arena.
        Fail(editor.IsLightsTab && editor.LightSetsHeading == "LIGHT SETS · 7" && editor.LightSets[2].Line == "The crowd · 15 people" && !editor.Dirty,
            "the Lights tab: " + editor.LightSetsHeading + ", " + string.Join(" / ", editor.LightSets.Take(3).Select(s => s.Title + " " + s.Line)));

        // a row's numbers: the kind picked, undone
        var row0 = editor.LightRows[0];
        Fail(row0.KindName == "point" && row0.Line.StartsWith("Over the ring"), $"set 0, light 1: {row0.KindName}, {row0.Line}");
        row0.KindName = "directional";
        Fail(editor.LightRows[0].KindName == "directional" && !editor.LightRows[0].Line.StartsWith("Over the ring") && editor.Dirty,
            $"made directional: {editor.LightRows[0].Line}");
        editor.UndoCommand.Execute(null);
        Fail(editor.LightRows[0].KindName == "point" && !editor.Dirty, "Undo: a point light again, nothing to save");

        // "+ Add a light": an empty slot given a light, its colour and direction typed
        var empty = editor.LightRows.First(r => r.IsEmpty && !r.IsAmbient);
        empty.AddCommand.Execute(null);
        var newRow = editor.LightRows[empty.Slot];
        Fail(!newRow.IsEmpty && newRow.KindName == "directional", $"+ Add a light in {newRow.Label}: {newRow.Line}");
        newRow.NumbersOpen = true;
        newRow.Keys[0].Colour = "200, 100, 50";
        newRow.Keys[0].At = "0, 1, 0";
        var c = (newRow.Swatch as ISolidColorBrush)?.Color;
        // Rounding can move the green and blue channels by one, so those two allow a margin of 1.
        Fail(c is { R: 255, G: var g, B: var b } && Math.Abs(g - 128) <= 1 && Math.Abs(b - 64) <= 1 && editor.LightRows[empty.Slot].Line.StartsWith("Straight above"),
            $"its colour and direction typed: {editor.LightRows[empty.Slot].Line}, the swatch {c}");
        editor.UndoCommand.Execute(null);
        Fail(!editor.LightRows[empty.Slot].IsEmpty && editor.LightRows[empty.Slot].Line != newRow.Line, "one Undo takes the run of typing back (the light stays)");
        editor.UndoCommand.Execute(null);
        Fail(editor.LightRows[empty.Slot].IsEmpty && !editor.Dirty, "a second Undo takes the light out");

        // lights taken from another arena, the game's arena 8, and Undo takes them back
        editor.ShowLightsFromCommand.Execute(null);
        var pick = editor.LightsFromPicker.Items.First(c => c.IsChoice && Equals(c.Value, 8));
        editor.LightsFromPicker.Choose(pick!);
        // Choosing the arena applies asynchronously, so this polls every 10 ms for up to about 3
        // seconds until a set shows as missing.
        for (int i = 0; i < 300 && !editor.LightSets.Any(r => r.Missing); i++) await Task.Delay(10);
        Fail(editor.LightSetsHeading == "LIGHT SETS · 6" && editor.LightSets.Skip(2).All(r => r.Missing) && editor.ChecksFix
             && editor.FixChecks.Any(c => c.Text == "Lights: 15 people in the crowd use light set 2, which has no lights: give set 2 lights on the Lights tab."),
            $"started from AFTER HOURS: {editor.LightSetsHeading}, sets 2 to 5 no lights; {editor.ChecksText}: {editor.FixChecks.FirstOrDefault()?.Text}");
        editor.UndoCommand.Execute(null);
        Fail(editor.LightSetsHeading == "LIGHT SETS · 7" && editor.ChecksOk && !editor.Dirty, "Undo: the arena's own lights again, the checks all OK");

        // an ambient colour typed and saved: lights.json kept beside the model
        editor.LightRows[3].NumbersOpen = true;
        editor.LightRows[3].Keys[0].Colour = "30, 30, 40";
        editor.SaveCommand.Execute(null);
        var saved = editor.Item!;
        Fail(File.Exists(saved.LightsPath) && !editor.Dirty, $"saved: lights.json kept beside the model");

        // opened again: the lights are as saved; the model's own colour typed back and saved, so the model's own are used
        main.OpenArena(saved);
        var reopened = main.ArenaEditor;
        reopened.TabLightsCommand.Execute(null);
        // The checks expect the ambient typed as 30, 30, 40 to show with red 60 and blue 80.
        Fail(reopened.LightRows[3].Line == "On everything · steady" && ((reopened.LightRows[3].Swatch as ISolidColorBrush)?.Color is { R: 60, B: 80 }) && !reopened.Dirty,
            "opened again: the ambient colour as saved");
        reopened.LightRows[3].NumbersOpen = true;
        var key = ArenaLightsFile.ReadModel(File.ReadAllBytes(saved.ModelPath))!.Sets[0].Slots[3]!.Keys[0];
        var v = key.Colour;
        // InvariantCulture keeps dots as decimal points, so the commas only separate the three
        // numbers.
        reopened.LightRows[3].Keys[0].Colour = string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", v.X, v.Y, v.Z);
        reopened.SaveCommand.Execute(null);
        // Once the lights equal the model's own again, saving keeps no lights.json.
        Fail(!File.Exists(reopened.Item!.LightsPath), "the model's own lights typed back and saved: no lights.json (the model's own are used)");
        reopened.BackCommand.Execute(null);
        ArenaLibrary.Delete(reopened.Item!);
        Console.WriteLine(fails == 0 ? "lights: all ok" : $"lights: {fails} failed");
    }

    /// <summary>**testrun crowd-sets**: a mod model (ALROVIO_TEST_MODEL) whose crowd uses a light set the model has no
    /// lights for. The tab lists that set greyed. The checks and Add to project ask for lights. Give lights gives the set
    /// a copy of another set, with Undo/Redo over it. The result is saved and written into the model.</summary>
    public static async Task RunCrowdSetsAsync(MainViewModel main) {
        int fails = 0;
        void Fail(bool ok, string what) { Console.WriteLine((ok ? "ok    " : "FAIL  ") + what); if (!ok) fails++; }
        string? path = Environment.GetEnvironmentVariable("ALROVIO_TEST_MODEL");
        if (path == null || !File.Exists(path)) { Console.WriteLine("FAIL  ALROVIO_TEST_MODEL names no model file"); return; }
        // fixtures left from an earlier run go first
        foreach (var stale in Alrovio.App.Services.ArenaLibrary.List(main.Home).Where(a => a.Name == "CROWD SETS TEST"))
            Alrovio.App.Services.ArenaLibrary.Delete(stale);
        foreach (var stale in Alrovio.App.Services.ArenaModelLibrary.List(main.Home).Where(m => m.Name == "CROWD SETS TEST"))
            Alrovio.App.Services.ArenaModelLibrary.Delete(main.Home, stale);
        var model = Alrovio.App.Services.ArenaModelLibrary.Add(main.Home, path, "CROWD SETS TEST");
        var item = Alrovio.App.Services.ArenaLibrary.Create(main.Home, model, "CROWD SETS TEST");
        main.OpenArena(item);
        var editor = main.ArenaEditor;
        editor.TabLightsCommand.Execute(null);

        var crowd = Alrovio.App.Services.ArenaLightsFile.CrowdSets(File.ReadAllBytes(model.File));
        // The model used must have 4 people in the crowd on set 7 and nobody on set 6; the later
        // checks rest on that.
        Fail(crowd.GetValueOrDefault(7) == 4 && !crowd.ContainsKey(6),
            $"the model's crowd: {string.Join(", ", crowd.OrderBy(kv => kv.Key).Select(kv => $"set {kv.Key} {kv.Value}"))}");
        Fail(editor.LightSetsHeading == "LIGHT SETS · 8" && editor.LightSets.Count == 8 && editor.LightSets[7].Missing
             && editor.LightSets[7].Line == "The crowd · 4 people" && !editor.LightSets.Take(7).Any(r => r.Missing),
            $"listed: {editor.LightSetsHeading}, set 7 {editor.LightSets.ElementAtOrDefault(7)?.Line}, no lights");
        Fail(editor.LightSets[6].Nobody && editor.LightSets[6].Line == "The crowd · nobody" && !editor.LightSets[2].Nobody,
            $"set 6: {editor.LightSets[6].Line}");
        const string fix = "Lights: 4 people in the crowd use light set 7, which has no lights: give set 7 lights on the Lights tab.";
        Fail(editor.ChecksFix && editor.FixChecks.Any(c => c.Text == fix), $"{editor.ChecksText}: {editor.FixChecks.FirstOrDefault()?.Text}");
        var problems = Alrovio.App.Services.ArenaMod.Problems(main.Home, item, false);
        Fail(problems.Any(p => p.Contains("no set 7") && p.Contains("give set 7 lights")), $"Add to project refuses: {problems.FirstOrDefault()}");

        // set 7 picked: its wording for a set with no lights
        editor.SelectLightSet(7);
        Fail(editor.SetMissing && editor.SetHeading == "SET 7 · THE CROWD · 4 PEOPLE"
             && editor.MissingText == "Set 7 has no lights: the 4 people on it are lit wrong in a match."
             && editor.GiveLightsText == "Give set 7 lights…", $"set 7 picked: {editor.SetHeading}; {editor.MissingText}");

        // "Give set 7 lights…": a copy of any set in the list
        editor.ShowGiveLightsCommand.Execute(null);
        var copies = editor.GiveLightsPicker.Items.Where(c => c.IsChoice).ToList();
        Fail(copies.Count == 7 && copies[2].Name == "Set 2" && copies[2].Line == "The crowd · 15 people"
               && copies[6].Line == "The crowd · nobody",
            $"A COPY OF: {string.Join(" / ", copies.Select(c => c.Name + " " + c.Line))}");
        editor.GiveLightsPicker.Choose(copies[2]);
        Fail(!editor.SetMissing && editor.LightSetsHeading == "LIGHT SETS · 8" && !editor.LightSets[7].Missing && editor.ChecksOk && editor.Dirty
             && editor.LightsNow.Sets[7].Same(editor.LightsNow.Sets[2]), $"given a copy of set 2: {main.Message}; {editor.ChecksText}");
        editor.UndoCommand.Execute(null);
        Fail(editor.SetMissing && editor.LightSets[7].Missing && editor.ChecksFix && !editor.Dirty, "Undo: set 7 has no lights again");
        editor.RedoCommand.Execute(null);
        Fail(!editor.SetMissing && editor.ChecksOk, "Redo: given again");

        // set 7 with no lights but a red ambient: the three lights taken out, the ambient given a colour
        for (int i = 0; i < 3; i++) editor.RemoveLight(editor.LightRows[i]);
        if (editor.LightRows[3].IsEmpty) editor.AddLight(editor.LightRows[3]);
        editor.LightRows[3].NumbersOpen = true;
        editor.LightRows[3].Keys[0].Colour = "255, 0, 0";
        Fail(editor.LightRows.Take(3).All(r => r.IsEmpty) && editor.LightRows[3].Line == "the colour · 1 key"
               && editor.LightRows[3].Swatch is ISolidColorBrush { Color: { R: 255, G: 0, B: 0 } },
            "set 7: no lights but a red ambient");
        editor.SaveCommand.Execute(null);
        var lit = Alrovio.App.Services.ArenaLibrary.ReadLights(editor.Item!).Lights;
        Fail(!editor.Dirty && lit?.Sets.Count == 8, $"saved: {lit?.Sets.Count} sets kept");
        // written into the model as Add to project does
        var round = Alrovio.App.Services.ArenaLightsFile.ReadModel(Alrovio.App.Services.ArenaLightsFile.WriteModel(File.ReadAllBytes(model.File), lit!));
        Fail(round?.Sets.Count == 8 && round.Sets[7].Same(lit!.Sets[7]) && round.Sets[0].Same(lit!.Sets[0]),
            "written into the model (as Add to project does): 8 sets, set 7 red");
        Fail(Alrovio.App.Services.ArenaMod.Problems(main.Home, editor.Item!, false).Count == 0, "Add to project: no problems");
        editor.BackCommand.Execute(null);
        Console.WriteLine(fails == 0 ? "crowd sets: all ok" : $"crowd sets: {fails} failed");
    }

    /// <summary>The scene's bytes differ in at most one run of four bytes: the lights' entry in the parts list.</summary>
    private static bool SameButTheLitEntry(byte[] a, byte[] b) {
        int scene = IntAt(a, 16);
        int length = IntAt(a, 20);
        // Only the range of a's scene is compared; b is read at the same positions, so it must be
        // at least that long.
        List<int> diff = Enumerable.Range(scene, length).Where(i => a[i] != b[i]).ToList();
        // An empty difference counts as the same. Otherwise every differing byte must fall within
        // four bytes of the first one, and there can be at most four.
        return diff.Count <= 4 && diff.All(i => i - diff[0] < 4);
    }

    /// <summary>A copy of the model with the lights' entry (-2) taken out of the scene's parts list. With <paramref name="full"/>
    /// the freed last entry becomes a filler (9999) so the list keeps its length; otherwise it is cleared and the count drops.</summary>
    private static byte[] WithoutLights(byte[] model, bool full) {
        byte[] copy = model.ToArray();
        int scene = IntAt(copy, 16);
        int count = IntAt(copy, scene);
        // Only entries after the lights' entry (-2) move up by 8. A part's offset counts from its
        // own offset field, so an entry moved 8 bytes earlier needs its offset raised by 8 to
        // reach the same bytes. For example, an entry at scene+36 with offset 100 points to
        // scene+40+100 = scene+140; moved to scene+28, it needs offset 108, since scene+32+108 =
        // scene+140.
        for (int n = Enumerable.Range(0, count).First(i => IntAt(copy, scene + 20 + 8 * i) == -2); n < count - 1; n++) {
            int entry = scene + 20 + 8 * n;
            BitConverter.GetBytes(IntAt(copy, entry + 8)).CopyTo(copy, entry);
            BitConverter.GetBytes(IntAt(copy, entry + 12) + 8).CopyTo(copy, entry + 4);
        }
        int last = scene + 20 + 8 * (count - 1);
        if (full) {
            int firstEntry = scene + 20;
            BitConverter.GetBytes(9999).CopyTo(copy, last);
            // The filler's offset is worked out so it points where the first entry points:
            // firstEntry+4+off gives off + (firstEntry - last) when counted from last+4. Parts
            // leaves 9999 out, so the filler adds no part of its own.
            BitConverter.GetBytes(IntAt(copy, firstEntry + 4) + (firstEntry - last)).CopyTo(copy, last + 4);
        } else {
            // Without the filler, the freed last entry is zeroed and the count drops by one, which
            // leaves 8 bytes of room after the list.
            Array.Clear(copy, last, 8);
            BitConverter.GetBytes(count - 1).CopyTo(copy, scene);
        }
        return copy;
    }

    /// <summary>The scene's parts by id (lights and filler left out), each one's bytes up to the next part or the scene's end.</summary>
    private static Dictionary<int, byte[]> Parts(byte[] model) {
        int scene = IntAt(model, 16);
        int length = IntAt(model, 20);
        int count = IntAt(model, scene);
        var parts = Enumerable.Range(0, count)
            .Select(i => (Id: IntAt(model, scene + 20 + 8 * i), At: 20 + 8 * i + 4 + IntAt(model, scene + 20 + 8 * i + 4)))
            .Where(p => p.Id != -2 && p.Id != 9999)
            .ToList();
        var starts = parts.Select(p => p.At).Order().ToList();
        // Each part runs to the next higher start, and the last one runs to the scene's length.
        // Two parts with the same id would make ToDictionary throw.
        return parts.ToDictionary(p => p.Id, p => model.AsSpan(scene + p.At, starts.FirstOrDefault(s => s > p.At, length) - p.At).ToArray());
    }

    private static string Temp(byte[] model) {
        // The process id in the name keeps runs apart. Each call overwrites the same file.
        string path = Path.Combine(Path.GetTempPath(), $"alrovio-lights-test-{Environment.ProcessId}.arena");
        File.WriteAllBytes(path, model);
        return path;
    }

    /// <summary>
    /// Reads four bytes in the machine's byte order.
    /// </summary>
    internal static int IntAt(byte[] data, int at) => BitConverter.ToInt32(data, at);
}
