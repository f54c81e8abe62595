// The stand-in game's self-check: the folder just written, read through Core's own readers, as the tool reads a game.
using Alrovio.Core.Model;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.Core.Sound;

namespace Alrovio.StandIn;

public static class SelfCheck
{
    /// <summary>Reads the game in <paramref name="gameDir"/> as the tool does; prints one line a check, true when all pass.</summary>
    public static bool Run(string gameDir, TextWriter log)
    {
        int fails = 0;
        void Check(string what, Func<string> read)
        {
            try { log.WriteLine($"ok    {what}: {read()}"); }
            catch (Exception e) { fails++; log.WriteLine($"FAIL  {what}: {e.GetType().Name}: {e.Message}"); }
        }
        var game = Game.Open(gameDir);
        Check("skeleton", () => $"{Skeleton.Load(game).Count} bones");
        Check("model", () =>
        {
            var model = WrsModel.Read(game.Chunk(0));
            return $"{model.TriangleCount} triangles; poses: face {model.Rigs[3].Poses?.LastFrame}, lips 0-{model.Rigs[3].LipPoses?.LastFrame}, "
                + $"hands {model.Rigs[4].Poses?.LastFrame} and {model.Rigs[5].Poses?.LastFrame}";
        });
        for (int v = 0; v < 12; v++)
        {
            int venue = v;
            Check($"venue {v}", () => $"{ArenaRing.ReadGameWhole(game, venue).TriangleCount} triangles");
        }
        Check("sounds", () =>
        {
            var library = SoundLibrary.Open(game);
            var sets = new ArenaSoundFiles(library, game).Sets;
            var plays = library.Engine.Run(9, [400, 1], library.MatchBanks([library.Voice(0), library.Voice(9)], Floor.Mat), new Random(3));
            return $"{sets.Count} sound sets, event 9 plays {plays.Count}, {library.Lines(true).Count} intro lines";
        });
        Catalog? cat = null;
        Check("catalogue", () => { cat = new Catalog(game); return $"{cat.Types.Count} moves: {string.Join(", ", cat.Types.Select(t => $"{game.MoveNames[t.Key]} ({t.Value})"))}"; });
        Check("endings", () => $"{Spec.Endings(game).Count} endings");
        if (cat != null)
        {
            string temp = Path.Combine(Path.GetTempPath(), "stand-in-export-" + Guid.NewGuid().ToString("N"));
            try
            {
                var endings = Spec.Endings(game);
                foreach (int r in cat.Types.Keys.Where(r => !cat.Parent.ContainsKey(r)))
                    Check($"export {game.MoveNames[r]}", () =>
                    {
                        MoveExport.Export(game, cat, r, Path.Combine(temp, r.ToString()), endings);
                        return $"{Directory.GetFiles(Path.Combine(temp, r.ToString()), "*", SearchOption.AllDirectories).Length} files";
                    });
            }
            finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
        }
        log.WriteLine(fails == 0 ? "self-check: all read" : $"self-check: {fails} failed");
        return fails == 0;
    }
}
