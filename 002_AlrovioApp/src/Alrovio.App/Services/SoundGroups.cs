using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Alrovio.Core.Sound;
using NAudio.Wave;

namespace Alrovio.App.Services;

/// <summary>
/// The arena's sounds, gathered into labelled groups: the crowd's noise and
/// loops, the arena's own effects, and the welcome lines.
/// </summary>
public static class SoundGroups
{
    /// <summary>The crowd bank for a kind of crowd.</summary>
    public static string CrowdBank(string crowd) => crowd switch
    {
        "big" => "CRBIG",
        "small indoors" => "CRSMINT",
        "small outdoors" => "CRSMEXT",
        _ => "CRNULL",
    };

    /// <summary>
    /// The distinct recordings a bank's play lists pick from for these events.
    /// </summary>
    private static List<ArenaRecording> Of(ArenaSoundFiles files, string bank, params int[] events)
        => [.. events.SelectMany(ev =>
                files.PlayLists(bank, ev).SelectMany(m => m).SelectMany(p => p)).Distinct()
                .Select(r => new ArenaRecording(bank, r))];

    /// <summary>
    /// The groups for a level's crowd: its noise, its loops and shouts where
    /// the bank has them, and the sounds of the crowd's events.
    /// </summary>
    public static List<SoundGroup> Crowd(ArenaSoundFiles files, string crowd)
    {
        var bank = CrowdBank(crowd);
        var groups = new List<SoundGroup>();
        // Event 15's recordings for the bank. They become the noise group only when the bank
        // yields no bed.
        var the = Of(files, bank, 15);
        var bed = Bed(files, bank);
        // With a bed, the noise group carries it so PlayAsync can play it the game's way. The
        // smaller groups below are marked InNoise so their recordings are not also played one by
        // one.
        if (bed != null)
        {
            // Bed sets calm and excited together, but it can return a bed with shouts and no
            // loops, so both may be null here.
            var singles = new[] { (bed.Calm, "Calm"), (bed.Excited, "Excited") }
                .Where(x => x.Item1 != null).ToList();
            var blends = new[] { (bed.Always, "Always"), (bed.Tension, "With tension"),
                (bed.WhenLoud, "When loud") }.Where(x => x.Item1 != null).ToList();
            // The noise group lists the loops first, then the calm shouts, the tense shouts and
            // the extra loops.
            List<ArenaRecording> samples =
                [.. singles.Select(x => x.Item1), .. bed.CalmShouts,
                    .. bed.TenseShouts, .. blends.Select(x => x.Item1)];
            groups.Add(new SoundGroup("The crowd's noise",
                "all match long, louder as the fight heats up", samples, null, bed));
            // Each smaller group is added only when it has recordings, so a bank with shouts but
            // no loops gets no loop group.
            if (singles.Count > 0)
            {
                groups.Add(new SoundGroup("Background loops",
                    "all match long, blended as the crowd gets louder",
                    singles.Select(x => x.Item1).ToList(),
                    InNoise: true, Names: singles.Select(x => x.Item2).ToList()));
            }
            if (bed.CalmShouts.Count > 0)
            {
                groups.Add(new SoundGroup("Calm shouts",
                    "one every 8 seconds while the fight has no tension",
                    bed.CalmShouts, InNoise: true));
            }
            if (bed.TenseShouts.Count > 0)
            {
                groups.Add(new SoundGroup("Tense shouts",
                    "one every 8 seconds once it has, none while the loops blend",
                    bed.TenseShouts, InNoise: true));
            }
            if (blends.Count > 0)
            {
                // Names line up by index with the recordings, in the order Always, With tension,
                // When loud, with the missing ones dropped.
                groups.Add(new SoundGroup("Extra loops", "under the background loops",
                    blends.Select(x => x.Item1).ToList(), InNoise: true,
                    Names: blends.Select(x => x.Item2).ToList()));
            }
        }
        else if (the.Count > 0)
        {
            // This group has no bed and is not InNoise, so PlayAsync plays its recordings
            // directly.
            groups.Add(new SoundGroup("The crowd's noise",
                "all match long, louder as the fight heats up", the));
        }
        // The event groups follow the noise groups in EventSounds order, and empty ones are
        // skipped.
        foreach (var (label, note, idEvent) in EventSounds)
        {
            var recordings = Of(files, bank, idEvent);
            if (recordings is { Count: > 0 })
            {
                groups.Add(new SoundGroup(label, note, recordings));
            }
        }
        return groups;
    }

