using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Alrovio.App.Services;
using Alrovio.Core.Pose;

namespace Alrovio.App.ViewModels;

public partial class EditorViewModel
{
    public ObservableCollection<PosePicture> SmallEyePictures { get; } = new();
    public ObservableCollection<PosePicture> BigEyePictures { get; } = new();
    public ObservableCollection<PosePicture> LipPictures { get; } = new();

    public bool HasEyesNote => EyesNote.Length > 0;
    public bool HasLipsWarning => LipsWarning.Length > 0;

    /// <summary>(side, up) in the editor's angle signs (+ = right/up).</summary>
    public static (double Side, double Up) EyeAngles(int direction, bool far)
    {
        // Directions 0 to 8 form a 3×3 grid read row by row, so 5 gives side +1 and vert 0, and 4
        // is the centre.
        int side = direction % 3 - 1, vert = direction / 3 - 1; // vert −1 = up
        int s = side * (far ? 20 : 10);
        // Looking down moves twice as far as looking up: the far ring gives EyeRestY + 8 up but
        // EyeRestY − 16 down.
        double u = EyeRestY + (vert < 0 ? (far ? 8 : 4) : vert > 0 ? -(far ? 16 : 8) : 0);
        return (s, u);
    }

    // Which ring an eye angle shows, and an exact match marks the key for sure.
    private static (int Direction, bool Far, bool Exact) NearestEyes(EyeKey k)
    {
        var best = (4, false, false);
        double bestD = double.MaxValue;
        foreach (bool far in new[] { false, true })
            for (int d = 0; d < 9; d++)
            {
                var (s, u) = EyeAngles(d, far);
                double dist = (s - k.X) * (s - k.X) + (u - k.Y) * (u - k.Y);
                // Only a strictly smaller distance replaces the best, so on a tie the near ring
                // and the lower direction win.
                if (dist < bestD - 1e-9) bestD = dist; else continue;
                // Exact also needs Z near zero.
                best = (d, far, dist < 0.01 && System.Math.Abs(k.Z) < 0.01);
            }
        return best;
    }

    /// <summary>The arrow closest to the key's angle; a tilde means it's not exact.</summary>
    public static string EyeArrow(EyeKey k)
    {
        var (d, far, exact) = NearestEyes(k);
        return (exact ? "" : "~") + (far ? EyeBigArrows : EyeArrows)[d];
    }

    /// <summary>This wrestler's eye keys, in frame order.</summary>
    public List<EyeKey> EyeKeysOf(int role)
    {
        var data = EyesOf(role);
        var read = data == null ? null : EyeTrack.Read(data);
        // Missing data or an unreadable track both give an empty list.
        if (read == null) return new List<EyeKey>();
        return read.Value.Item2.OrderBy(k => k.Frame).ToList();
    }
}
