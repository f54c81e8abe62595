/*
 * Renders pose cells for one attire row of a game directory as raw files plus a JSON index. Run
 * loads the skeleton, the attire's model and a shared stance clip. It then passes eyes and lips to
 * Details or renders every frame of a face or hand pose. Both paths write 320 by 320 cells into
 * outDir.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Alrovio.App.Views;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;

namespace Alrovio.App;

// Contact sheet for a pose: every frame of the chosen hand or face pose,
// or a set of eye and lip details, rendered into a raw RGBA per cell,
// with a JSON index of the written cells.
internal static class PoseSheet
{
    public static int Run(string gameDir, int row, string part, string outDir)
    {
        var game = Game.Open(gameDir);
        var skeleton = Skeleton.Load(game);
        // First throws if no attire has a first item equal to row.
        var attire = game.Attires().First(a => a.Item1 == row);
        var model = Alrovio.Core.Model.WrsModel.Read(game.Chunk(attire.Item3));
        var stance = Clip.Read(game.ClipBytes(10000 + game.SharedClipNames.ToList().IndexOf("A101")),
            skeleton);

        bool eyes = part == "eyes", lips = part == "lips";
        if (eyes || lips)
            return Details(model, stance, attire.Item2, row, part, outDir);
        // Any part other than "face" or "left hand" is rendered as the right hand.
        int shift = part == "face" ? PoseWords.Face : part == "left hand" ? PoseWords.LeftHand : PoseWords.RightHand;

        var pose = model.Pieces.FirstOrDefault(p => p.Rig?.Shift == shift)
            ?.Rig?.Poses?.LastFrame;
        // Falls back to 10 face frames or 21 hand frames when no piece has a rig with this shift,
        // or that rig has no poses.
        int frames = pose ?? (shift == PoseWords.Face ? 10 : 21);

        Directory.CreateDirectory(outDir);
        var rows = new List<object>();
        for (int f = 1; f <= frames; f++)
        {
            var cells = PosePictures.Render(model, stance, shift, f, 320);
            // For example, part "left hand" at frame 3 is written as left_hand_03.raw.
            var path = Path.Combine(outDir, $"{part.Replace(' ', '_')}_{f:00}.raw");
            using (var fs = File.Create(path))
            using (var bw = new BinaryWriter(fs))
            {
                // Each raw file starts with width and height, then the rendered pixels in order.
                bw.Write(320); bw.Write(320);
                foreach (var px in cells) bw.Write(px);
            }
            rows.Add(new { frame = f, file = Path.GetFileName(path) });
        }
        File.WriteAllText(Path.Combine(outDir, part.Replace(' ', '_') + ".json"),
            JsonSerializer.Serialize(new { attire = attire.Item2, row, part, cells = rows }));
        return 0;
    }

    private static int Details(Alrovio.Core.Model.WrsModel model, Clip stance,
        string name, int row, string part, string outDir)
    {
        Directory.CreateDirectory(outDir);
        var rows = new List<object>();
        // Eyes give five cells offset 15 each way from a rest position. Lips give twelve cells for
        // frames 0 to 11 with no offset.
        var set = part == "eyes"
            ? new[] { ("rest", 0d, 12.9, 0), ("x+15", 15d, 12.9, 0), ("x-15", -15d, 12.9, 0),
                      ("y+15", 0d, 27.9, 0), ("y-15", 0d, -2.1, 0) }
            : Enumerable.Range(0, 12).Select(n => ($"lip {n}", 0d, 0d, n)).ToArray();
        int j = 0;
        foreach (var (label, x, y, frame) in set)
        {
            var raw = PosePictures.RenderDetail(model, stance,
                part == "eyes", x, y, frame, 320);
            // j numbers the cells in set order, so eyes are written as eyes_00 to eyes_04.
            var path = Path.Combine(outDir, $"{part}_{j++:00}.raw");
            using (var fs = File.Create(path))
            using (var bw = new BinaryWriter(fs))
            { bw.Write(320); bw.Write(320); foreach (var px in raw) bw.Write(px); }
            rows.Add(new { cell = label, file = Path.GetFileName(path) });
        }
        File.WriteAllText(Path.Combine(outDir, part + ".json"),
            JsonSerializer.Serialize(new { attire = name, row, part, cells = rows }));
        return 0;
    }
}
