/*
 * Runs a console self-check of the installed game's arena sound data and returns an exit code: 0
 * when every check passes, 1 when any fails, 2 when the game can't be opened. Link finds the game
 * and Open wraps it in an ArenaSoundFiles. Run compares the sets, playlist counts, decoded CRBIG
 * streams and Flex's takes against fixed expected tables, and prints one ok/FAIL line per check.
 * Dump prints one recording as raw figures.
 */
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Sound;

namespace Alrovio.App;

/// <summary>Checks the arena sound data of the installed game end to end: the 13 sound sets (crowd bank,
/// effects bank, floor and Flex's selector), the crowd and effects banks' playlists, the streams of the
/// CRBIG bank and Flex's takes.</summary>
internal static class ArenaSoundTest
{
    /// <summary>Crowd bank, effects bank, floor and Flex's selector expected for each sound set.</summary>
    static readonly string[] crowds = ["CRSMINT", "CRSMINT", "CRSMINT", "CRSMINT", "CRSMEXT", "CRSMINT",
        "CRSMEXT", "CRSMINT", "CRSMEXT", "CRBIG", "CRSMINT", "CRNULL", "CRNULL"];

    /// <summary>
    /// These four tables are indexed by a set's Set number, so each must hold 13 entries and Set
    /// must be 0 to 12, or the lookups throw.
    /// </summary>
    static readonly string[] effects = ["WHSFX", "WHSFX", "SANCTSFX", "DRGNSFX", "LEFRKSFX", "FACE1SFX",
        "BRDGESFX", "LUDASFX", "JUNKSFX", "DJAM1SFX", "CLUBSFX", "FACE2SFX", "DJAM2SFX"];

    static readonly int[] floors = [2, 2, 2, 3, 2, 2, 3, 2, 3, 2, 2, 2, 2];

    static readonly int[] selectors = [2, 2, 6, 7, 11, 10, 4, 5, 12, 0, 9, 10, 0];

