// The stand-in for what the recomp adds to the game of its own (files/game/standard/, which the tool lists as "the
// recomp's own"): mod.json naming two wrestlers, S-WORD and DABO (profile, moveset, model, render, icon, logo and two
// voice lines each), and their 18 moves (each a stand-in game move exported and renamed); the arena THE FACE CLUB SIX
// SIDES (a six-sided ring on THE FACE CLUB). No music (standard/music): the recomp's songs are heard through FFmpeg.
// The names past those the self-tests use are the stand-in's own.
using System.Text;
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Wrestlers;

namespace Alrovio.StandIn;

static class Standard
{
    /// <summary>Each wrestler: names, voice, the slot his moveset shares with one game wrestler only (GHOSTFACE KILLAH's,
    /// CAPONE's), and his moves: the name, the stand-in move it is made from, and its slot.</summary>
    static readonly (string Wrestler, string Full, string Height, string Grunts, string Special, double Win, int Own, (string Name, int From, int Slot)[] Moves)[] Wrestlers =
    [
        ("S-WORD", "S-WORD", "5'8\"", "Asian Male", "SPECIAL1", 2.0, 10,
            [("S-WORD INTRO", 5, 84), ("S-WORD ENTRANCE", 5, 85), ("S-WORD TAUNT", 4, 86), ("S-WORD VICTORY", 6, 95), ("S-WORD CELEBRATION", 6, 96),
             ("DEVIL MAY KRY", 0, 47), ("SWORD SWING", 2, 50), ("S-WORD DIVE", 3, 73), ("KROSS' OVA ZAN", 148, 17)]),
        ("DABO", "DABO", "6'1\"", "Black Male", "SPECIAL2", 3.07, 11,
            [("DABO INTRO", 5, 84), ("DABO ENTRANCE", 5, 85), ("DABO TAUNT", 4, 86), ("DABO VICTORY", 6, 95), ("DABO CELEBRATION", 6, 96),
             ("DABO JAB", 0, 47), ("BIG HOMER", 2, 50), ("DABO DIVE", 3, 73), ("BIG BANG", 148, 21)]),
    ];

