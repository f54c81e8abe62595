using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

public partial class WrestlerEditorViewModel : ObservableObject
{
    // The open picker: the slot it is for, or the combo step (combo, step, and the row's setter).
    private SlotRow? _openSlot;
    /// <summary>
    /// At most one of _openSlot and _openStep is set; MakePicker clears the step.
    /// </summary>
    private (int Combo, int At, Action<int> Set)? _openStep;
    // The document as of the last change seen, for the undo step of a change made in place.
    private string _lastDoc = "";

    /// <summary>Shows picture <see cref="PreviewPicture"/> of the scene: each wrestler posed (between two
    /// pictures while playing), the models, the shake, the ropes, the camera and the strip's marker; plays the
    /// voice line once at its cue and the game's sounds of the picture.</summary>
    private void ShowPreviewPicture()
    {
        // Nothing is drawn until there is a skeleton, a scene and at least one chain.
        if (_sk is null || _scene is null || _chains.Length == 0) return;
        // The whole part picks the picture and the fraction blends toward the next: 12.4 gives
        // picture 12 with w 0.4.
        var pic = Math.Clamp((int)Math.Floor(PreviewPicture), 0, Math.Max(0, PreviewLength - 1));
        var w = PreviewPicture - pic;
        var drawn = new List<DrawnWrestler>();
        var models = new List<PosedModel>();
        for (var i = 0; i < _chains.Length; i++)
        {
            var chain = _chains[i];
            // A chain shorter than the preview holds its last pose.
            var k = Math.Min(pic, chain.Length - 1);
            var (pose, start, frame) = Between(chain, k, w);
            var posed = PoseEngine.Build(_sk, pose);
            var points = new Vec3d[_sk.Count];
            for (var b = 0; b < points.Length; b++)
                points[b] = start.ToWorld(posed.Point(b));
            // Chains beyond the scene's roles take the last role's side.
            var opponent = _scene.Roles[Math.Min(i, _scene.Roles.Length - 1)].Opponent;
            drawn.Add(new DrawnWrestler(points, _sk.Parent, PreviewColours[opponent ? 1 : 0]));
            if ((opponent ? _opponentModel : _ownModel) is { } model)
                models.Add(ModelPose.Pose(model, pose, chain.Segments[chain.SegmentAt[k]].Clip, frame, start));
        }
        PreviewDrawn = drawn;
        // Models are shown only when every chain has one; otherwise none are shown.
        PreviewModels = models.Count == _chains.Length ? models : null;
        PreviewShake = pic < _shakes.Length ? _shakes[pic] : 0;
        PreviewArena = _arenaRing is { } ring && _ropes is { } ropes && pic < ropes.Length ? ring.Bent(ropes[pic]) : _arenaRing;
        PreviewShot = _scene.Camera?.Invoke(pic);
        // The strip runs at 60 pictures per second.
        StripNow = PreviewPicture / 60;
        if (PreviewPlaying && PreviewSound && !_linePlayed && _lineSample is { } line && StripCue >= 0 && StripNow >= StripCue)
        {
            _linePlayed = true;
            _main.Player.Stop(VoiceTag);
            // The line plays once per show. The offset starts it partway through when the cue was
            // already passed.
            _main.Player.Play(line, 4096, 32767, 0, VoiceTag, StripNow - StripCue);
        }
        UpdateEffects(pic);
    }

    /// <summary>The strength of a shake cue that starts at the picture, in any of the chains; a cue without a
    /// strength of its own takes the move's hit.</summary>
    private double? ShakeAt(List<ChainTrack> chains, double hit, int frame)
    {
        foreach (var track in chains)
        {
            // A chain that has ended adds no cue, and the first chain with a cue wins.
            if (frame >= track.Length) continue;
            if (ScreenShake.Reached(track.Segments[track.SegmentAt[frame]].Shakes, track.FrameAt[frame]) is { } cue)
                return cue.Strength ?? hit;
        }
        return null;
    }

    /// <summary>Where the wrestlers press into the ropes at the picture: each rope window of the segment
    /// playing that holds the segment's frame.</summary>
    private IEnumerable<(int Rope, double Width, Vec3d Point)> RopeContacts(List<ChainTrack> chains, int frame)
    {
        foreach (var track in chains)
        {
            if (frame >= track.Length) continue;
            var at = track.FrameAt[frame];
            foreach (var window in track.Segments[track.SegmentAt[frame]].RopeWindows ?? [])
            {
                // Both window ends count.
                if (at < window.From || at > window.To) continue;
                var posed = PoseEngine.Build(_sk!, track.Poses[frame]);
                var start = track.Starts[frame];
                foreach (var pull in RopeBend.Pulls(window.Type, bone => start.ToWorld(posed.Point(bone))))
                    yield return pull;
            }
        }
    }

