using Alrovio.App.Services;
using Alrovio.App.Views;
using Alrovio.Core.Pose;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

// The small types the animation editor and its views share: what the stick view asks of an
// editor, the wrestlers it draws, the rows and chips of the side panel.

/// <summary>An editor whose camera the stick view steers: drags orbit or slide it, the wheel
/// zooms or swings it, a click on one of its marks goes there.</summary>
public interface ICameraEditor
{
    bool CameraThrough { get; }
    void CameraBegin();
    void CameraOrbit(double across, double up);
    void CameraPan(double across, double up);
    void CameraEnd();
    void CameraWheel(double steps, bool zoom);
    void CameraGoTo(int key);
    /// <summary>Where the view the stick view drew from looked: its eye and its target.</summary>
    void ViewIs(Vec3d eye, Vec3d target);
}

/// <summary>An editor that poses a drawn wrestler's body parts with the mouse.</summary>
public interface IPoser
{
    int PosedIndex { get; }
    int PickedBone { get; }
    bool PoseDragging { get; }
    void PickPart(int drawn, int bone);
    void BeginPose(int drawn, int bone, ViewCamera cam, double x, double y, PoseHandle handle = PoseHandle.Part);
    void DragPose(ViewCamera cam, double x, double y);
    void EndPose();
    void ToggleSlide(int id);
}

/// <summary>A row whose frame boxes have a pick button: the frames to offer, and the one picked.</summary>
public interface IFramePick
{
    IReadOnlyList<ChoiceItem> FrameChoices(string which);
    void PickFrame(string which, string value);
}

/// <summary>A row whose typed value goes back to the last good one when the box is left with a problem.</summary>
public interface IRevertible
{
    void Revert();
}

/// <summary>What a pose drag takes hold of: the part itself, the ring about it, or the lift ball above the hips.</summary>
public enum PoseHandle { Part, Ring, Lift }

/// <summary>The bones the pose tab names (the same numbers as Core's body parts).</summary>
public static class Bone
{
    public const int Hips = 1, LeftArm = 13, RightArm = 19, LeftLeg = 29, RightLeg = 39;
}

/// <summary>One wrestler as the stick view draws it: every bone's point in the world, the parents, a colour.</summary>
public sealed record DrawnWrestler(Vec3d[] Points, int[] Parent, string Color);

/// <summary>A block of the context strip: a clip played from picture <c>From</c> for <c>Pictures</c> pictures.</summary>
public sealed record StripBlock(int From, int Pictures, string Label, bool Edited, bool Wait, string Note);

/// <summary>A line of the now-playing panel, in its wrestler's colour.</summary>
public sealed record NowLine(string Color, string Text);

/// <summary>One part of a move document (the move, its hold ...) in the part picker.</summary>
public sealed record PartChoice(int Index, string Name);

/// <summary>A speed of the play bar.</summary>
public sealed record PlaySpeed(string Name, double Factor)
{
    public static PlaySpeed Half { get; } = new("0.5×", 0.5);
}

/// <summary>An original animation whose sounds can be copied: its group, its row, its files.</summary>
public sealed record SoundSource(string Group, int Row, string Bin, string Json, string Label)
{
    /// <summary>The clip the game keeps the sounds under; null when there is no clip file.</summary>
    public string? Clip => Bin.Length == 0 ? null : Path.GetFileNameWithoutExtension(Bin);
}

/// <summary>The whole chain around the edited move: each wrestler's parts and how they play, the strip, the joins.</summary>
public sealed class ContextView
{
    public required List<ContextTrack> Tracks { get; init; }
    public required List<ChainTrack> Chains { get; init; }
    public required List<IReadOnlyList<StripBlock>> Blocks { get; init; }
    public required List<JoinMark> Joins { get; init; }
    public required CameraShot[] Shots { get; init; }
    public required int MoveStart { get; init; }
    public required int MoveEnd { get; init; }
    public required List<(int After, string Name)> Scenarios { get; init; }

    /// <summary>Pictures in the chain: its longest track.</summary>
    public int Length => Chains.Count == 0 ? 0 : Chains.Max(c => c.Length);

    /// <summary>Where the wrestlers press into the ropes at a picture: each rope window of the part
    /// playing then that holds the part's frame.</summary>
    public IEnumerable<(int Rope, double Width, Vec3d Point)> BounceChances(int picture,
        Func<ChainTrack, int, IReadOnlyList<RopeWindow>?> windows, Func<ChainTrack, double[]> frames)
    {
        foreach (var chain in Chains)
        {
            if (picture >= chain.Length) continue;
            var at = frames(chain)[picture];
            foreach (var window in windows(chain, picture) ?? [])
            {
                if (at < window.From || at > window.To) continue;
                var posed = PoseEngine.Build(Skeleton, chain.Poses[picture]);
                var start = chain.Starts[picture];
                foreach (var pull in RopeBend.Pulls(window.Type, bone => start.ToWorld(posed.Point(bone))))
                    yield return pull;
            }
        }
    }

    /// <summary>The skeleton the chains are posed with.</summary>
    public required Skeleton Skeleton { get; init; }
}

/// <summary>A wrestler chip of the editor: picks whose animation is shown.</summary>
public sealed partial class RoleChip : ObservableObject
{
    public required int Index { get; init; }
    public required string Name { get; init; }
    public required string Color { get; init; }
    public required IRelayCommand Pick { get; init; }
    [ObservableProperty] private bool _on;
    [ObservableProperty] private string _unusedWhy = "";
    [ObservableProperty] private string _details = "";
}

/// <summary>A picture to pick: a face, a hand, an eye look or a lip shape.</summary>
public sealed partial class PosePicture : ObservableObject
{
    public required int Number { get; init; }
    public required string Label { get; init; }
    public bool Missing { get; init; }
    public required IRelayCommand Pick { get; init; }
    public Bitmap? Image { get; init; }
    public bool HasImage => Image is not null;
    [ObservableProperty] private bool _isSelected;
}

/// <summary>A join between two clips of the chain; a click goes to it.</summary>
public sealed class JoinRow : FieldRow
{
    public required string Text { get; init; }
    public bool Look { get; init; }
    public required IRelayCommand GoTo { get; init; }
}

/// <summary>The keys of the editor's sections and pose groups.</summary>
public static class MoveLabels
{
    public const string Windows = "windows", Sounds = "sounds", DefaultPoses = "STANCES", SavedPoses = "CUSTOM POSES";
}

/// <summary>The sound a new sound row has before one is picked.</summary>
public static class SoundChoice
{
    public const string Unset = "";
}

/// <summary>How the frames between two key poses are filled, as the move's notes keep it; null removes the rule.</summary>
public static class Setting
{
    public const string? RuleRemove = null;
    public const string RuleStraight = "straight", RuleEased = "eased", RuleSmooth = "smooth", RuleNo = "none";
}
