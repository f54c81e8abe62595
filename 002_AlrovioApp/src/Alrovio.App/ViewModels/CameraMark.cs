using Alrovio.App.Services;
using Alrovio.Core;
using Alrovio.Core.Pose;

namespace Alrovio.App.ViewModels;

/// <summary>Where the arrows stand among a layer's camera keys.</summary>
public sealed record CameraMark(Vec3d Eye, Vec3d At, double Frame, bool Current);

/// <summary>Which of the present arena's lights are current.</summary>
public sealed record LightMark(string Label, ArenaLight Light, bool Current);

/// <summary>One photograph, offered for the author's taste.</summary>
public sealed record CompareChoice(int Record, string Name, string Text)
{
    // ToString is what a combo box shows with no template of its own.
    public override string ToString() => Text;
}

/// <summary>One line of the fixed panel.</summary>
public sealed record CompareRow(string What, string Mine, string Game, string Usual);

/// <summary>The one photograph where the frame moves and what it does.</summary>
public sealed record JoinMark(
    int Picture, int Track, double Jump, double Limit, bool Look, string Text);

/// <summary>The travellable box the Camera Pos table's numbers are read against.</summary>
/// <remarks>
/// One corner against another rather than an origin and a size.
/// </remarks>
public sealed record ViewBox(Vec3d Min, Vec3d Max);
