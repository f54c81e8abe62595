// The stand-in game: writes a stand-in recomp folder. The game itself (the recompiled disc's files) can't be had, so
// this writes small files in its place: files/game/SLUS_206.39 (zeros and the tables Core reads), DATA/DATA.BIN
// (chunks by the executable's chunk table), DATA/BANK.PAK (the move bank, roster and select screen in the project's
// own layout, Game.StandIn; not the disc's), AUDIO/, standard/ (Standard: what the recomp adds), and files/projects,
// files/mods, files/settings.toml, the game program (stubs/game-exe/ps2EntryRunner as
// files/PS2Recomp/out/fast/ps2xRuntime/ps2EntryRunner.exe, which the tool's Test in game starts); beside files/,
// samples/ (Samples: stand-ins for files a user brings to the self-tests).
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.Core.Wrestlers;
using static Alrovio.StandIn.Body;

namespace Alrovio.StandIn;

public static class StandInGame
{
    const int ElfSize = 0x166440, ChunkTable = 0x157F40, Endings = 0x137AA8, RopePlaces = 0x1595D0, Shared = 10000;

    /// <summary>Roster records: full name, attire number, stance style, speech row. With the recomp's two own, 46
    /// wrestlers, as in the game; the 35 after DMX stand in for the rest of the game's.</summary>
    static readonly (string Name, int Attire, int Stance, int Voice)[] Roster =
    [
        ("BRIGGS", 1, 0, 0), ("BRIGGS", 2, 0, 0), ("BRIGGS", 3, 0, 0), ("PROOF", 1, 1, 1), ("SPIDER", 1, 2, 2), ("TANK", 1, 3, 3), ("TANK", 2, 3, 3),
        ("TANK", 3, 3, 3), ("REDMAN", 1, 4, 4), ("CAPONE", 1, 5, 5), ("GHOSTFACE KILLAH", 1, 6, 6), ("METHOD MAN", 1, 7, 7), ("DMX", 1, 8, 8),
        .. Enumerable.Range(11, 35).Select(n => ($"FIGHTER {n}", 1, n % 10, n % 9)),
    ];

    /// <summary>Shared clips 10000-10799: ten stances, the apron stance, the clips the tool plays by name, then "S" + number;
    /// the running reactions R704-R709 at 10452-10457.</summary>
    static readonly string[] SharedNames = BuildSharedNames();

    static string[] BuildSharedNames()
    {
        var named = new List<string>();
        for (int i = 101; i <= 110; i++) named.Add($"A{i}");
        named.AddRange(["A120", "B201", "D201", "D202", "D301", "D302", "D401", "D402", "G104", "G106", "H101", "H102",
            "H201", "H202", "H401", "H402", "H601", "H602", "H603", "J105", "J502", "J601", "J603", "K301", "K401", "L301", "L305"]);
        for (int i = 101; i <= 109; i++) named.Add($"Q{i}");
        for (int i = 201; i <= 205; i++) named.Add($"Q{i}");
        named.AddRange(["Q501", "Q502", "Q601"]);
        for (int i = 101; i <= 111; i++) named.Add($"R{i}");
        named.AddRange(["J501", "R702", "V101", "V102", "V301", "V302", "V303"]);
        for (int i = named.Count; i < 800; i++) named.Add($"S{i}");
        // The running reactions: 10452 + the move's field 18 (0 = R704, the default).
        for (int i = 0; i < 6; i++) named[452 + i] = $"R{704 + i}";
        return [.. named];
    }

    /// <summary>One move record: its name, the slot it plays in (-1: reached from another move), its fields, and
    /// one clip a role (last frame, keys).</summary>
    sealed record Move(int Record, string Name, int Slot, Dictionary<int, int> Fields, (int Last, Pose[] Keys)[] Roles,
        int Camera = 0, bool Eyes = false);

