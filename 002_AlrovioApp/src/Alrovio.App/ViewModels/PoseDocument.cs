using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;
using Alrovio.Core;
using Alrovio.Core.Pose;

namespace Alrovio.App.ViewModels;

public sealed record FillMark(Vec3d At, bool Foot, bool Sliding, int Id);

public sealed record CloseUpShot(Vec3d Eye, Vec3d At, string Caption, int Model);

/// <summary>One choice of a dialog - a checkbox row; <see cref="Pick"/> runs when it is chosen.</summary>
public sealed record GapChoice(string Label, bool On, Action Pick);

/// <summary>A pose on the Ready page - shown as a thumbnail and its name.</summary>
public sealed partial class ReadyPoseTile : ObservableObject
{
    /// <summary>The thumbnail - null while it renders.</summary>
    [ObservablePropertyAttribute] private Bitmap? _image;
    public bool HasImage => Image != null;
    public required string Label { get; init; }
    public required string Hover { get; init; }
    public required PoseCopy Pose { get; init; }
    public required IRelayCommand Put { get; init; }
    public required IRelayCommand PutMirrored { get; init; }
    public SavedPose? Saved { get; init; }
    /// <summary>True on a saved pose's tile, which carries Rename and Delete.</summary>
    public bool IsMine => Saved != null;
    public IRelayCommand? Rename { get; init; }
    public IRelayCommand? Delete { get; init; }
    [ObservablePropertyAttribute] private IReadOnlyList<PoseLine> _lines;

    /// <summary>
    /// HasImage is computed from Image, so it is raised whenever the image changes.
    /// </summary>
    partial void OnImageChanged(Bitmap? value) => OnPropertyChanged(nameof(HasImage));
}

/// <summary>One named row of Ready poses.</summary>
public sealed class ReadyPoseGroup
{
    public required string Title { get; init; }
    public ObservableCollection<ReadyPoseTile> Tiles { get; } = new();
}

/// <summary>Camera shots for close-up pictures of the avatar.</summary>
public static class BlazinCloseUp
{
    /// <summary>
    /// C# % keeps the sign, so a lands in (-360, 360) and is then folded into [-180, 180]. For
    /// example, 270 gives -90 and -190 gives 170.
    /// </summary>
    private static double Wrap(double a) { a = a % 360.0; if (a > 180) a -= 360; if (a < -180) a += 360; return a; }

    /// <summary>
    /// Gives the headings from (x, z) away from the points (77, 77) and (-77, 77), offset by +25
    /// and -25 degrees. At the origin this gives (-110, 110).
    /// </summary>
    public static (double backLo, double backHi) Arc(double x, double z)
    {
        double fromPost = Math.Atan2(-77 - x, 77 - z) * 180 / Math.PI;
        return (Wrap(Math.Atan2(77 - x, 77 - z) * 180 / Math.PI + 25 + 180), Wrap(fromPost - 25 + 180));
    }

    /// <summary>The camera path for the avatar's head: one shot per picture, the view turning a tenth of the way toward the previous head each step.</summary>
    public static CameraShot[] Shots(Vec3d anchor, double facing, Func<int, Vec3d> head, int pictures, Random? random)
    {
        double R() => random?.NextDouble() ?? 0.5;
        // The radius is 20 without a random, otherwise from 19.0 to just under 21.
        double radius = random == null ? 20.0 : 20.0 + (random.Next(2000) - 1000) / 1000.0;
        var (backLo, backHi) = Arc(anchor.X, anchor.Z);
        double h = Wrap(facing);
        double side;
        // A facing outside the arc is moved 10 degrees inside the bound on its side, picked by the
        // sign of the facing.
        if (h < backLo || h > backHi) side = h < 0 ? backLo + 10 : backHi - 10;
        else { double lo = Math.Max(backLo, h - 45), hi = Math.Min(backHi, h + 45); side = random == null ? Math.Clamp(h, lo, hi) : (hi - lo) * R() + lo; }
        // The pitch is 0 without a random, otherwise a whole degree from -15 to 14.
        double pitch = (random == null ? 0 : random.Next(30) - 15) * Math.PI / 180;
        double yaw = side * Math.PI / 180;
        // The camera aims at a point 2 below the first head.
        Vec3d chest = head(0) - new Vec3d(0, 2.0, 0);
        Vec3d eye = chest + new Vec3d(radius * Math.Cos(pitch) * Math.Sin(yaw), -radius * Math.Sin(pitch), radius * Math.Cos(pitch) * Math.Cos(yaw));
        // The eye never goes below a height of 12.5.
        eye = new(eye.X, Math.Max(eye.Y, 12.5), eye.Z);
        var shots = new CameraShot[pictures];
        Vec3d dir = Norm(chest - eye);
        for (int i = 0; i < pictures; i++)
        {
            if (i > 0)
            {
                // Each shot eases a tenth of the way toward the head of the previous picture. The
                // eye stays put, and only the look-at point moves.
                Vec3d target = Norm(head(i - 1) - new Vec3d(0, 2.0, 0) - eye);
                dir = Norm(dir + (target - dir) * 0.1);
            }
            shots[i] = new CameraShot(eye, eye + dir * radius, 30, 0);
        }
        return shots;
    }

    /// <summary>
    /// The 1e-9 floor keeps a zero vector from dividing by zero.
    /// </summary>
    private static Vec3d Norm(Vec3d v) => v * (1 / Math.Max(1e-9, Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z)));
}

/// <summary>One voice line to pick - a stock one, or a custom entry of a voice set (<see cref="Standard"/> marks the bank's own copy).</summary>
public sealed record VoiceLineChoice(string Bank, string Label, string? File = null, bool Standard = false)
{
    /// <summary>
    /// A custom line is one with a file that is not the bank's standard copy.
    /// </summary>
    public bool IsCustom => File != null && !Standard;
    /// <summary>
    /// Lists and pickers show the label.
    /// </summary>
    public override string ToString() => Label;
}
