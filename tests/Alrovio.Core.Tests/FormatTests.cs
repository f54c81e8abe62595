/*
 * Checks three move-format round trips. FightRecord packs a JSON tree into 224 bytes and back, and
 * reports fields that are out of range. PyJson writes JSON text exactly as Python's json module
 * would and reads it back. MovePack rebuilds what MoveExport wrote for a small game that
 * StrikeGame builds on disk. Each test works in its own folder from Temp, so runs never share
 * files.
 */
using System.Text.Json.Nodes;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Wrestlers;

namespace Alrovio.Core.Tests;

public sealed class FormatTests
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits with no dashes, so each call gets a new folder.
    /// Nothing here deletes these folders.
    /// </summary>
    static string Temp(string what)
    {
        var dir = Path.Combine(Path.GetTempPath(), $"alrovio-{what}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void FightRecordPacksInto224BytesAndReadsBack()
    {
        // Unpacking 224 zero bytes gives a tree that already has the stats, computer and combos
        // nodes, so the test only has to set the few values it checks.
        var fight = FightRecord.Unpack(new byte[224]);
        fight["stats"]!["power"] = 9;
        fight["computer"]![FightRecord.StorySkill]![1] = 100;
        fight["combos"]![0]!["name"] = "Rush";
        fight["combos"]![0]!["steps"] = new JsonArray(46, 10106);
        var packed = FightRecord.Pack(fight);
        Assert.Equal(224, packed!.Length);
        // The test compares serialized text, so both the values and the key order must come back
        // unchanged.
        Assert.Equal(fight.ToJsonString(), FightRecord.Unpack(packed).ToJsonString());

        fight["stats"]!["power"] = 16;   // four bits hold 0-15
        // An out-of-range field makes Pack return null instead of throwing. Problems explains why,
        // in the form "path: rule".
        Assert.Null(FightRecord.Pack(fight));
        Assert.Contains("\"stats\": \"power\": a whole number 0-15", FightRecord.Problems(fight));
    }

    // What Python's json.dump(o, f, indent=2) and json.dumps(o) write for the same object.
    const string Indented = "{\n  \"name\": \"Caf\\u00e9 \\\"x\\\"\\n\",\n  \"speed\": 100,\n  \"scale\": 12.0,\n  \"small\": 1e-05,\n  \"tiny\": 0.0001,\n  \"big\": 1e+16,\n  \"neg\": -2.5,\n  \"ok\": true,\n  \"none\": null,\n  \"list\": [\n    1,\n    [],\n    {}\n  ],\n  \"nested\": {\n    \"a\": [\n      0.1,\n      2\n    ]\n  },\n  \"del\": \"\\u007f\"\n}";
    const string OneLine = "{\"name\": \"Caf\\u00e9 \\\"x\\\"\\n\", \"speed\": 100, \"scale\": 12.0, \"small\": 1e-05, \"tiny\": 0.0001, \"big\": 1e+16, \"neg\": -2.5, \"ok\": true, \"none\": null, \"list\": [1, [], {}], \"nested\": {\"a\": [0.1, 2]}, \"del\": \"\\u007f\"}";

    [Fact]
    public void PyJsonWritesAsPythonDoes()
    {
        // Holding 12.0 and 100 side by side shows that the writer keeps doubles apart from
        // integers even when a double has a whole value.
        var o = new JsonObject
        {
            ["name"] = "Café \"x\"\n", ["speed"] = 100, ["scale"] = 12.0, ["small"] = 1e-05, ["tiny"] = 0.0001,
            ["big"] = 1e16, ["neg"] = -2.5, ["ok"] = true, ["none"] = null,
            ["list"] = new JsonArray(1, new JsonArray(), new JsonObject()),
            ["nested"] = new JsonObject { ["a"] = new JsonArray(0.1, 2) }, ["del"] = "\u007f",
        };
        var file = Path.Combine(Temp("json"), "move.json");
        PyJson.WriteFile(file, o, 2);
        Assert.Equal(Indented, File.ReadAllText(file));
        Assert.Equal(OneLine, PyJson.Dumps(PyJson.Load(file)));   // read back, floats stay floats
        // TryInt accepts only integer JSON numbers. "12.0" and a boolean are both refused.
        Assert.True(PyJson.TryInt(JsonNode.Parse("12"), out var n) && n == 12);
        Assert.False(PyJson.TryInt(JsonNode.Parse("12.0"), out _));
        Assert.False(PyJson.TryInt(JsonValue.Create(true), out _));
    }

    /// <summary>A game of one standing strike (record 0, slot 46) with one animation, clip 0.</summary>
    static Game StrikeGame(out int[] move, out int[] play)
    {
        // The move record is 31 ints, the same width written in the I([1, 31, .. move]) block
        // below.
        move = new int[31];
        (move[0], move[1], move[2], move[3], move[5], move[6]) = (20, 5, 60, 7, 2, 1);
        (move[7], move[8], move[9], move[11], move[23], move[26], move[21]) = (13, 9, 0, 3, 10, 40, 1);
        // Fills move[12] to move[16] with 1 to 5.
        for (var i = 0; i < 5; i++) move[12 + i] = i + 1;
        move[24] = 0x2000 | 0x800000 | 0x20000 | (int)Spec.FirstTimeOnly;
        // The play row counts 21 listed ints plus three 3-int groups, which makes the 30 ints
        // written as I([1, 30, .. play]).
        play = [5, Spec.NONE, Spec.NONE, Spec.NONE, Spec.NONE, Spec.NONE, Spec.NONE, Spec.NONE, 12, Spec.NONE, 0, 1,
                Spec.NONE, 0, 0, 0, 100, 1, 3, Spec.NONE, 6, .. Enumerable.Repeat<int[]>([Spec.NONE, Spec.NONE, 127], 3).SelectMany(w => w)];
        byte[] I(params int[] v) => [.. v.SelectMany(BitConverter.GetBytes)];
        byte[] Names(params string[] s) => [.. I(s.Length), .. s.SelectMany(x => System.Text.Encoding.Latin1.GetBytes(x + "\0"))];
        // All 128 slots are 0xFFFF except slot 46, which points at record 0.
        var moveset = Enumerable.Repeat((ushort)0xFFFF, 128).ToArray();
        moveset[46] = 0;
        var dir = Temp("game");
        Directory.CreateDirectory(Path.Combine(dir, "DATA"));
        // Game.Open needs this file; GameTests expects a FormatError when it is absent.
        File.WriteAllBytes(Path.Combine(dir, "SLUS_206.39"), new byte[16]);
        File.WriteAllBytes(Path.Combine(dir, "DATA", Game.StandIn.File), Game.StandIn.Pak([
            Names("JAB"), I([1, 31, .. move]), I(0, 31), [.. I(1), .. moveset.SelectMany(BitConverter.GetBytes)],
            I([1, 30, .. play]), I(0, 30), Names("S1"), Names(), I(0), I(0),
            [.. I(1), .. "S1\0"u8, .. I(1, 4, 9 | (int)Spec.FirstTimeOnly, 2, 400, 1)],
            Game.StandIn.Pak([[30, 0, 0, 0]]), Game.StandIn.Pak([]), Game.StandIn.Pak([]), Game.StandIn.Pak([])]));
        return Game.Open(dir);
    }

    [Fact]
    public void MovePackPacksAnExportedMoveBack()
    {
        var game = StrikeGame(out var move, out var play);
        var endings = new Dictionary<int, string> { [1] = "standing" };
        var folder = Temp("move");
        // The same endings table goes to both Export and Pack.
        MoveExport.Export(game, new Catalog(game), 0, folder, endings);

        var packed = MovePack.Pack(folder, endings);
        Assert.Equal("standing strike", packed.Type);
        // Pack must rebuild the full 31-int record, the clip bytes, the play ints and the sounds,
        // all equal to what the game holds.
        Assert.Equal(move, packed.Record);
        var striker = Assert.Single(packed.Roles);
        Assert.Equal(game.ClipBytes(0), striker.Data);
        Assert.Equal(play, striker.Play);
        Assert.Equal(game.Sounds("S1"), striker.Sounds);

        var j = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "move.json")))!;
        // 300 does not fit in 8 bits (0 to 255), so Pack throws a FormatError whose message says
        // so.
        j["damage"]!["hit"] = 300;
        PyJson.WriteFile(Path.Combine(folder, "move.json"), j, 2);
        Assert.Contains("8 bits", Assert.Throws<FormatError>(() => MovePack.Pack(folder, endings)).Message);
    }
}
