using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>
/// In-game testing. Each launch rewrites the tool's test copy of the move as a mod inside a
/// project of its own, optionally writes a test match for the game to play, and starts the
/// recompiled game on that project.
/// </summary>
public static class GameTest
{
    public const string ModFolder = "alrovio test";
    public const string ProjectName = "Tool test";

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    /// <summary>Whether a move in this slot can be repeated by the computer in a test match.</summary>
    public static bool CanRepeat(int slot) =>
        slot is (>= 1 and <= 17) or (>= 21 and <= 25) or (>= 46 and <= 57) or (>= 86 and <= 88) or 90;

    /// <summary>
    /// The game's status for this match is read from this same path with ".status" added.
    /// </summary>
    public static string MatchFile(RecompLink link) =>
        Path.Combine(link.DataDir, "projects", ProjectName, "test match.json");

    /// <summary>The throws and match numbers the game, if it is open, is actually playing.</summary>
    public static (int Throws, int Match)? ReadStatus(RecompLink link)
    {
        // A status file that can't be read, for instance while the game is still writing it, gives
        // null, the same as no file at all.
        try
        {
            var file = MatchFile(link) + ".status";
            if (!File.Exists(file)) return null;
            // These defaults stand when the status file lacks a line. Lines that aren't a word, a
            // space and a whole number are skipped.
            int throws = 0, match = 1;
            foreach (var line in File.ReadAllLines(file))
            {
                var word = line.Split(' ', 2);
                if (word.Length != 2 || !int.TryParse(word[1], out var number)) continue;
                if (word[0] == "throws") throws = number;
                if (word[0] == "match") match = number;
            }
            return (throws, match);
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes the one-on-one test match the game plays in the test project.
    /// </summary>
    private static void WriteMatch(RecompLink link, TestMatchSetup m)
    {
        var path = MatchFile(link);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Clear any status left by an earlier match first, so ReadStatus doesn't report its
        // numbers as this match's.
        if (File.Exists(path + ".status")) File.Delete(path + ".status");
        var fighters = new JsonArray
        {
            new JsonObject
            {
                ["record"] = StandardWrestlers.GameRecord(m.Attacker), ["attire"] = 0,
                ["control"] = m.CpuThrows ? "cpu" : "human", ["level"] = 2,
            },
            new JsonObject
            {
                ["record"] = StandardWrestlers.GameRecord(m.Receiver), ["attire"] = 0,
                ["control"] = m.OpponentFightsBack ? "cpu" : "dummy", ["level"] = 1,
            },
        };
        var match = new JsonObject
        {
            ["match"] = "1-on-1", ["arena"] = m.Stage, ["fighters"] = fighters,
            ["keep health"] = new JsonArray { true, true },
            ["loop"] = m.Again, ["skip movies"] = m.SkipMovies,
        };
        // Fighter 0 is the attacker, the first in the array. A repeat is only asked for when that
        // fighter is under computer control.
        if (m.CpuThrows) match["repeat"] = new JsonObject { ["fighter"] = 0, ["slot"] = m.Slot.Slot };
        File.WriteAllText(path, match.ToJsonString(Indented) + "\n");
    }

    /// <summary>
    /// The slots a move of this type may go in, leaving out those whose kind, side or
    /// position the move's own lines name differently.
    /// </summary>
    public static List<TestSlot> SlotsFor(JsonObject move)
    {
        string? Text(string key) =>
            move[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        var type = move["type"] is JsonValue tv && tv.TryGetValue<string>(out var tn) ? tn : "";
        if (!Spec.Types.TryGetValue(type, out var t)) return [];
        var slots = new List<TestSlot>();
        int seen = 0;
        foreach (var slot in t.Slots)
        {
            // Slots 79 and 94 are never offered. Victory slots are named from 94 on, so 95 is
            // "Victory 1".
            if (slot is 79 or 94) continue;
            // A move that names no kind filters nothing. A slot missing from the kind map compares
            // as null and is dropped.
            if (type == "aerial" && Text("kind") is { } kind
                && Spec.AerialKinds.GetValueOrDefault(slot) != kind) continue;
            if (type == "taunt" && Text("kind") is { } tauntKind
                && Spec.TauntKinds.GetValueOrDefault(slot) != tauntKind) continue;
            if (type == "ground strike" && Text("from") is { } from
                && Spec.GroundStrikeFrom.GetValueOrDefault(slot) != from) continue;
            if (type == "grapple across the ropes" && Text("on the apron") is { } apron
                && Spec.RopesApron.GetValueOrDefault(slot) != apron) continue;
            // A missing "at" or "opponent" line compares as an empty string.
            if (type == "ground grapple"
                && move["position"] is JsonObject p && Spec.GroundPosition.TryGetValue(slot, out var at)
                && (at.Wrestler != (p["at"]?.ToString() ?? "") || at.Posture != (p["opponent"]?.ToString() ?? ""))) continue;
            // Only kept slots are counted, so the default names run 1, 2, 3 with no gaps.
            seen++;
            slots.Add(new(slot, SlotName(type, slot, seen)));
        }
        return slots;
    }
    /// <summary>A place in the game's life the move can go, named in its own words.</summary>
    public static string SlotName(string type, int slot, int n) => type switch
    {
        "front grapple" => slot <= 8 ? $"Weak front grapple {slot}" : $"Strong front grapple {slot - 8}",
        "aerial" => "Aerial: " + Spec.AerialKinds[slot],
        "taunt" => "Taunt: " + Spec.TauntKinds[slot],
        "ground strike" => "Ground strike: " + Spec.GroundStrikeFrom[slot],
        "ground grapple" => "Ground grapple at the " + Spec.GroundPosition[slot].Wrestler + ", " + Spec.GroundPosition[slot].Posture,
        "intro" => $"Intro {slot - 83}",
        "victory" => $"Victory {slot - 94}",
        _ => $"{char.ToUpperInvariant(type[0])}{type[1..]} {n}",
    };

    /// <summary>The game program of the linked recomp, the most recently built one if there are several.</summary>
    public static string? GameExe(RecompLink link)
    {
        string[] candidates =
        [
            Path.Combine(link.DataDir, "Def Jam Vendetta Recompiled.exe"),
            Path.Combine(link.DataDir, "PS2Recomp", "out", "fast", "ps2xRuntime", "ps2EntryRunner.exe"),
            Path.Combine(link.DataDir, "PS2Recomp", "out", "runtime", "ps2xRuntime", "ps2EntryRunner.exe"),
        ];
        // The newest build by write time wins. Null when none of the three exists.
        return candidates.Where(File.Exists).OrderByDescending(f => File.GetLastWriteTimeUtc(f)).FirstOrDefault();
    }

    /// <summary>The game, if it is open.</summary>
    public static Process? RunningGame()
    {
        foreach (var processName in GameProcessNames)
        {
            var found = Process.GetProcessesByName(processName);
            // Only the first process found is returned. Any others are ignored.
            if (found.Length != 0) return found[0];
        }
        return null;
    }

    /// <summary>
    /// Writes the test copy, and the test match if there is one, and starts the game on the
    /// test project. Returns the game, or why it wasn't started.
    /// </summary>
    public static (Process? Game, string? Error) Start(RecompLink link, MoveDocument doc, string name, TestSlot slot, TestMatchSetup? match = null)
    {
        // Both checks come before anything is written, so a refusal leaves the files as they were.
        var exe = GameExe(link);
        if (exe == null)
            return (null, "The linked recomp has no game program built yet: run its setup or build first.");
        if (RunningGame() != null)
            return (null, "The game is already open. Close it first, then press Test in game again.");
        // The test copy is written before the match and before launch. Either failure returns
        // before the game starts.
        var error = Prepare(link, doc, name, slot);
        if (error != null) return (null, error);
        try
        {
            if (match != null) WriteMatch(link, match);
        }
        catch (Exception e)
        {
            return (null, "The test match couldn't be written: " + e.Message);
        }
        var info = new ProcessStartInfo(exe)
        {
            WorkingDirectory = link.DataDir, UseShellExecute = false, CreateNoWindow = true,
        };
        // The game image comes first, ahead of the options.
        info.ArgumentList.Add(Path.Combine(link.GameDir, "SLUS_206.39"));
        info.ArgumentList.Add("--project");
        info.ArgumentList.Add(ProjectName);
        if (match != null)
        {
            info.ArgumentList.Add("--test-match");
            info.ArgumentList.Add(MatchFile(link));
        }
        // Set for the started game only, not for the tool's own process.
        info.Environment["VENDETTA_UNLOCKALL"] = "1";
        try
        {
            return (Process.Start(info), null);
        }
        catch (Exception e)
        {
            return (null, "The game couldn't be started: " + e.Message);
        }
    }

    /// <summary>Writes the test copy and its project; returns why it couldn't, or null.</summary>
    public static string? Prepare(RecompLink link, MoveDocument doc, string name, TestSlot slot)
    {
        try
        {
            WriteTestMod(link, doc, name, slot);
            WriteProject(link);
            return null;
        }
        catch (Exception e)
        {
            return "The test copy couldn't be written: " + e.Message;
        }
    }

    /// <summary>The game's named processes; the runner's own name still counts, in case one starts one by hand.</summary>
    private static readonly string[] GameProcessNames = ["Def Jam Vendetta Recompiled", "ps2EntryRunner"];

    /// <summary>
    /// The arenas a test match can be set in, each with the game's own number for it.
    /// </summary>
    public static readonly IReadOnlyList<StageChoice> Stages =
    [
        new(7, "The Face Club"), new(9, "Sanctuary"), new(5, "Da Bridge"), new(2, "The Warehouse"),
        new(3, "Grimeyville"), new(6, "Club Luda"), new(4, "The Dragon House"), new(1, "The Junkyard"),
        new(8, "The Face Club After Hours"), new(10, "Def Jam"), new(11, "Def Jam Vendetta"),
        new(0, "The Bounty Club"),
    ];

    /// <summary>Every wrestler by the game's own name, so the test copy gives each of them the test slot.</summary>
    private static readonly string[] Wrestlers =
    [
        "ARII", "BRIGGS", "CAPONE", "CARLA", "CHUKKLEZ", "CRUZ", "D-MOB", "DAN G",
        "DEEBO", "DEJA", "DMX", "DRAKE", "FUNKMASTER FLEX", "GHOSTFACE KILLAH", "HEADACHE",
        "HOUSE", "ICEBERG", "JOE BUDDEN", "KEITH MURRAY", "LUDACRIS", "MANNY", "MASA",
        "METHOD MAN", "MOSES", "NORE", "NYNE", "OMAR", "OPAL", "PEEWEE", "PENNY", "POCKETS",
        "PROOF", "RAZOR", "REDMAN", "RUFFNECK", "SCARFACE", "SKETCH", "SNOWMAN", "SPIDER",
        "STEEL", "T'AI MONIQUE", "TANK", "WC", "ZAHEER",
    ];

    private static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static void WriteTestMod(RecompLink link, MoveDocument doc, string name, TestSlot slot)
    {
        var cfg = Path.Combine(Path.Combine(link.DataDir, "projects", ProjectName, "mods"), ModFolder);
        var legacy = Path.Combine(link.DataDir, "mods", ModFolder);
        // The copy at the older mods location is removed only if its manifest's author is
        // "alrovio". A manifest that won't parse throws, and Prepare reports it.
        if (File.Exists(Path.Combine(legacy, "mod.json")) &&
            JsonNode.Parse(File.ReadAllText(Path.Combine(legacy, "mod.json"))) is JsonObject lm &&
            lm["author"]?.ToString() == "alrovio") Directory.Delete(legacy, true);
        if (Directory.Exists(cfg))
        {
            var made = File.Exists(Path.Combine(cfg, "mod.json")) &&
                JsonNode.Parse(File.ReadAllText(Path.Combine(cfg, "mod.json"))) is JsonObject m &&
                m["author"]?.ToString() == "alrovio";
            // A folder of this name that the tool didn't make is refused, not deleted.
            if (!made) throw new IOException(cfg + " is there and isn't the tool's test copy; it was left alone.");
            // The whole folder goes, so no files from the previous test linger next to the new
            // ones.
            Directory.Delete(cfg, true);
        }
        var safe = ModExport.SafeName(name);
        Directory.CreateDirectory(Path.Combine(cfg, "wrestlers"));
        doc.WriteTo(Path.Combine(cfg, "moves", safe));
        var wrestlers = new JsonObject();
        // Every wrestler, by the game's names and the standard ones, gets the test slot file.
        var all = Wrestlers.Concat(StandardWrestlers.All().Select(s => s.Name));
        // A name in both lists is written once, because the indexer overwrites the entry.
        foreach (var w in all) wrestlers[w] = "wrestlers/test slot.json";
        var manifest = new JsonObject
        {
            ["name"] = ModFolder, ["category"] = "Test", ["author"] = "alrovio", ["version"] = "test",
            ["description"] = $"Test in game: {name} in every wrestler's " +
                              $"{slot.Name} slot. Replaced each time you test.",
            ["new"] = new JsonObject { ["moves"] = new JsonArray($"moves/{safe}") },
            ["wrestlers"] = wrestlers,
        };
        File.WriteAllText(Path.Combine(cfg, "mod.json"), manifest.ToJsonString(Indented) + "\n");
        var pick = Path.Combine(cfg, "wrestlers", "test slot.json");
        // Maps the slot number to the move's folder name, e.g. slot 12 gives { "12": safe }.
        var every = new JsonObject { [slot.Slot.ToString()] = safe };
        File.WriteAllText(pick, every.ToJsonString(Indented) + "\n");
    }

    /// <summary>
    /// A project for the tool's test copy alone, with its own memory card.
    /// </summary>
    private static void WriteProject(RecompLink link)
    {
        var cfg = Path.Combine(link.DataDir, "projects", ProjectName);
        Directory.CreateDirectory(cfg);
        var file = Path.Combine(cfg, "project.json");
        var project = new JsonObject
        {
            ["format"] = 1, ["name"] = ProjectName, ["author"] = "alrovio",
            ["description"] = "Made by alrovio for Test in game: only its test copy is on. " +
                              "Its own memory card, so the saves are never touched.",
            ["mods"] = new JsonArray(ModFolder),
        };
        // Rewritten on every test, listing only the test mod.
        File.WriteAllText(file, project.ToJsonString(Indented) + "\n");
    }

    /// <summary>
    /// Brings the game's own window in front of the tool's.
    /// </summary>
    public static void Show(Process game)
    {
        try
        {
            // MainWindowHandle is cached on the Process object, so refresh it first. A game still
            // opening has no window yet and is left as it is.
            game.Refresh();
            if (game.HasExited || game.MainWindowHandle == nint.Zero) return;
            ShowWindow(game.MainWindowHandle, 9); // SW_RESTORE
            SetForegroundWindow(game.MainWindowHandle);
        }
        catch { }
    }

    public static async Task CloseAsync(Process game)
    {
        try
        {
            if (game.HasExited) return;
            game.CloseMainWindow();
            // The wait runs off the calling thread. After 3 seconds without exiting, the game is
            // killed. Errors, such as the game exiting in between, are swallowed.
            if (!await Task.Run(() => game.WaitForExit(3000)) && !game.HasExited) game.Kill();
        }
        catch { }
    }
}