    /// <summary>A slot's move picker: the custom, downloaded and original moves that fit the slot.</summary>
    private MovePicker MakePicker(SlotRow row)
    {
        _openSlot = row;
        _openStep = null;
        var current = SlotText(row.Slot);
        var all = new List<PickItem>
        {
            new() { Name = "CUSTOM", IsHeading = true, Group = OwnRecording },
            new() { Name = "DOWNLOADED", IsHeading = true, Group = ProjectGroup },
            new() { Name = "ORIGINAL", IsHeading = true, Group = "Original" },
        };
        foreach (var (choices, group) in new[] { (OwnMoves(), OwnRecording), (ProjectMoves(), ProjectGroup), (StandardChoices(), "Original") })
            foreach (var m in choices.Where(m => m.Fits?.Contains(row.Slot) != false))
            {
                var isCurrent = m.Value.Equals(current, StringComparison.OrdinalIgnoreCase);
                all.Add(new PickItem
                {
                    Name = m.Name, Line = m.Line, Right = isCurrent ? "in this slot now" : m.Right ?? "",
                    Value = m.Value, Group = group, Type = m.Type, Tag = m.Tag, IsCurrent = isCurrent,
                    Tried = PickTried, Picked = PickPicked,
                });
            }
        var picker = new MovePicker
        {
            Heading = $"SLOT {row.Slot} · {row.Situation.ToUpperInvariant()}",
            Chips = row.Chips, Situation = row.Situation, All = all,
            LeaveEmpty = () => SetSlot(row, "none"),
            Closed = UpdateMoves,
        };
        picker.Filter();
        return picker;
    }

    /// <summary>Plays the hovered choice of the open picker.</summary>
    private void PickTried(PickItem item)
    {
        if (_openSlot is { } row)
            SetGroup([() => SlotScene(row.Slot, item.Value)], 0);
        else if (_openStep is not null)
        {
            var step = StepNumber(item.Value);
            // Step 10106 plays shared move 106, the Irish whip, instead of a slot.
            SetGroup([step == 10106 ? () => GameMoveScene(106, 29, "IRISH WHIP", $"{ShortName}: the Irish whip", true)
                : () => SlotScene(step, SlotText(step))], 0);
        }
    }

    /// <summary>Puts the clicked choice in the open picker's slot or combo step.</summary>
    private void PickPicked(PickItem item)
    {
        if (_openSlot is { } row)
        {
            SetSlot(row, item.Value);
            return;
        }
        if (_openStep is not { } open || (Part("fight")["combos"] as JsonArray)?[open.Combo] is not JsonObject combo) return;
        var step = StepNumber(item.Value);
        // Zero steps are dropped first, so At counts only the non-zero steps, and the rewritten
        // array no longer has zeros.
        var steps = (combo["steps"] as JsonArray ?? []).Select(s => (int)Number(s)).Where(s => s != 0).ToList();
        // A step past the end is ignored.
        if (open.At >= steps.Count) return;
        steps[open.At] = step;
        _openCombo = open.Combo;
        combo["steps"] = new JsonArray(steps.Select(s => (JsonNode)s).ToArray());
        open.Set(step);
        Changed(true);
    }

    /// <summary>After a picker closes: the slot rows and their sections again, and the preview.</summary>
    private void UpdateMoves()
    {
        foreach (var row in _slotRows)
            ShowSlot(row);
        UpdateSlotSections();
        RefreshPreview();
    }

    /// <summary>The clips a role of a move folder brings.</summary>
    private IEnumerable<OwnClip> RoleClips(RoleDoc role)
    {
        // Each role brings exactly one clip.
        yield return ReadOwnClip(role);
    }

    /// <summary>A fight row's play button: the group of screens of its kind.</summary>
    private void Kind(FieldRow row, string kind) => row.PlayMove = () => PlayFight(kind);

    /// <summary>A change made in place on the document: its undo step, the sections again when asked, then
    /// what every change does.</summary>
    private void Changed(bool rebuild)
    {
        // An undo step is pushed only when the text really changed; a new change clears redo.
        if (_doc.ToJsonString() != _lastDoc)
        {
            _undo.Add(_lastDoc);
            _redo.Clear();
        }
        if (rebuild)
            Build();
        Changed();
    }
}