    public static void Write(string gameDir, byte[] wrs, Func<int, (byte[] Scene, byte[] Textures)> venue)
    {
        string root = Path.Combine(gameDir, "standard");
        var game = Game.Open(gameDir);
        var cat = new Catalog(game);
        var endings = Spec.Endings(game);
        var moves = new JsonArray();
        var wrestlers = new JsonArray();
        foreach (var w in Wrestlers)
        {
            string dir = Path.Combine(root, "wrestlers", w.Wrestler);
            string grapple = $"game move 148 {game.MoveNames[148].Trim()}";
            var moveset = new JsonObject { ["0"] = $"game move 0 {game.MoveNames[0].Trim()}", ["9"] = grapple, [w.Own.ToString()] = grapple };
            foreach (var (name, from, slot) in w.Moves)
            {
                string folder = Path.Combine(root, "moves", name);
                MoveExport.Export(game, cat, from, folder, endings);
                var move = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "move.json")))!.AsObject();
                move["name"] = name;
                if (name == "BIG BANG") move["type"] = "Blazin' from behind";
                if (name == "DEVIL MAY KRY") ThirdHit(folder, move);
                File.WriteAllText(Path.Combine(folder, "move.json"), move.ToJsonString(new() { WriteIndented = true }) + "\n");
                moves.Add("moves/" + name);
                if (slot >= 0) moveset[slot.ToString()] = name;
            }
            var fight = FightRecord.Unpack(new byte[Game.StandIn.FightSize]);
            foreach (var stat in FightRecord.Stats) fight["stats"]![stat] = 6;
            var profile = new JsonObject
            {
                ["name"] = w.Wrestler, ["full name"] = w.Full, ["height"] = w.Height, ["weight"] = "180 lbs", ["based on"] = "BRIGGS",
                ["voice"] = new JsonObject
                {
                    ["intro line"] = "lines/intro.wav", ["win line"] = "lines/win.wav", ["grunts"] = w.Grunts,
                    ["special-move sound"] = w.Special, ["gender"] = "man", ["shout type"] = 2,
                },
            };
            Put(Path.Combine(dir, "wrestler.json"), Encoding.UTF8.GetBytes(new JsonObject
            { ["format"] = 1, ["profile"] = profile, ["moveset"] = moveset, ["fight"] = fight }.ToJsonString(new() { WriteIndented = true }) + "\n"));
            Put(Path.Combine(dir, "model.wrs"), wrs);
            Put(Path.Combine(dir, "render.png"), Samples.Png(128, 256, (x, y) => Math.Abs(x - 64) < 24 ? 0x6040A0 : 0x202020));
            Put(Path.Combine(dir, "icon.png"), Samples.Png(64, 64, (x, y) => (x + y) % 16 < 8 ? 0x6040A0 : 0x101010));
            Put(Path.Combine(dir, "logo.png"), Samples.Png(128, 32, (x, y) => y % 8 < 4 ? 0xE0E0E0 : 0x000000));
            Put(Path.Combine(dir, "lines", "intro.wav"), Wav(2.0));
            Put(Path.Combine(dir, "lines", "win.wav"), Wav(w.Win));
            wrestlers.Add("wrestlers/" + w.Wrestler);
        }
        Put(Path.Combine(root, "mod.json"), Encoding.UTF8.GetBytes(new JsonObject
        {
            ["name"] = "Def Jam Vendetta Recompiled", ["id"] = "recomp", ["category"] = "Wrestlers",
            ["new"] = new JsonObject { ["wrestlers"] = wrestlers, ["moves"] = moves },
        }.ToJsonString(new() { WriteIndented = true }) + "\n"));

        // THE FACE CLUB (venue 7) with a six-sided ring.
        string arena = Path.Combine(root, "arenas", "THE FACE CLUB SIX SIDES");
        Put(Path.Combine(arena, "model.arena"), Samples.Arena(7, venue(7)));
        Put(Path.Combine(arena, "textures", "@0000.png"), Samples.Png(8, 8, (x, y) => (x + y) % 2 == 0 ? 0x8B0000 : 0x450000));
        Put(Path.Combine(arena, "arena.json"), Encoding.UTF8.GetBytes("{\n  \"format\": 1,\n  \"name\": \"THE FACE CLUB SIX SIDES\",\n  \"ring\": { \"sides\": 6 }\n}\n"));
    }

    /// <summary>A string of three hits: the next hit's folder again inside itself, the next hit's next.</summary>
    static void ThirdHit(string folder, JsonObject move)
    {
        string next = Path.Combine(folder, move["next hit"]!.ToString());
        foreach (var file in Directory.GetFiles(next)) Put(Path.Combine(next, "Next hit", Path.GetFileName(file)), File.ReadAllBytes(file));
        var second = JsonNode.Parse(File.ReadAllText(Path.Combine(next, "move.json")))!.AsObject();
        second["next hit"] = "Next hit";
        File.WriteAllText(Path.Combine(next, "move.json"), second.ToJsonString(new() { WriteIndented = true }) + "\n");
    }

    /// <summary>A mono 16-bit 22050 Hz WAV of a falling tone, the given seconds long.</summary>
    static byte[] Wav(double seconds)
    {
        int n = (int)Math.Round(seconds * 22050);
        using var s = new MemoryStream();
        using var w = new BinaryWriter(s);
        w.Write("RIFF"u8); w.Write(36 + 2 * n); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(2 * n);
        for (int i = 0; i < n; i++) w.Write((short)(6000 * Math.Sin(2 * Math.PI * (300 - 100.0 * i / n) * i / 22050)));
        w.Flush();
        return s.ToArray();
    }

    static void Put(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }
}