    /// <summary>Writes the folder; returns its game folder (files/game).</summary>
    public static string Write(string folder)
    {
        string files = Path.Combine(folder, "files"), game = Path.Combine(files, "game"), data = Path.Combine(game, "DATA");
        Directory.CreateDirectory(data);
        Directory.CreateDirectory(Path.Combine(files, "projects"));
        Directory.CreateDirectory(Path.Combine(files, "mods"));
        string settings = Path.Combine(files, "settings.toml");
        if (!File.Exists(settings))
            File.WriteAllText(settings, "# The stand-in game's settings (the tool and the launcher edit this file).\n\n[graphics]\nrenderer = \"gpu\"\n\n[play]\nproject = \"\"\n");
        // The game program as the recomp's build leaves it, under the name the tool starts for Test in game.
        string runner = Path.Combine(files, "PS2Recomp", "out", "fast", "ps2xRuntime", "ps2EntryRunner.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(runner)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ps2EntryRunner"), runner, true);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(runner, (UnixFileMode)0b111_101_101);

        var elf = new byte[ElfSize];
        byte[] wrs = Model();
        var skeleton = Skeleton.FromWrs(wrs);

        // DATA.BIN: 2048-byte sectors; 0 the model, 125 the cameras, 140 + 2v and 141 + 2v venue v (crowd chunks stay empty).
        var chunks = new SortedDictionary<int, byte[]> { [0] = wrs, [125] = Venues.CameraPak() };
        for (int v = 0; v < Venues.Count; v++) { chunks[140 + 2 * v] = Venues.Scene(v); chunks[141 + 2 * v] = Venues.Textures(v); }
        Menus.Write(chunks, elf);
        using (var bin = File.Create(Path.Combine(data, "DATA.BIN")))
            foreach (var (index, bytes) in chunks)
            {
                Put(elf, ChunkTable + 8 * index, (int)(bin.Position / 2048));
                Put(elf, ChunkTable + 8 * index + 4, bytes.Length);
                bin.Write(bytes);
                bin.Write(new byte[(2048 - bytes.Length % 2048) % 2048]);
            }

        // Endings 51-78: lying face up (odd) or down (even), on all fours (72, 74, 76), sitting (75).
        for (int i = 0; i < 28; i++)
        {
            int code = 51 + i;
            string clip = code == 75 ? "K301" : code is 72 or 74 or 76 ? "K401" : code % 2 != 0 ? "V101" : "V102";
            Put(elf, Endings + 4 * i, Shared + Array.IndexOf(SharedNames, clip));
        }
        // Rope places 3s + r: side s at Z -35, X +35, Z +35, X -35 (angles 180, 90, 0, 270); ropes at three heights.
        for (int s = 0; s < 4; s++)
            for (int r = 0; r < 3; r++)
            {
                int o = RopePlaces + 24 * (3 * s + r);
                PutF(elf, o, s == 1 ? 35 : s == 3 ? -35 : 0);
                PutF(elf, o + 4, new[] { 24.35f, 19.8f, 15.25f }[r]);
                PutF(elf, o + 8, s == 0 ? -35 : s == 2 ? 35 : 0);
                PutF(elf, o + 16, new[] { 180, 90, 0, 270 }[s]);
            }
        Sounds.Tables(elf, [.. Roster.Select(r => r.Voice)]);
        File.WriteAllBytes(Path.Combine(game, "SLUS_206.39"), elf);