    /// <summary>
    /// Each check runs even after earlier ones fail, so one pass reports every mismatch.
    /// </summary>
    public static int Run()
    {
        var files = Open();
        // A null result means the recomp isn't linked; Link has already printed why.
        if (files == null) { return 2; }

        int Fails = 0;
        // Prints the outcome and counts failures; the final count decides the exit code.
        void Assert(bool ok, string what) { Console.WriteLine((ok ? "ok    " : "FAIL  ") + what); if (!ok) { Fails++; } }

        // distinct recordings an event's playlists use in a bank
        int ev(string bank, int e) => files.PlayLists(bank, e).SelectMany(m => m).SelectMany(p => p).Distinct().Count();
        // Takes the union over the six events, so a recording used by several events counts once.
        // CRSMINT's rows sum to 72+4+3+3+8+3 = 93, but 85 is expected, so 8 recordings are shared
        // between events.
        int recordings(string bank) => new[] { 15, 54, 16, 17, 18, 63 }
            .SelectMany(e => files.PlayLists(bank, e).SelectMany(m => m).SelectMany(p => p)).Distinct().Count();

        IReadOnlyList<GameSoundSet> sets = files.Sets;
        // The All lookups index the tables by s.Set, so a set number outside 0 to 12 throws here
        // rather than failing.
        Assert(sets.Count == 13 &&
            sets.All(s => s.CrowdBank == crowds[s.Set] && s.EffectsBank == effects[s.Set] &&
            (int)s.Floor == floors[s.Set] && s.FlexSelector == selectors[s.Set]),
            "the 13 sound sets read from the game: crowd, effects, floor, Flex's selector as tables.md has them");
        // the sets whose banks or selector differ from the expected ones
        foreach (GameSoundSet s in sets.Where(s => s.CrowdBank != crowds[s.Set] || s.EffectsBank != effects[s.Set] ||
            s.FlexSelector != selectors[s.Set]))
        {
            Console.WriteLine($"      set {s.Set}: {s.CrowdBank} {s.EffectsBank} {s.Floor} selector {s.FlexSelector}");
        }

        // the crowd banks' recordings per event: the noise, the moves' sound, reactions, knockdown cheers, boos, others
        foreach ((string bank, int crowd, int arenaSfx) in new[] {
            ("CRBIG", 80, 93), ("CRSMINT", 72, 85), ("CRSMEXT", 80, 93) })
        {
            // The events are in the same order as in recordings, so rows[i] lines up with the
            // expected list and the message labels.
            var rows = new[] { 15, 54, 16, 17, 18, 63 }.Select(e => ev(bank, e)).ToArray();
            Assert(rows.SequenceEqual([crowd, 4, 3, 3, 8, 3]) && recordings(bank) == arenaSfx,
                $"{bank}: the noise {rows[0]}, the moves' sound {rows[1]}, reactions {rows[2]}, " +
                $"knockdown cheers {rows[3]}, boos {rows[4]}, others {rows[5]}; {recordings(bank)} recordings in all");
        }
        Assert(ev("CRNULL", 15) == 0 && ev("CRNULL", 54) == 4, "CRNULL: no noise, the moves' sound's 4");

        // each arena's background recordings
        var counts = new Dictionary<string, int>
            { ["WHSFX"] = 8, ["SANCTSFX"] = 3, ["DRGNSFX"] = 9, ["LEFRKSFX"] = 5, ["FACE1SFX"] = 9,
             ["BRDGESFX"] = 9, ["LUDASFX"] = 9, ["JUNKSFX"] = 11, ["DJAM1SFX"] = 0, ["CLUBSFX"] = 9,
             ["FACE2SFX"] = 5, ["DJAM2SFX"] = 5 };
        // ev is evaluated a second time only for mismatching banks, to show the actual count.
        var off = counts.Where(kv => ev(kv.Key, 15) != kv.Value).Select(kv => $"{kv.Key} {ev(kv.Key, 15)}").ToList();
        Assert(off.Count == 0, "each arena's background recordings as counted (" + (off.Count == 0 ? "12 banks" : string.Join(", ", off)) + ")");
        // the banks with a loop, and the stomps, impacts, heavy fall and footsteps every arena shares
        var loops = counts.Keys.Where(b => ev(b, 60) + ev(b, 67) > 0).Order().ToList();
        Assert(loops.SequenceEqual(["BRDGESFX", "SANCTSFX", "WHSFX"]), "a loop in " + string.Join(", ", loops));
        // Distinct over the four-count tuples leaves one element only when all 12 banks agree.
        var shape = counts.Keys.Select(b => (stomps: ev(b, 5), impacts: ev(b, 6), heavy: ev(b, 7), steps: ev(b, 9))).Distinct().ToList();
        Assert(shape.Count == 1 && shape[0] is (4, 13, 1, 3), "stomps, impacts, the heavy fall, footsteps: " + shape[0] + " in every arena");

        // the CRBIG bank's '.schl' streams, decoded one by one
        byte[]? big = ReadArenaBank("CRBIG");
        int ok = 0; long total = 0;
        // Only offsets on 128-byte steps are probed, and o + 4 <= Length keeps the four-byte read
        // in bounds. A missing bank leaves ok at 0, so the assert fails.
        for (int o = 0; big != null && o + 4 <= big.Length; o += 128)
        {
            if (big[o] == 83 && big[o + 1] == 67 && big[o + 2] == 72 && big[o + 3] == 108)
            {
                // Schl returns null when a stream can't be decoded, and such a stream isn't
                // counted.
                var s = ArenaSoundFiles.Schl(big, o);
                // Sample counts are summed across all channels as long.
                if (s != null) { ok++; total += s.Channels.Sum(c => (long)c.Length); }
            }
        }
        Assert(ok == 70 && total == 41452244, $"CRBIG's .ast: {ok} streams, {total} samples decoded (the research: 70, 41452244)");
        var hold = files.Recording("CRBIG", 16387);
        // The cast to int comes before Math.Abs because Math.Abs(short.MinValue) throws. A peak
        // above 1000 catches a decode that yields only silence.
        Assert(hold != null && hold.Rate > 0 && hold.Channels[0].Length == 213333 &&
            hold.Channels[0].Max(x => Math.Abs((int)x)) > 1000,
            $"CRBIG sample 3 (EA-XA): {hold?.Channels[0].Length} samples at {hold?.Rate} Hz, not silent");
        var stream1 = files.Recording("CRBIG", 49153);
        Assert(stream1?.Channels is { Length: 2 } && stream1.Seconds > 60,
            $"CRBIG stream 1 (the calm bed, both parts): {stream1?.Channels.Length} channels, {stream1?.Seconds:0.0} s");

        // Flex's takes per selector, and the 15 of selector 0 decoded
        var takes = files.FlexTakeCounts();
        int[] want = [15, 7, 16, 6, 10, 13, 7, 9, 6, 11, 7, 7, 11];
        // GetValueOrDefault gives 0 for a selector with no takes, so that selector fails against
        // its wanted count.
        Assert(Enumerable.Range(0, 13).All(s => takes.GetValueOrDefault(s) == want[s]),
            "Flex's venue line: takes per selector " + string.Join(", ", Enumerable.Range(0, 13).Select(s => takes.GetValueOrDefault(s))));
        var def = files.FlexTakes(0);
        Assert(def.Count == 15 && def.All(t => t.Seconds > 0.5),
            "Def Jam's 15 takes decoded: " + string.Join(", ", def.Select(t => $"{t.Seconds:0.0} s")));

        Console.WriteLine(Fails == 0 ? "all ok" : $"{Fails} failed");
        return Fails == 0 ? 0 : 1;
    }