    /// <summary>
    /// Each crowd bank's three sample loops, by their number in its stream bank.
    /// </summary>
    private static readonly Dictionary<string, int[]> SampleLoopsOf =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["CRBIG"] = [12, 8, 13],
            ["CRSMINT"] = [4, 8, 5],
            ["CRSMEXT"] = [9, 5, 10],
        };

    /// <summary>
    /// The crowd's loops and shouts, as the play lists of event 15 pair them:
    /// a pair of lists naming two recordings holds the excited and calm loops,
    /// a pair of long lists the calm and tense shouts.
    /// </summary>
    private static BedRecordings Bed(ArenaSoundFiles files, string bank)
    {
        ArenaRecording calm = null, excited = null;
        IReadOnlyList<ArenaRecording> calmShouts = [];
        IReadOnlyList<ArenaRecording> tenseShouts = [];
        foreach (var model in files.PlayLists(bank, 15))
        {
            // Only play lists of exactly two lists are read, and only when every id has 12 in the
            // bits above the low twelve, that is ids 49152 to 53247.
            if (!model.All(p => p.All(r => r >> 12 == 12)) || model.Count != 2)
            {
                continue;
            }
            // Ids are deduplicated and sorted, so with exactly two the lower becomes excited and
            // the higher calm, whichever list names them. A later matching play list replaces an
            // earlier one.
            var recs = model.SelectMany(p => p).Distinct().OrderBy(r => r).ToList();
            if (recs is [var lo, var hi])
            {
                excited = new ArenaRecording(bank, lo);
                calm = new ArenaRecording(bank, hi);
            }
            else if (model.All(p => p.Count > 4))
            {
                calmShouts = model[0].Select(r => new ArenaRecording(bank, r)).ToList();
                tenseShouts = model[1].Select(r => new ArenaRecording(bank, r)).ToList();
            }
        }
        // With no loops and no shouts there is no bed, and Crowd falls back to the plain event 15
        // recordings.
        if (calm == null && calmShouts.Count == 0)
        {
            return null;
        }
        // The sample loops come from the fixed table, not the play lists, and are null for a bank
        // missing from it such as CRNULL. For example, CRBIG's first is 16384 | 12 = 16396.
        return new BedRecordings(
            calm, excited, calmShouts, tenseShouts,
            SampleLoop(bank, 0), SampleLoop(bank, 1), SampleLoop(bank, 2));
    }

    /// <summary>A crowd bank's sample loop by its place, or null for a bank without them.</summary>
    private static ArenaRecording SampleLoop(string bank, int i)
        => SampleLoopsOf.TryGetValue(bank.ToUpperInvariant(), out var loops)
            ? new ArenaRecording(bank, 16384 | loops[i])
            : null;

    /// <summary>
    /// The crowd's event sounds: label, note and event id.
    /// </summary>
    private static readonly (string, string, int)[] EventSounds =
    [
        ("A sound some moves start", "started and stopped by moves", 54),
        ("Reactions", "to the crowd's mood", 16),
        ("Knockdown cheers", "bigger as the crowd gets louder", 17),
        ("Boos", "when someone leaves the ring", 18),
        ("Pin count", "the crowd counting a pin, one for each number", 63),
    ];

    /// <summary>
    /// The arena's own sounds from its set's effects bank: the background,
    /// the loop, and the stomps, falls and footsteps.
    /// </summary>
    public static List<SoundGroup> Arena(ArenaSoundFiles files, int venue)
    {
        var set = GameSoundSets.Set(venue);
        // A venue with no set, or with a set past the file's list, gets no groups.
        if (set < 0 || set >= files.Sets.Count)
        {
            return [];
        }
        var bank = files.Sets[set].EffectsBank;
        var groups = new List<SoundGroup>();
        var mix = Of(files, bank, 15);
        if (mix is { Count: > 0 })
        {
            groups.Add(new SoundGroup("Background",
                "with the crowd's noise, all match long", mix));
        }
        // Events 60 and 67 share one group, their recordings merged without repeats.
        var loop = Of(files, bank, 60, 67);
        if (loop is { Count: > 0 })
        {
            groups.Add(new SoundGroup("Loop",
                "the whole match, " + (GameSoundSets.Loop(venue) ?? "its own"), loop));
        }
        var wooden = GameSoundSets.Dirt(venue);
        var note = "THE SAME IN EVERY ARENA · ON " + (wooden ? "DIRT" : "CONCRETE")
            + " OUTSIDE THE RING";
        // The floor note goes on the first of the four groups that has recordings, and on no
        // other.
        var first = true;
        foreach (var (label, text, idEvent) in new[]
        {
            ("Stomps", "on the mat and outside", 5),
            ("Impacts on the floor", "light, medium and heavy", 6),
            ("Heavy fall", "the biggest falls", 7),
            ("Footsteps", "walking and running outside", 9),
        })
        {
            var recordings = Of(files, bank, idEvent);
            if (recordings is { Count: > 0 })
            {
                groups.Add(new SoundGroup(label, text, recordings,
                    first ? note : null));
                first = false;
            }
        }
        return groups;
    }

    /// <summary>
    /// A welcome line's takes: an unused line's by its own selector, an
    /// arena's by its sound set's.
    /// </summary>
    public static List<SoundGroup> Flex(ArenaSoundFiles files, string flex)
    {
        // UnusedLines and UnusedSelectors are read by the same index, and the label counts from 1.
        var i = Array.IndexOf(SoundPieces.UnusedLines, flex);
        if (i >= 0)
        {
            var selector = SoundPieces.UnusedSelectors[i];
            var unused = Enumerable.Range(0, files.FlexTakeCount(selector))
                .Select(k => ArenaRecording.Flex(selector, k)).ToList();
            // With no takes the result is no group rather than an empty one.
            return unused.Count == 0 ? [] :
            [
                new SoundGroup($"Unused welcome line {i + 1}",
                    "recorded for no arena; in the fly-in, then he commentates; the game picks one each match",
                    unused),
            ];
        }
        var venue = GameArenas.Venue(flex);
        var set = GameSoundSets.Set(venue);
        // An unknown arena, one with no set, or a set past the file's list gives no groups.
        if (venue < 0 || set < 0 || set >= files.Sets.Count)
        {
            return [];
        }
        var selectors = files.Sets[set].FlexSelector;
        var welcome = Enumerable.Range(0, files.FlexTakeCount(selectors))
            .Select(k => ArenaRecording.Flex(selectors, k)).ToList();
        return welcome.Count == 0 ? [] :
        [
            new SoundGroup(GameArenas.Name(venue) + "'s welcome line",
                "in the fly-in, then he commentates; the game picks one each match",
                welcome),
        ];
    }

    /// <summary>
    /// Plays the groups: the crowd's bed the game's way where one has it,
    /// otherwise every recording of the groups that are not part of the noise.
    /// </summary>
    public static Task PlayAsync(ArenaSoundPlayback playback,
        List<SoundGroup> groups, CrowdMoment moment, object owner)
    {
        // The first group holding a bed decides: its bed plays and the other groups are ignored.
        // Without a bed, InNoise groups are left out because their recordings belong to a noise
        // bed.
        var bed = groups.FirstOrDefault(g => g.Bed != null)?.Bed;
        return bed != null
            ? playback.PlayBedAsync(bed, moment, owner)
            : playback.PlayAsync(groups.Where(g => !g.InNoise)
                .SelectMany(g => g.Recordings), owner);
    }
}