        File.WriteAllBytes(Path.Combine(data, Game.StandIn.File), Bank(skeleton));
        Sounds.Write(Path.Combine(game, "AUDIO"));
        Samples.Write(Path.Combine(folder, "samples"), wrs, v => (Venues.Scene(v), Venues.Textures(v)));
        Standard.Write(game, wrs, v => (Venues.Scene(v), Venues.Textures(v)));
        return game;
    }

    static Pose P(int at, Dictionary<int, (double, double, double)> turns, double hipsY = HipsHeight, double hipsZ = 0) =>
        new(at, turns, (0, hipsY, hipsZ));

    static (int, Pose[]) Still(int last, Dictionary<int, (double, double, double)> turns, double hipsY = HipsHeight) =>
        (last, [P(0, turns, hipsY), P(last, turns, hipsY)]);

    /// <summary>The moves: a standing strike with its next hit, a hard strike, an aerial, a taunt, an intro (with the
    /// camera of each corner and an eye track), a victory, and a front grapple (record 148) with its hold. Field 21
    /// is each type's F21 (Spec: a front grapple 3, an aerial onto a standing opponent 3, the others 1).</summary>
    static Move[] Moves()
    {
        var punch = With(Guard, (17, 0, 1.4, 0.2), (18, 0, 0, 0));
        var jab = With(Guard, (11, 0, -1.4, -0.2), (12, 0, 0, 0));
        var strike = new Dictionary<int, int> { [0] = 12, [1] = 4, [3] = 3, [5] = 2, [6] = 0, [7] = 13, [8] = 13, [9] = 13, [12] = 1, [13] = 1, [14] = 1, [15] = 0, [16] = 0, [21] = 1, [23] = 15, [24] = 0x20000000, [26] = 5 };
        Dictionary<int, int> F(Dictionary<int, int> d, params (int Field, int Value)[] more)
        {
            var c = new Dictionary<int, int>(d);
            foreach (var (f, v) in more) c[f] = v;
            return c;
        }
        // The grapple's attacker at 40: knees bent, his feet where they stood and his hands still on the receiver going down.
        var Crouch = With(ArmsUp, (3, 0.2, 0, 0), (25, 0.6, 0, 0), (26, -1.2, 0, 0), (29, 0.6, 0, 0), (35, 0.6, 0, 0), (36, -1.2, 0, 0), (39, 0.6, 0, 0));
        (int, Pose[]) Hold(double lean) => (30, [P(0, With(Guard, (3, lean, 0, 0))), P(15, With(Guard, (3, lean * 2, 0, 0))), P(30, With(Guard, (3, lean, 0, 0)))]);
        return
        [
            new(0, "RAPID FIRE", 46, F(strike, (30, 1)), [(20, [P(0, Guard), P(6, punch), P(20, Guard)])]),
            new(1, "RAPID FIRE 2", -1, strike, [(20, [P(0, Guard), P(6, jab), P(20, Guard)])]),
            new(2, "HAYMAKER", 50, F(strike, (0, 25), (11, 1), (23, 0), (24, 0)),
                [(30, [P(0, Guard), P(10, With(Guard, (17, 0, -0.8, 0), (3, 0, 0.5, 0))), P(16, punch), P(30, Guard)])]),
            new(3, "FLYING ELBOW", 73, F(strike, (5, 2), (10, 3), (19, 10), (21, 3), (25, 20), (23, 0), (24, 0)),
                [(40, [P(0, Guard), P(15, With(Guard, (12, 0, -2.4, 0)), 16, 6), P(30, With(Guard, (3, -1.4, 0, 0)), 2, 12), P(40, Guard, 2, 12)])]),
            new(4, "CALL OUT", 86, new() { [1] = 6, [21] = 1, [26] = 5 }, [(60, [P(0, ArmsDown), P(30, ArmsUp), P(60, ArmsDown)])]),
            new(5, "STEP THROUGH THE ROPES", 84, new() { [21] = 1 }, [(240, [P(0, ArmsDown, hipsZ: -10), P(120, With(ArmsDown, (25, -0.4, 0, 0), (35, 0.4, 0, 0)), hipsZ: -5), P(240, Guard)])],
                Venues.IntroCamera, true),
            new(6, "ARMS UP", 95, new() { [21] = 1 }, [(60, [P(0, Guard), P(20, ArmsUp), P(60, ArmsUp)])], Venues.VictoryCamera),
            new(7, "HEADLOCK", -1, new() { [0] = 8, [3] = 2, [5] = 1, [6] = 0, [21] = 1, [26] = 3 },
                [Hold(0.3), Hold(-0.3), Hold(0.1), Hold(-0.1), Hold(0.5), Hold(-0.5), Hold(0.2), Hold(-0.2)]),
            new(148, "6 FEET UNDER", 9, new() { [0] = 30, [1] = 8, [3] = 6, [5] = 1, [6] = 1, [12] = 1, [21] = 3, [22] = 1, [24] = 1, [26] = 10, [29] = 7 },
                [(50, [P(0, Guard), P(20, With(ArmsUp, (3, 0.4, 0, 0))), P(30, With(ArmsUp, (3, 0.2, 0, 0))), P(40, Crouch, 8.52, -0.28), P(50, Guard)]),
                 (50, [P(0, With(Guard, (1, 0, Math.PI, 0)), HipsHeight, 8.5), P(20, With(ArmsDown, (1, 1.5, Math.PI, 0)), 16, 8.5), P(50, With(ArmsDown, (1, 1.57, Math.PI, 0)), 1.5, 8.5)])]),
        ];
    }

    /// <summary>DATA/BANK.PAK in Game.StandIn's layout.</summary>
    static byte[] Bank(Skeleton sk)
    {
        var moves = Moves();
        int records = 149, clipCount = moves.Sum(m => m.Roles.Length);
        var names = Enumerable.Repeat("", records).ToArray();
        var rows = Enumerable.Range(0, records).Select(_ => new int[Game.StandIn.MoveFields]).ToArray();
        var clipNames = new List<string>();
        var clips = new List<byte[]?>();
        var plays = new List<int[]>();
        var sounds = new List<(string Clip, (int Frame, uint Id, int[] Values)[] Events)>();
        foreach (var m in moves)
        {
            names[m.Record] = m.Name;
            foreach (var (f, v) in m.Fields) rows[m.Record][f] = v;
            rows[m.Record][28] = clips.Count;
            foreach (var ((last, keys), role) in m.Roles.Select((r, i) => (r, i)))
            {
                string name = $"M{clips.Count:000}";
                var words = m.Eyes ? PoseWords.Compose(new Dictionary<int, List<PoseKey>>
                {
                    [PoseWords.Face] = [new(0, 2), new(120, 3)], [PoseWords.LeftHand] = [new(0, 1)], [PoseWords.RightHand] = [new(0, 1)],
                }, last) : null;
                clips.Add(Clip(sk, last, keys, words));
                clipNames.Add(name);
                var play = Play(loop: false);
                if (m.Slot is 46 or 50 || m.Record == 1) { play[0] = 6; play[1] = 10; play[12] = 8; }
                // The grapple's receiver: impact (8), released (9) and damaged (12) at frames of its own, as a real grapple's.
                if (m.Record == 148 && role == 1) (play[8], play[9], play[12]) = (20, 45, 23);
                play[14] = m.Camera;
                play[15] = m.Eyes ? 1 : 0;
                plays.Add(play);
                if (m.Slot is 46 or 50 || m.Record == 1)
                    sounds.Add((name, [(2, 11, []), (8, 0, [1, 3])]));
                if (m.Slot == 84)
                    sounds.Add((name, [(0, 65555, [])]));
                if (m.Record == 148 && role == 1 || m.Slot == 73)
                    sounds.Add((name, [(m.Slot == 73 ? 30 : 20, 0, [1, 3])]));
            }
        }

        // Shared clips: the stances loop, the endings lie, sit or kneel; the rest stand.
        var shared = new List<byte[]?>();
        for (int i = 0; i < SharedNames.Length; i++)
        {
            string n = SharedNames[i];
            shared.Add(n switch
            {
                "V101" => Clip(sk, 30, Still(30, With(ArmsDown, (1, -1.57, 0, 0)), 1.5).Item2),
                "V102" => Clip(sk, 30, Still(30, With(ArmsDown, (1, 1.57, 0, 0)), 1.5).Item2),
                "K401" => Clip(sk, 30, Still(30, With(ArmsDown, (1, 1.2, 0, 0), (25, -1.5, 0, 0), (35, -1.5, 0, 0)), 5).Item2),
                "K301" => Clip(sk, 30, Still(30, With(ArmsDown, (25, -1.5, 0, 0), (35, -1.5, 0, 0)), 2.5).Item2),
                "D201" or "D202" => Clip(sk, 30, Still(30, Guard).Item2),   // the front lock-up: where a front grapple starts
                _ when i <= 10 => Clip(sk, 60, [P(0, With(Guard, (3, 0.05 * (i % 5), 0, 0))), P(30, With(Guard, (3, 0.05 * (i % 5) + 0.08, 0, 0)), HipsHeight - 0.3), P(60, With(Guard, (3, 0.05 * (i % 5), 0, 0)))]),
                _ => Clip(sk, 30, Still(30, ArmsDown).Item2),
            });
        }
        var sharedPlays = SharedNames.Select((_, i) => Play(loop: i <= 10)).ToList();
        var sharedMoves = Enumerable.Range(0, 132).Select(_ => { var r = new int[Game.StandIn.MoveFields]; r[0] = 40; return r; }).ToList();

        // The roster: every record plays the same moves, bar a grapple slot of CAPONE's and GHOSTFACE KILLAH's own (11, 10);
        // its fight record through FightRecord.
        var roster = new List<byte>();
        var moveset = Enumerable.Repeat(0xFFFF, Game.StandIn.MovesetSlots).ToArray();
        foreach (var m in moves.Where(m => m.Slot >= 0)) moveset[m.Slot] = m.Record;
        int[] Moveset(int r)
        {
            var own = (int[])moveset.Clone();
            if (Roster[r].Name is "CAPONE" or "GHOSTFACE KILLAH") own[Roster[r].Name == "CAPONE" ? 11 : 10] = 148;
            return own;
        }
        for (int r = 0; r < Roster.Length; r++)
        {
            var row = new byte[Game.StandIn.RosterSize];
            System.Text.Encoding.Latin1.GetBytes(Roster[r].Name).CopyTo(row, 0);
            int[] values = [Roster[r].Attire, 0, r, r, r, Roster[r].Stance];
            for (int k = 0; k < values.Length; k++) Put(row, 32 + 4 * k, values[k]);
            var fight = FightRecord.Unpack(new byte[Game.StandIn.FightSize]);
            fight["styles"]!["stance"] = Roster[r].Stance;
            foreach (var (stat, k) in FightRecord.Stats.Select((s, k) => (s, k))) fight["stats"]![stat] = 5 + (r + k) % 10;
            (FightRecord.Pack(fight) ?? throw new InvalidOperationException("a fight record that doesn't pack")).CopyTo(row, 56);
            roster.AddRange(row);
        }

        var pictures = new byte[]?[6 * 256];
        for (int r = 0; r < Roster.Length; r++)
            for (int kind = 0; kind < 3; kind++)
                pictures[kind * 256 + r] = Pictures.Indexed(32, 32, (x, y) => (x / 8 + y / 8 + r + kind) % 3 + 1, [0, 0xFFFFFF, 0xC02020 + 0x1800 * r, 0x2020C0]);
        for (int v = 0; v < Venues.Count; v++)
            for (int kind = 3; kind < 6; kind++)
                pictures[kind * 256 + v] = Pictures.Indexed(32, 16, (x, y) => (x / 4 + v) % 2 + 1, [0, 0x808080, 0x20A020 + 0x10 * v]);

        byte[] eyes = EyeTrack.Write(240, [new(0, 0, 0), new(120, 8, 4), new(240, 0, 0)], [new(0, 0, 0), new(120, 8, 4), new(240, 0, 0)]);

        var entries = new byte[]?[Game.StandIn.Count];
        entries[Game.StandIn.MoveNames] = Strings(names);
        entries[Game.StandIn.Moves] = Rows(rows);
        entries[Game.StandIn.SharedMoves] = Rows(sharedMoves);
        entries[Game.StandIn.Movesets] = [.. Int(Roster.Length), .. Enumerable.Range(0, Roster.Length).SelectMany(r => Moveset(r).SelectMany(e => BitConverter.GetBytes((ushort)e)))];
        entries[Game.StandIn.Plays] = Rows(plays);
        entries[Game.StandIn.SharedPlays] = Rows(sharedPlays);
        entries[Game.StandIn.ClipNames] = Strings(clipNames);
        entries[Game.StandIn.SharedClipNames] = Strings(SharedNames);
        entries[Game.StandIn.Roster] = [.. Int(Roster.Length), .. roster];
        // The select screen: one square per wrestler, his first roster record and how many attires he has; as in the
        // game, the four starters on squares 7 to 10.
        var squares = Roster.Select((r, i) => (r.Name, i)).GroupBy(r => r.Name).Select(g => (g.Key, First: g.First().i, Count: g.Count())).ToList();
        string[] front = ["FIGHTER 11", "FIGHTER 12", "FIGHTER 13", "FIGHTER 14", "FIGHTER 15", "FIGHTER 16", "BRIGGS", "SPIDER", "TANK", "PROOF"];
        squares = [.. front.Select(n => squares.First(q => q.Key == n)), .. squares.Where(q => !front.Contains(q.Key))];
        entries[Game.StandIn.SelectGrid] = [.. Int(squares.Count), .. squares.SelectMany(q => Int(q.First).Concat(Int(q.Count)))];
        entries[Game.StandIn.SoundEvents] = [.. Int(sounds.Count), .. sounds.SelectMany(s => Latin1(s.Clip).Concat(Int(s.Events.Length))
            .Concat(s.Events.SelectMany(e => Int(e.Frame).Concat(Int((int)e.Id)).Concat(Int(e.Values.Length)).Concat(e.Values.SelectMany(Int))))) ];
        entries[Game.StandIn.Clips] = Game.StandIn.Pak(clips);
        entries[Game.StandIn.SharedClips] = Game.StandIn.Pak(shared);
        entries[Game.StandIn.EyeTracks] = Game.StandIn.Pak([eyes]);
        entries[Game.StandIn.SelectPictures] = Game.StandIn.Pak(pictures);
        return Game.StandIn.Pak(entries);
    }

    /// <summary>A clip's settings: no hit window, never unreachable, no single keys, speed 100, four empty windows.</summary>
    static int[] Play(bool loop)
    {
        var p = new int[Game.StandIn.PlayFields];
        (p[0], p[1], p[2], p[3]) = (2046, 2046, 2047, 2047);
        foreach (int k in new[] { 4, 5, 6, 7, 8, 9, 12 }) p[k] = 2047;
        p[11] = 1;
        p[16] = 100;
        p[17] = loop ? 1 : 0;
        for (int w = 0; w < 4; w++) (p[18 + 3 * w], p[19 + 3 * w], p[20 + 3 * w]) = (2047, 2047, 127);
        return p;
    }

    static byte[] Int(int v) => BitConverter.GetBytes(v);
    static byte[] Latin1(string s) => [.. System.Text.Encoding.Latin1.GetBytes(s), 0];
    static byte[] Strings(IReadOnlyList<string> list) => [.. Int(list.Count), .. list.SelectMany(Latin1)];
    static byte[] Rows(IReadOnlyList<int[]> rows) =>
        [.. Int(rows.Count), .. Int(rows.Count > 0 ? rows[0].Length : 0), .. rows.SelectMany(r => r.SelectMany(Int))];
}