    /// <summary>
    /// Finds the first archive entry ending in a backslash, the bank name and ".ast", compared
    /// case-insensitively. Returns null when there is none.
    /// </summary>
    internal static byte[]? ReadArenaBank(string bank)
    {
        Game game = Link();
        var viv = new VivArchive(Path.Combine(game.GameDir, "AUDIO", "MAIN.VIV"));
        string? name = viv.Names.FirstOrDefault(n => n.EndsWith(@"\" + bank + ".ast", StringComparison.OrdinalIgnoreCase));
        return name == null ? null : viv.Read(name);
    }

    /// <summary>One recording out of a bank, or one of Flex's takes, as plain numbers.</summary>
    public static int Dump(string bank, string reference, bool flex)
    {
        ArenaSoundFiles? files = Open();
        if (files == null) { return 2; }
        // The reference is parsed as hex. In flex mode it is a selector, and only that selector's
        // first take is shown.
        int rec = Convert.ToInt32(reference, 16);
        var sound = flex ? files.FlexTakes(rec).FirstOrDefault() : files.Recording(bank, rec);
        if (sound == null) { Console.WriteLine("can't be read"); return 1; }
        Console.WriteLine($"{sound.Channels.Length} channels, {sound.Rate} Hz, {sound.Channels[0].Length} samples ({sound.Seconds:0.00} s)");
        for (int c = 0; c < sound.Channels.Length; c++)
        {
            short[] pcm = sound.Channels[c];
            long sum = 0, sq = 0;
            // Totals are kept in long because a squared short can reach 2^30, and summing many of
            // them overflows int.
            foreach (short s in pcm) { sum += s; sq += (long)s * s; }
            Console.WriteLine($"channel {c}: first {string.Join(' ', pcm.Take(12))}; sum {sum}; sum of squares {sq}");
        }
        return 0;
    }

    static Game? Link()
    {
        (RecompLink? link, string detail) = RecompLink.Check(ToolHome.Find().RecompFolder);
        // Prints why the link check failed; OpenGame is then skipped and null is returned.
        if (link == null) { Console.WriteLine("link the recomp first (" + detail + ")"); }
        return link?.OpenGame();
    }

    static ArenaSoundFiles? Open()
    {
        Game? game = Link();
        return game == null ? null : new ArenaSoundFiles(SoundLibrary.Open(game), game);
    }
}
