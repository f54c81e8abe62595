/*
 * Works out where each wrestler's animation should start and end, chosen by the move type, by the
 * part it leads into, or by the ending set for it. StartFor and EndFor build those rules from the
 * game's own clips through GameFrame, which needs the clip index filled by EnsureClipIndex.
 * SeeEndings and ResnapEndings share _seenEndings, so that when an ending changes, a last frame
 * that showed the old ending is moved to the new one. Per-role notes are cached from the "posing"
 * object of animation.json and written back there. The Frames panel's text and the commands that
 * add or take out frames are also here.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

// The editor shows the mini-moves (intro, holds, victory) and the moves themselves.
// Each move type has its own rules (EndFor, StartFor).

public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    // Whether a role's last frame matches its ending: the posed role asks its
    // frame rules, every other role its saved note.
    private bool LastMatchesFor(PartDoc part, int index)
    {
        // An index past the role list answers false, which also keeps the lookup in the last line
        // in range.
        if (index >= part.Roles.Count) return false;
        if (part == Part)
        {
            // For the role open in the editor, RefreshFrameRules runs before HasEndRule and
            // LastMatches are read, so the answer comes from the clip as it is now and not from a
            // saved note.
            var roleAnim = PosedRole();
            if (roleAnim != null && roleAnim.Index == index)
            {
                RefreshFrameRules();
                return HasEndRule && LastMatches;
            }
        }
        // Any other role relies on the saved note: a missing note (null) or any other wording
        // counts as not matching.
        return RuleNote(part, part.Roles[index], "last frame") == "matches its ending";
    }

    // Each role's ending as last seen, so a later change of it can be noticed.
    private void SeeEndings()
    {
        // Records the baseline that ResnapEndings compares against, keyed by NoteKey; a role with
        // no ending is stored as null.
        foreach (var p in Doc.Parts) foreach (var r in p.Roles)
            _seenEndings[NoteKey(p, r)] = EndingWord(r)!;
    }

    // When a role's ending has changed since it was last seen, and its last frame
    // showed the old ending, its last frame is set to the new ending.
    private void ResnapEndings()
    {
        // While _restoring is set, the endings are only recorded and no frame is rewritten, so the
        // next comparison starts from the restored state.
        if (_restoring) { SeeEndings(); return; }
        var game = GameNow();
        // Without a game nothing is recorded either, so a change made now is still noticed on a
        // later call once a game is there.
        if (game == null) return;
        foreach (var p in Doc.Parts) for (int i = 0; i < p.Roles.Count; i++)
        {
            var r = p.Roles[i];
            var note = NoteKey(p, r);
            var word = EndingWord(r);
            // The new ending is stored before the checks, so each change is acted on once; a role
            // seen for the first time, or with an unchanged ending, is skipped.
            bool seen = _seenEndings.TryGetValue(note, out var was);
            _seenEndings[note] = word!;
            if (!seen || was == word) continue;
            EndRule? is_end, was_end;
            // Both rules are built under the game's lock because GameFrame reads clip bytes from
            // the game and the clip index is ensured first.
            lock (game)
            {
                EnsureClipIndex(game);
                is_end = EndFor(p, i, game);
                // Passing the old word asks EndFor what the ending used to be; for example, an
                // ending changed from "standing" to something else gives both rules here.
                was_end = EndFor(p, i, game, was);
            }
            // A new ending without a pose gives nothing to snap to, so the frame is left as it is.
            if (is_end?.Pose == null) continue;
            // Its last frame showed the old ending: by the saved note, or else by
            // being where the old ending puts it.
            var recorded = RuleNote(p, r, "last frame");
            // A saved note decides first; with no note, the last frame counts as showing the old
            // ending when FrameRules.Apart between its pose and the pose snapped to the old ending
            // is 0.5 or less.
            var last = Clip.Read(r.Bin, _skeleton);
            bool shows = recorded != null
                ? recorded == "matches its ending"
                : was_end?.Pose != null
                  && FrameRules.Apart(PoseEngine.Pose(_skeleton, last, last.LastFrame),
                      PoseEngine.Pose(_skeleton, SnappedLast(last, was_end)!, last.LastFrame)) <= 0.5;
            if (!shows) continue;
            try
            {
                // A FormatError while reading or rewriting only reports its message; the loop goes
                // on with the next role.
                var clip = Clip.Read(r.Bin, _skeleton);
                r.Bin = ClipWriter.Replace(r.Bin, SnappedLast(clip, is_end)!, _skeleton);
                _main.Message =
                    $"The ending changed: the last frame of {r.Role} put in {is_end.Pose.Words}.";
            }
            catch (FormatError e) { _main.Message = e.Message; }
        }
    }

    // Where an animation starts, by the move type: a fixed stance or lock-up pose
    // from the game's own clips, or where the animation before it ends.
    private StartRule? StartFor(PartDoc part, int index, Game game)
    {
        var role = part.Roles[index].Role;
        var move = part.Move;
        // Roles pair up by position: even indexes (0, 2…) take the first pose of each pair and odd
        // ones the second.
        bool attacker = index % 2 == 0;

        switch (part.Type)
        {
            case "front grapple": case "Blazin' from the front": case "ring-edge grapple":
                // Each lock-up type starts both wrestlers in a fixed frame of the named game clip;
                // when the clip is missing GameFrame gives null.
                return attacker ? StartHere("in the front lock-up (D201)", GameFrame(game, "D201", false))
                                : StartHere("in the front lock-up (D202)", GameFrame(game, "D202", false));
            case "back grapple": case "Blazin' from behind":
                return attacker ? StartHere("in the lock-up from behind (D301)", GameFrame(game, "D301", false))
                                : StartHere("in the lock-up from behind (D302)", GameFrame(game, "D302", false));
            case "grapple across the ropes":
                // Here the even role takes CC302 and the odd one CC301.
                return attacker ? StartHere("in the rope lock-up (CC302)", GameFrame(game, "CC302", false))
                                : StartHere("in the rope lock-up (CC301)", GameFrame(game, "CC301", false));
            case "corner move":
            {
                bool top = move["lead-in"]?.ToString() == "onto the top turnbuckle";
                // The clip name is built from the lead-in and the role: onto the top turnbuckle
                // and even gives "H401", otherwise odd gives "D402"; the true flag takes where
                // that clip ends, not its first frame.
                var name = (top ? "H40" : "D40") + (attacker ? "1" : "2");
                return StartHere($"where {name} ends ({(top ? "onto the top turnbuckle" : attacker ? "the walk in" : "slumped in the corner")})",
                    GameFrame(game, name, true));
            }
            case "ground grapple":
                if (attacker) return StartHere("in the crouch (J603)", GameFrame(game, "J603", false));
                // The lying pose follows the opponent's position in the move; a missing or
                // unlisted position, such as "lying face up", falls back to V101.
                var lying = ((move["position"] as JsonObject)?["opponent"]?.ToString()) switch
                {
                    "face down" => "V102", "sitting" => "K301", "on all fours" => "K401", _ => "V101",
                };
                return StartHere($"in the slot's lying pose ({lying})", GameFrame(game, lying, false));
            case "hold" or "pin" or "submission":
                // The loop starts where the grapple before it ends.
                if (role.EndsWith(" loop", StringComparison.Ordinal))
                {
                    // The loop needs the grapple in the first part, so it has no start when it is
                    // that part itself or when the grapple has fewer than two roles.
                    if (part == Doc.Parts[0] || Doc.Parts[0].Roles.Count < 2) return null;
                    var grapple = Doc.Parts[0];
                    var ga1 = Clip.Read(grapple.Roles[0].Bin, _skeleton);
                    // The odd role is read at the even role's last frame, because the grapple is
                    // cut there and the receiver's later frames never play.
                    var ga2 = attacker ? ga1 : Clip.Read(grapple.Roles[1].Bin, _skeleton);
                    var (gaPose, gaSpot) = FrameRules.Carried(ga2, _skeleton, ga1.LastFrame);
                    return StartHere(attacker ? "where the attacker's grapple animation ends" : "where the grapple's animation is cut (the attacker's last frame)",
                        new FramePose("the grapple's end", gaPose, gaSpot));
                }
                // A role that isn't a loop starts where the loop of its own side begins; with no
                // such loop it has no start.
                var sibling = part.Roles.FindIndex(x => x.Role == (attacker ? "attacker loop" : "receiver loop"));
                if (sibling < 0) return null;
                var sibNow = Clip.Read(part.Roles[sibling].Bin, _skeleton);
                var (sibPose, sibSpot) = FrameRules.Carried(sibNow, _skeleton, 0);
                return StartHere($"at the first frame of the {part.Type}'s loop", new FramePose("the loop's first frame", sibPose, sibSpot));
            case "running catch at an edge" or "Irish whip catch":
                if (role == "reach") return StartHere("in the stance (A109)", GameFrame(game, "A109", false));
                if (role == "runner") return StartNow("in a running pose (B201)", GameFrame(game, "B201", false));
                // Other roles of these types, such as the catcher, fall through to the null at the
                // end.
                break;
            case "hard strike" or "standing strike" or "strike at a runner":
                return StartNow("in the stance (A109)", GameFrame(game, "A109", false));
            case "running attack":
                return StartNow("in a running pose (B201)", GameFrame(game, "B201", false));
            case "ground strike":
                if (move["from"]?.ToString()?.StartsWith("running", StringComparison.Ordinal) == true)
                    return StartNow("in a running pose (B201)", GameFrame(game, "B201", false));
                return StartNow("in the stance (A109)", GameFrame(game, "A109", false));
            case "rising strike":
                return StartHere("in the crouch (J601)", GameFrame(game, "J601", false));
            case "parry pair":
                // Only the parrier has a start; the strike it parries has none.
                if (role != "parrier") return null;
                return StartNow("in the stance (A109)", GameFrame(game, "A109", false));
            case "aerial":
                {
                    var kind = move["kind"]?.ToString() ?? "";
                    // A responder is cut where the dive ends: it starts on top of
                    // the opponent.
                    if (index > 0)
                    {
                        // Every role after the first starts at the first role's carried last
                        // frame.
                        var d = Clip.Read(part.Roles[0].Bin, _skeleton);
                        var (dp, ds) = FrameRules.Carried(d, _skeleton, d.LastFrame);
                        return StartHere("where the dive ends (on top of the opponent)", new FramePose("the dive's last frame", dp, ds));
                    }
                    return kind switch
                    {
                        "top rope onto a standing opponent" or "top rope onto a downed opponent" => StartHere("on the top turnbuckle (H201)", GameFrame(game, "H201", false)),
                        "apron into the ring" => StartHere("in the apron stance (A120)", GameFrame(game, "A120", false)),
                        "apron to the floor" => StartNow("in the apron stance (A120)", GameFrame(game, "A120", false)),
                        _ => StartNow("in a running pose (B201)", GameFrame(game, "B201", false)),
                    };
                }
            case "taunt":
                return (move["kind"]?.ToString() ?? "") switch
                {
                    "crouched" => StartHere("in the crouch (J601)", GameFrame(game, "J601", false)),
                    "turnbuckle" => StartHere("on the top turnbuckle (H201)", GameFrame(game, "H201", false)),
                    "apron" => StartHere("in the apron stance (A120)", GameFrame(game, "A120", false)),
                    _ => StartNow("in the stance (A109)", GameFrame(game, "A109", false)),
                };
        }
        // Types not listed, such as intro, victory or combo follow-up, and the roles that broke
        // out above, have no start point.
        return null;
    }

    // Why a move has no start point of its own.
    private static string StartlessWhy(PartDoc part, string role) => part.Type switch
    {
        "intro" or "victory" => "it starts with a cut",
        "combo follow-up" => "it starts from the hit before it",
        "Irish whip catch" or "running catch at an edge" when role == "catcher" => "it starts from the catcher's reach, wherever the catch happens",
        "parry pair" => "it starts in the middle of the strike it parries",
        _ => "the game has no single pose for it",
    };

    // Where a role is left: by the move type, by the part it goes on into, or by
    // the ending set for it.
    private EndRule? EndFor(PartDoc part, int index, Game game, string? endingWord = null)
    {
        var role = part.Roles[index];
        var move = part.Move;
        switch (part.Type)
        {
            case "intro" or "victory":
                // Both booleans stay false except for the loop below; the first is the "outside on
                // the floor" flag set at the end of EndFor.
                return new EndRule("It ends with a cut: no pose follows it", null, false, false);
            case "hold" or "pin" or "submission":
                if (role.Role.EndsWith(" loop", StringComparison.Ordinal))
                    // The loop animation ends back at its own first pose.
                    return new EndRule("A loop: its last frame goes round to its own first frame",
                        new FramePose("its first frame", PoseKeys.Take(Clip.Read(role.Bin, _skeleton), _skeleton, 0), 0), false, true);
                break;
            case "aerial":
                // On the dive onto a downed opponent the landing animations carry
                // on from the dive's last frame.
                if (index == 0)
                {
                    // Only the first role of a dive onto a downed opponent, with landing roles
                    // after it, loses its own ending; otherwise it goes on to the checks below.
                    if (move["kind"]?.ToString() == "top rope onto a downed opponent" && part.Roles.Count > 1)
                        return new EndRule("The landing animations follow the dive from its last frame (no ending of its own)", null, false, false);
                }
                break;
            case "taunt":
                if (move["kind"]?.ToString() is "turnbuckle" or "apron")
                {
                    // The game goes back to the pose the taunt started from.
                    var turnRest = move["kind"]?.ToString() == "turnbuckle" ? "H201" : "A120";
                    return new EndRule($"The game goes back to {(turnRest == "H201" ? "waiting on the turnbuckle" : "the apron stance")} ({turnRest})",
                        GameFrame(game, turnRest, false), false, false);
                }
                break;
        }
        // A grapple that goes on into a hold, pin or submission: the attacker ends
        // where the loop starts, the receiver is cut where the attacker's ends.
        if (part == Doc.Parts[0] && Doc.Parts.Count > 1 && Doc.Parts[1].Type is "hold" or "pin" or "submission")
        {
            var follow = Doc.Parts[1];
            if (index == 0)
            {
                var loop = follow.Roles.FindIndex(x => x.Role == "attacker loop");
                // If the follow-up has no "attacker loop" role, the first role falls back to its
                // ending word below.
                if (loop >= 0)
                    return new EndRule($"It goes on into its {follow.Type}: the loop starts where it ends", new FramePose($"the {follow.Type} loop's first frame", PoseKeys.Take(Clip.Read(follow.Roles[loop].Bin, _skeleton), _skeleton, 0), 0), false, false);
            }
            if (index == 1)
                return new EndRule($"It goes on into its {follow.Type}: this animation is cut where the attacker's ends, so its own last frame isn't played", null, false, false);
        }
        var word = endingWord ?? EndingWord(role);
        // n is the key of the first _endings entry whose value is the word; no word or no match
        // gives 1, which counts as standing.
        int n = word != null && _endings.FirstOrDefault(kv => kv.Value == word) is { Value: not null } found ? found.Key : 1;
        var clipName = FrameRules.EndingClip(n, word);
        bool outside = role.Settings["leaves them"]?.ToString() == "outside on the floor";
        // An ending with no clip for it still gives a rule, but one without a pose.
        if (clipName == null)
            return new EndRule($"Its ending ({word ?? "standing"}) has no pose of its own", null, false, false);
        // Endings 0 and 1 are described by the stance clip's name; any other is described by its
        // own word.
        var where = n is 0 or 1 ? "standing: a stance (" + clipName + "; the wrestler's own stance blends in)" : word ?? "";
        return new EndRule($"Its ending: {where}" + (outside ? ", outside on the floor" : ""), GameFrame(game, clipName, false, where), outside, false);
    }

    private FramePose? GameFrame(Game game, string name, bool lastCarried, string? words = null)
    {
        // No clip index yet, or a name the game lacks, gives null, which the callers pass on as a
        // rule without a pose.
        if (_clipIndex == null || !_clipIndex.TryGetValue(name, out int k)) return null;
        var c = Clip.Read(game.ClipBytes(k), _skeleton);
        if (lastCarried)
        {
            // With lastCarried, the clip's last frame is taken together with its spot, as
            // FrameRules.Carried gives them.
            var (pose, spot) = FrameRules.Carried(c, _skeleton, c.LastFrame);
            return new FramePose(words ?? $"where {name} ends", pose, spot);
        }
        // Otherwise the first frame's keys are used with spot 0.
        return new FramePose(words ?? name, PoseKeys.Take(c, _skeleton, 0), 0);
    }

    private static string? EndingWord(RoleDoc role)
        => role.Settings["ending"] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    // What an animation is, said as the move would be named: "a grapple",
    // "an Irish whip catch's runner".
    private static string KindWords(PartDoc part, string role)
    {
        // The article follows the type's first letter, so "Irish whip catch" gives "an"; an empty
        // type tests 'x' and gives "a".
        var an = "aeiou".Contains(char.ToLowerInvariant(part.Type.FirstOrDefault('x'))) ? "an" : "a";
        // With one role the role name is left out: "a taunt" rather than "a taunt's taunter".
        return part.Roles.Count <= 1 ? $"{an} {part.Type}" : $"{an} {part.Type}'s {role}";
    }
    private static string NoteKey(PartDoc part, RoleDoc role)
        => part.RelativeFolder.Replace('\\', '/') + "|" + role.Role;
    private JsonObject RuleNotes()
    {
        // The notes are read once and kept in _ruleNotes; a failed read is kept too, as an empty
        // object.
        if (_ruleNotes is not null) return _ruleNotes;
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(Item.Folder, "animation.json")))?.AsObject();
            // The "posing" object is cloned so the cache stands alone from the parsed document; a
            // missing or non-object "posing" gives an empty object.
            _ruleNotes = root?["posing"] as JsonObject is { } p ? (JsonObject)p.DeepClone() : [];
        }
        catch { _ruleNotes = []; }
        return _ruleNotes;
    }
    private string? RuleNote(PartDoc part, RoleDoc role, string what)
       => RuleNotes()[NoteKey(part, role)]?[what] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    private void SaveRuleNote(PartDoc part, RoleDoc role, string what, string value)
    {
        // The cache is changed first, so later RuleNote calls see the new value even if writing
        // the file fails.
        var notes = RuleNotes();
        var key = NoteKey(part, role);
        if (notes[key] is not JsonObject byRole) notes[key] = byRole = [];
        byRole[what] = value;
        var path = Path.Combine(Item.Folder, "animation.json");
        try
        {
            // The file is read again so its other top-level keys are kept; only "posing" is
            // replaced, and a missing file starts from an empty object.
            var root = (File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() : null) ?? [];
            // A clone goes into the file's tree because the cached object stays in use as the
            // cache.
            root["posing"] = notes.DeepClone();
            // Relaxed escaping keeps characters such as accented letters as they are in the file,
            // and a newline ends it.
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + "\n");
        }
        catch (Exception e) { _main.Message = "The tool's note couldn't be written: " + e.Message; }
    }
    // Frames panel: all about the animation being posed.
    private void RefreshFrames()
    {
        var posed = PosedRole();
        if (posed == null) return;
        // The partner flag comes from the posed role's group, which decides whether the other
        // roles' lengths are listed.
        var group = Group(Part, posed.Index);
        FramesHasPartner = group.Count > 1;
        FramesHeader = $"FRAMES · {posed.LastFrame + 1}";
        // Seconds are frames × 100 / Speed / 60: 120 frames at Speed 100 is 2.00 s, and at Speed
        // 50 it is 4.00 s.
        FramesLength = $"{posed.LastFrame + 1} frames, 0 to {posed.LastFrame} " +
                       $"({(posed.LastFrame + 1) * 100.0 / posed.Speed / 60:0.00} s)"
                       + (FramesHasPartner ? "; " + string.Join(", ", Animation!.Roles.Where(x => x.Index != posed.Index).Select(x => $"{x.Role} {x.LastFrame + 1}")) : "");
        AddFramesWhere = $"after frame {Math.Clamp(KeyFrame, 0, posed.LastFrame)} (the playhead)";
        // When either delete box is empty both are filled with the playhead frame, so one press of
        // Delete takes out just that frame.
        if (DeleteFromText.Length == 0 || DeleteToText.Length == 0)
            DeleteFromText = DeleteToText = KeyFrame.ToString(CultureInfo.InvariantCulture);
    }

    // The roles Frames' changes reach: both wrestlers' animations, or just the one.
    private List<int> FrameRoles(RoleAnimation posed)
        => FramesBoth ? Group(Part, posed.Index).ToList() : [posed.Index];
    // Frames added after the frame where the playhead is. Both wrestlers are kept
    // in step like every other frame edit.
    [RelayCommand]
    private void AddFrames()
    {
        var posed = PosedRole();
        if (posed == null) return;
        // Anything but a whole number of 1 or more is refused before playback is stopped or any
        // clip is touched.
        if (!int.TryParse(AddFramesText.Trim(), out var count) || count < 1)
        { _main.Message = "Type how many frames to add (1 or more)."; return; }
        if (Playing) Stop();
        // The playhead is clamped into the posed clip, so a playhead past the end inserts after
        // the last frame.
        int key = Math.Clamp(KeyFrame, 0, posed.LastFrame);
        var roles = FrameRoles(posed);
        // Every affected role is checked before any change: a clip whose last frame is 2000 can
        // take 45 frames (last frame 2045, 2046 frames) but not 46.
        var tooLong = roles.Select(i => Part.Roles[i]).FirstOrDefault(x => Clip.Read(x.Bin, _skeleton).LastFrame + count > 2045);
        if (tooLong != null) { _main.Message = $"{Cap(tooLong.Role)} would be longer than the game can time ({2045 + 1} frames)."; return; }
        // Roles whose clip ends before the key are passed over; Apply also gets the clip change,
        // the matching Retime mapping and key + 1 as the frame to land on, and a false result
        // stops here without a message.
        if (!Apply(roles, c => key <= c.LastFrame,
            c => Retime.InsertFrames(c, _skeleton, key, count),
            _ => Retime.Inserting(key, count), (_, _) => key + 1, null))
            return;
        SeekFrame(key);
        _main.Message = $"{count} frame{(count == 1 ? "" : "s")} added after frame {key}" +
                        (roles.Count > 1 ? " (both wrestlers)." : ".");
    }

    // Frames taken out of the middle of the posed animation, where the playhead is.
    // Both wrestlers are kept in step like every other frame edit.
    [RelayCommand]
    private void DeleteFrames()
    {
        var posed = PosedRole();
        if (posed == null) return;
        // Both boxes must hold whole numbers with 0 ≤ from ≤ to; a "to" past a clip's end is cut
        // to that clip's last frame later.
        if (!int.TryParse(DeleteFromText.Trim(), out var from) || !int.TryParse(DeleteToText.Trim(), out var to)
            || from < 0 || to < from)
        { _main.Message = "Type the first and last frame to take out (the last one the same or later)."; return; }
        if (Playing) Stop();
        var roles = FrameRoles(posed);
        // All roles are checked before Apply, so one refusal leaves every clip unchanged.
        foreach (var i in roles)
        {
            var role = Animation!.Roles.FirstOrDefault(x => x.Index == i);
            int last = Clip.Read(Part.Roles[i].Bin, _skeleton).LastFrame;
            // A clip that ends before "from" is left out here and by Apply's test below.
            if (from > last) continue;
            // Taking out from frame 0 through the clip's last frame would leave no frames, so it
            // is refused.
            if (from == 0 && Math.Min(to, last) >= last)
            { _main.Message = $"That would take out every frame of {Part.Roles[i].Role}: keep at least one."; return; }
            // When frame 0 goes, FrameRefused may forbid it for that role, and its message is
            // shown instead.
            if (from == 0 && role is not null && FrameRefused(role, 0) is { } refused)
            { _main.Message = refused; return; }
        }
        int landed = 0;
        // The callback adds up the items Apply reports as moved out of the deleted range.
        if (!Apply(roles, c => from <= c.LastFrame,
            c => Retime.DeleteFrames(c, _skeleton, from, Math.Min(to, c.LastFrame)),
            c => Retime.Deleting(from, Math.Min(to, c.LastFrame)), (_, _) => from, n => landed += n))
            return;
        // The playhead lands on the frame before the cut, or on 0 when the cut starts at frame 0.
        SeekFrame(Math.Max(0, from - 1));
        DeleteFromText = DeleteToText = "";
        // The count comes from the typed range: 10 to 12 gives 3 frames.
        int taken = to - from + 1;
        _main.Message = $"Frames {from} to {to} taken out ({taken} frame{(taken == 1 ? "" : "s")}" +
                        $"{(roles.Count > 1 ? ", both wrestlers" : "")})" +
                        (landed > 0 ? $"; {landed} moment{(landed == 1 ? "" : "s")} or sound{(landed == 1 ? "" : "s")} inside it moved to frame {from}." : ".");
    }
}
