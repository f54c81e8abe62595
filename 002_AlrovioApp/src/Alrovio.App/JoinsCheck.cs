using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.App;

/// <summary>
/// A whole-game measurement: how far the bones jump when the game's own moves are played with their
/// context attached — every game move (with its associates) read, built, and run through
/// the chain player, through the context builder the preview uses with its default
/// choices (20 % lock-up, a fresh opponent with the moveset's own opener, the attacker
/// walking Briggs's stance style and the receiver Spider's, hit as the struck reaction).
/// A jump is the largest distance any bone moves between the last picture shown and the
/// next clip's first pose (0,10): the two frames the game's own 12-picture blend run
/// between, which is the visible part of the join's hard cut (a NPC drawn in the middle
/// of a join shows about eight pictures accumulated, of which its own blends account for
/// four or more, so what a fast cut-like jump leaves to be seen is the rest of that
/// counted jump). Written to the file given.
/// </summary>
internal static class JoinsCheck
{
    /// <summary>
    /// Opens the game once and builds one catalog, skeleton and context builder, which every move
    /// below shares.
    /// </summary>
    public static int Run(string gameDir, string outPath)
    {
        var game = Game.Open(gameDir);
        var catalog = new Catalog(game);
        var endings = Spec.Endings(game);
        var skeleton = Skeleton.Load(game);
        var builder = new ContextBuilder(game, skeleton, endings);
        var stances = game.Stances;

        // Nearest-rank percentile: sorts, takes index Round(at × (Count − 1)) and clamps it. With
        // 11 values, .9 picks index 9 and 1 picks the largest. Math.Round rounds halves to even,
        // so with 4 values .5 gives 1.5, which becomes index 2. An empty list prints "-".
        string P(IEnumerable<double> v, double at)
        {
            var s = v.OrderBy(x => x).ToList();
            return s.Count == 0 ? "-" : s[Math.Clamp((int)Math.Round(at * (s.Count - 1)),
                0, s.Count - 1)].ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }

        var rows = new List<(string Type, string Where, double Jump, string Move, string Bone)>();
        var skipped = new List<string>();
        var scratch = Path.Combine(Path.GetTempPath(), "alrovio-joins");
        // Only ordinals with no parent are played. They are sorted so the ten-largest lists and
        // the skipped list come out in the same order on every run.
        foreach (var ordinal in catalog.Types.Keys.Where(r => !catalog.Parent.ContainsKey(r))
            .OrderBy(r => r))
        {
            var name = game.MoveNames[ordinal].Trim();
            // The associates play the chain in their own move's context (the natural-lift
            // specimens and the cave boss's kicks each reference a shell shaped in different
            // game units), where their own body's values come out of range: they are not
            // measured here, only the moves that reach them.
            var folder = Path.Combine(scratch, ordinal.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
            // Any exception while exporting, loading, building or playing drops the rest of this
            // move into the skipped list. It never stops the run.
            try
            {
                // Clears any folder left by an earlier run so the export does not mix with stale
                // files.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                MoveExport.Export(game, catalog, ordinal, folder, endings, []);
                var doc = MoveDocument.Load(folder);
                // Only the first part of the exported move is measured.
                var part = doc.Parts[0];
                var role = part.Type;
                // Parts of these types, and parts with no roles, are not measured. The finally
                // block still removes their folder.
                if (role is "intro" or "victory" or "aerial" or "taunt" || part.Roles.Count == 0)
                {
                    continue;
                }
                // One build per tracked role that begins a chain (the preview builds every
                // appearance its attacker uses; on its own, the chain every clip begins, and
                // the persona's own tracked clips of a moveset's ordinary attack-result
                // moves are theirs to join from, never each other). One preview's partners
                // all share one chain, so one build per role group reads every join.
                var groups = Enumerable.Range(0, part.Roles.Count)
                    .Select(k => EditorViewModel.Group(part, k)).DistinctBy(g => string.Join(",", g))
                    .ToList();
                // The clip cache is fresh for each move and shared by all of that move's role
                // groups.
                var clips = new Dictionary<string, Clip>();
                // stances[0] needs at least one stance. Min(9, Count − 1) falls back to the last
                // stance when there are fewer than ten.
                foreach (var group in groups)
                    foreach (var track in builder.Build(doc, part,
                        LoadedAnimation.From(part, group, name, skeleton, clips),
                        new ContextChoices(20, 100, 0, false, "big stagger", 3,
                            "released", true, "hit"), stances[0],
                        stances[Math.Min(9, stances.Count - 1)]).Tracks)
                    {
                        var playing = ChainPlayer.Run(skeleton, track.Segments, track.First);
                    foreach (var (picture, jump, bone) in playing.Joins)
                    {
                        var segment = playing.SegmentAt[picture];
                        var after = track.Segments[segment];
                        var before = track.Segments[segment - 1];
                        // A join is classed by whether the clips on each side belong to the move.
                        // When neither does, it is the game's own.
                        var where = after.IsMove && !before.IsMove ? "into the move"
                            : !after.IsMove && before.IsMove ? "out of the move"
                            : after.IsMove && before.IsMove ? "inside the move" : "the game's own";
                        // The hit-stop's freezes sit between a swing and the pose it held;
                        // they are not joins between two clips (which is why a big-stagger
                        // impact reads as its size in every hit join below).
                        if (after.Label.Contains("hit-stop", StringComparison.Ordinal)
                            || before.Label.Contains("hit-stop", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        // Joins inside a move's own clips are the timing data's business;
                        // the script only places them and plays straight through.
                        if (after.IsMove && before.IsMove && ReferenceEquals(after.Clip, before.Clip))
                        {
                            continue;
                        }
                        // Each row keeps the part's type, so the report can break every kind of
                        // join down by role.
                        rows.Add((part.Type, where, jump,
                            $"{ordinal} {name} ({track.Name}: {before.Label} → {after.Label})", BoneName(bone)));
                    }
                    }
            }
            catch (Exception ex)
            {
                // Rows already added for this move before the throw are kept. Only the message is
                // recorded.
                skipped.Add($"{ordinal} {name}: {ex.Message}");
            }
            finally
            {
                // Cleanup failures are swallowed so they neither hide the exception above nor stop
                // the loop.
                try { Directory.Delete(folder, true); } catch { }
            }
        }

        var text = new System.Text.StringBuilder();
        text.AppendLine("How far the bones jump at each join when the game's own moves are played with their before and after");
        text.AppendLine("(alrovio --joins; the preview's chain player and context builder, the default choices: lock-up 20, fresh");
        text.AppendLine("opponent, Briggs's stance style for the attacker, Spider's for the receiver). A jump is the largest distance");
        text.AppendLine("(world units; a wrestler is about 18 tall) any bone moves between the last picture shown and the next clip's first");
        text.AppendLine("pose, before the game's 12-picture blend smooths it.");
        text.AppendLine();
        // The four kinds are printed in a fixed order, so a kind with no joins still gets its line
        // with "-" figures.
        foreach (var where in new[] { "into the move", "out of the move", "inside the move", "the game's own" })
        {
            var group = rows.Where(x => x.Where == where).ToList();
            text.AppendLine($"== {where}: {group.Count} joins; median {P(group.Select(x => x.Jump), .5)}, 90 % {P(group.Select(x => x.Jump), .9)}, 95 % {P(group.Select(x => x.Jump), .95)}, largest {P(group.Select(x => x.Jump), 1)}");
            foreach (var role in group.GroupBy(g => g.Type).OrderBy(g => g.Key))
            {
                text.AppendLine($"   {role.Key,-28} {role.Count(),4} joins; median {P(role.Select(x => x.Jump), .5),5}, 90 % {P(role.Select(x => x.Jump), .9),5}, 95 % {P(role.Select(x => x.Jump), .95),5}, largest {P(role.Select(x => x.Jump), 1),5}");
            }
            text.AppendLine("   the ten largest:");
            foreach (var x in group.OrderByDescending(g => g.Jump).Take(10))
            {
                text.AppendLine($"     {x.Jump,5:0.0}  {x.Bone,-12} {x.Move}");
            }
        }
        if (skipped.Count > 0)
        {
            text.AppendLine();
            text.AppendLine($"Not played ({skipped.Count}):");
            foreach (var line in skipped)
            {
                text.AppendLine("  " + line);
            }
        }
        // The file is overwritten on each run. The result is 0 even when some moves were not
        // played.
        File.WriteAllText(outPath, text.ToString());
        Console.Write(text);
        return 0;
    }

    /// <summary>
    /// Several indices share one name. Any index not listed prints as "bone N" instead of failing.
    /// </summary>
    public static string BoneName(int bone) => bone switch
    {
        1 => "pelvis", 3 => "hips", 4 => "belly", 5 => "chest", 6 => "neck", 7 or 8 => "head",
        10 => "left collarbone", 11 => "left shoulder", 12 => "left elbow", 13 or 14 => "left hand",
        16 => "right collarbone", 17 => "right shoulder", 18 => "right elbow", 19 or 20 => "right hand",
        25 => "left hip", 26 => "left knee", 27 or 28 or 29 or 30 => "left foot",
        35 => "right hip", 36 => "right knee", 37 or 38 or 39 or 40 => "right foot",
        _ => $"bone {bone}",
    };
}
