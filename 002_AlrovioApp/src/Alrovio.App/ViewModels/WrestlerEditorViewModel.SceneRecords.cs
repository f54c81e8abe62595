using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.Core.Wrestlers;
using Avalonia.Media;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class WrestlerEditorViewModel : ObservableObject
{
    /// <summary>The role a scene assigns to each wrestler. <c>Own</c> is the clips a ROLE
    /// owns — its own attitude — so the role's animation follows the role.</summary>
    private sealed record SceneRole(int[] Clips, Start Start, bool Opponent = false, IReadOnlyList<OwnClip>? Own = null, bool MatchFirstClip = false);

    /// <summary>A clip a ROLE brings, named by it and carrying ITS OWN attitude and timing:
    /// full pose frames, speed, and the cues for an oscillation and the rope.</summary>
    private sealed record OwnClip(
        string Name, Clip Clip, int Speed, bool Loop,
        IReadOnlyList<ShakeCue> Shakes, IReadOnlyList<RopeWindow> Ropes,
        JsonArray? Sounds = null);

    /// <summary>
    /// Built chains are used as they are and Roles' clips are skipped. Loop stretches each game
    /// clip to at least 120 pictures. Fixed or LeaveRing skip centring. Walk moves each chain along
    /// its facing by Walk per picture.
    /// </summary>
    private sealed record Scene(
        string Title, string Text, SceneRole[] Roles, bool Loop, string? Line = null,
        string Key = "", double Hit = 0, bool Fixed = false, double Walk = 0,
        string View = "Side", ChainTrack[]? Built = null,
        Func<int, CameraShot?>? Camera = null,
        // WHICH clip and WHICH frame raise the title over it.
        string? LineClip = null, double? LineFrame = null, bool LeaveRing = false);
}
