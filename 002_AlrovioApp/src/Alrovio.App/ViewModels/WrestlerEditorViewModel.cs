using System.Globalization;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;
using Alrovio.Core.Wrestlers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Layout;
using System.Text.Json.Nodes;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The wrestler editor's behaviour and state.
/// </summary>
public partial class WrestlerEditorViewModel : ObservableObject
{
    public bool ShowPreviewCard => Tab != 0 && PreviewTitle.Length > 0;
    /// <summary>
    /// The picture index counts from zero and is shown counted from one.
    /// </summary>
    public string PreviewPictureText => ((int)PreviewPicture + 1).ToString();
    public string PreviewLengthText => $"/ {PreviewLength}";
    /// <summary>
    /// This is never negative, so an empty preview gives 0.
    /// </summary>
    public int PreviewLast => Math.Max(0, PreviewLength - 1);
    /// <summary>The posed models, shown when the main window's setting is on and they have loaded.</summary>
    public bool ShowPreviewModels => _main.PreviewModels && PreviewModels != null;
    public Geometry PreviewPlayIcon
        => PreviewPlaying ? IconShapes.Pause : IconShapes.Play;
    public Geometry PreviousIcon => IconShapes.Previous;
    public Geometry NextIcon => IconShapes.Next;
    public bool HasPreviewChips => PreviewChips.Count > 0;

    /// <summary>The wrestler's five combos, one section each.</summary>
    private List<FieldSection> CombosSections()
    {
        // A wrestler's combos are exactly five: the missing ones are padded out and shown as
        // "not set".
        var fight = Part("fight");
        var combos = fight["combos"] as JsonArray ?? (JsonArray)(fight["combos"] = new JsonArray());
        // Only missing entries are added. A list longer than five is left as it is, and only its
        // first five are shown.
        while (combos.Count < 5)
            combos.Add(new JsonObject { ["name"] = "", ["steps"] = new JsonArray(), ["points"] = 0, ["momentum"] = 0 });
        var sections = new List<FieldSection>();
        for (var c = 0; c < 5; c++)
        {
            var combo = combos[c] as JsonObject ?? new JsonObject();
            var steps = combo["steps"] as JsonArray ?? new JsonArray();
            // Zero steps are dropped everywhere, so a combo whose steps are all zero counts as not
            // set.
            var stepsList = steps.Select(s => (int)Number(s)).Where(s => s != 0).ToList();
            var comboName = Text(combo, "name");
            // The loop variable is shared by every iteration, so the commands below capture this
            // copy to act on their own combo.
            var index = c;
            if (stepsList.Count == 0)
            {
                sections.Add(new FieldSection
                {
                    Title = $"Combo {c + 1}", Right = "not set", IsOpen = false,
                    AddText = "Make it", Add = new RelayCommand(() =>
                    {
                        // A new combo gets two steps, the run and stance style values, so it
                        // starts at the two-step minimum.
                        combo["name"] = $"Combo {index + 1}";
                        var empty = new JsonArray();
                        combo["steps"] = empty;
                        empty.Add((int)Number(((JsonObject)Part("fight")["styles"])?["run"]));
                        empty.Add((int)Number(((JsonObject)Part("fight")["styles"])?["stance"]));
                        Changed(true);
                    }), Note = "Not set (a game wrestler's 4th and 5th are empty).",
                });
                continue;
            }
            var section = new FieldSection
            {
                Title = $"Combo {c + 1}",
                Right = $"{comboName} · {stepsList.Count} step{(stepsList.Count == 1 ? "" : "s")}",
                IsOpen = c == 0 || _openCombo == c,
                Note = stepsList.Count == 1 ? "One step isn't a combo: add a step, or clear it." : "",
            };
            section.Rows.Add(TextField("Name", $"{comboName.Length} of 31. Shown in capitals.", 31, combo, "name", v => v.ToUpperInvariant()));
            // One row per step: a wrestler's slot, or the Irish whip.
            for (var i = 0; i < stepsList.Count; i++)
            {
                // The Remove command and the picker need this step's own index, so it is copied
                // per iteration.
                var at = i;
                var step = stepsList[i];
                var row = new ComboStepRow
                {
                    Label = $"Step {i + 1}", Number = i + 1,
                    MakePicker = r => StepPicker(index, at, step, n => r.ChangeStep(n)),
                    Remove = new RelayCommand(() =>
                    {
                        // The array is rebuilt from the filtered list, so removing one step also
                        // drops any stored zero steps.
                        var left = stepsList.Where((_, k) => k != at).ToList();
                        combo["steps"] = new JsonArray(left.Select(s => (JsonNode)s).ToArray());
                        Changed(true);
                    }), CanRemove = true,
                };
                ShowStep(row, step);
                section.Rows.Add(row);
            }
            // At five steps the add button disappears, so five is the most a combo can reach from
            // here.
            if (stepsList.Count < 5)
                section.Rows.Add(new ButtonRow
                {
                    Label = "", Text = "+ Step", Icon = false,
                    Run = () => { steps.Add(46); Changed(true); },
                });
            section.Rows.Add(new InfoRow { Label = "", Value = "Each step is one of the wrestler's slots, or an Irish whip. 2 to 5 steps; the original use 2 to 4." });
            section.Rows.Add(NumberField("Points", "", 163830, () => combo["points"], n => combo["points"] = n));
            section.Rows.Add(NumberField("Momentum", "", 127, () => combo["momentum"], n => combo["momentum"] = n));
            section.Rows.Add(new ButtonRow { Label = "", Text = "Play the combo", Run = () => PlayCombo(index) });
            section.Rows.Add(new ButtonRow { Label = "", Text = "Clear the combo", Icon = false,
                Run = () =>
                {
                    // Clearing does not empty the combo. It resets the combo to the same two
                    // seeded steps and default name that "Make it" gives.
                    combo["name"] = $"Combo {index + 1}";
                    var empty = new JsonArray();
                    combo["steps"] = empty;
                    empty.Add((int)Number(((JsonObject)Part("fight")["styles"])?["run"]));
                    empty.Add((int)Number(((JsonObject)Part("fight")["styles"])?["stance"]));
                    Changed(true);
                }});
            sections.Add(section);
        }
        return sections;
    }

    /// <summary>The picker to choose one step with: the wrestler's slots, then the Irish whip.</summary>
    private MovePicker StepPicker(int combo, int at, int current, Action<int> set)
    {
        var all = new List<PickItem>
        {
            new() { Name = "CUSTOM", IsHeading = true, Group = OwnRecording },
            new() { Name = "ORIGINAL", IsHeading = true, Group = "Original" },
        };
        foreach (var g in MoveSlots.Groups)
        foreach (var m in g.Slots)
        {
            var text = SlotText(m.Slot);
            var (name, _, source, variant) = Describe(text);
            // Empty and missing slots are left out, so they can't be picked as a step.
            if (source == "empty" || source == "missing")
                continue;
            var isCurrent = m.Slot == current;
            all.Add(new PickItem
            {
                Name = name,
                Line = $"{string.Join(" ", m.Input.Select(MoveSlots.ChipText))} · {g.Title} · {m.Situation}",
                Right = isCurrent ? "in this step now" : $"slot {m.Slot}",
                Value = m.Slot.ToString(CultureInfo.InvariantCulture),
                Group = source == "game" ? "Original" : OwnRecording,
				Type = MoveTypeOf(text),
                IsCurrent = isCurrent,
                Tried = PickTried,
                Picked = PickPicked,
            });
        }
        // The whip is always listed last, under the original moves, whatever the slots hold.
        all.Add(new PickItem { Name = "IRISH WHIP", Line = "the shared Irish whip", Right = current == 10106 ? "in this step now" : "", Value = "10106", Group = "Original", Type = "Irish whip", IsCurrent = current == 10106, Tried = PickTried, Picked = PickPicked });
        // A step is a wrestler's slot, so there is no "None": a row only goes away with the Remove
        // button.
        var picker = new MovePicker
        {
            // Counted from one.
            Heading = $"COMBO {combo + 1} · STEP {at + 1}",
            Chips = [], Situation = "", All = all,
            Hint = "A step is one of the wrestler's slots: a custom move shows here once it is in a slot (the Moveset tab). Hover to try it; click to use it.",
            LeaveEmpty = () => { },
            CanLeaveEmpty = false,
            Closed = () => { if (Tab == 1) PreviewForTab(); else UpdateMoves(); },
        };
        // Only one picker target is open at a time. The step is recorded and any open slot is
        // cleared.
        _openStep = (combo, at, set);
        _openSlot = null;
        picker.Filter();
        return picker;
    }

    /// <summary>The slot a picker row is about, from its value (an Irish whip's is the whip's id).</summary>
    private static int StepNumber(string choice) => int.TryParse(choice.Split(' ')[0],
        NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 46;

    /// <summary>A step's row: the Irish whip, or the slot's name, grip and where it comes from.</summary>
    private void ShowStep(ComboStepRow row, int step)
    {
        // The whip's id is checked before looking it up as a slot.
        if (step == 10106)
        {
            row.Chips = [];
            row.MoveName = "IRISH WHIP";
            row.Where = "the shared Irish whip";
            return;
        }
        var slot = MoveSlots.Find(step);
        row.Chips = InputChip.List(slot?.Input ?? []);
        row.MoveName = Describe(SlotText(step)).Name;
        // A number that isn't a known slot is shown only as "slot N".
        row.Where = slot == null ? $"slot {step}" : $"{MoveSlots.GroupOf(step)?.Title} · {slot.Situation}";
    }

    /// <summary>Plays a combo's steps in the preview: a wrestler's slot as its own scene, and an
    /// Irish whip as the game's whip. The steps go on one after another.</summary>
    private void PlayCombo(int c)
    {
        // Index c relies on the five entries padded in by the editor. A JsonArray index outside
        // its count throws.
        var combo = (Part("fight")["combos"] as JsonArray)?[c] as JsonObject;
        var stepsArr = combo?["steps"] as JsonArray ?? new JsonArray();
        // Zeros are dropped here the same way as in the editor, so the step numbers shown match
        // the step numbers played.
        var steps = stepsArr.Select(s => (int)Number(s)).Where(s => s != 0).ToList();
        if (steps.Count == 0)
            return;
        // One scene per step, in the order they happen, joined into one play-through.
        var name = Text(combo, "name");
        var scenes = new List<Func<Scene>>();
        var labels = new List<string>();
        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            var title = $"{name}, STEP {i + 1} OF {steps.Count}";
            // Each scene is built only when it is shown. The Irish whip plays as the game move,
            // and every other step plays as its own slot scene.
            scenes.Add(step == 10106 ? () => GameMoveScene(106, 29, title, $"{ShortName}: the Irish whip", true)
                : () => SlotScene(step, SlotText(step), title));
            labels.Add($"{i + 1} · {(step == 10106 ? "IRISH WHIP" : Describe(SlotText(step)).Name)}");
        }
        SetGroup(scenes, 0, true, labels.ToArray());
        // This must come after SetGroup, because SetGroup always clears _playThrough.
        _playThrough = true;
    }

    /// <summary>One clip on the stage: a role with one clip and no own recording.</summary>
    private static SceneRole One(int clip, Start start, bool opponent = false, bool MatchFirstClip = false)
        => new(new[] { clip }, start, opponent, MatchFirstClip: MatchFirstClip);

    /// <summary>Where a wrestler stands on the ring: at x and z, facing the given way.</summary>
    private static Start OnRing(double x = 0, double z = 0, double facing = 0)
        => new(new Vec3d(x, 10.5, z), facing);

    // --- The preview ------------------------------------------------------------------------

    /// <summary>Loads what the preview needs, starts its clock and shows the active tab.</summary>
    private async Task StartPreviewAsync()
    {
        try
        {
            _sk = await _main.SkeletonAsync();
            await LoadPreviewModelsAsync();
            await LoadEffectsAsync();
            // Not mandatory: the preview goes on without an arena.
            try { _arenaRing = await _main.ArenaAsync(_main.PreviewVenue); }
            catch { _arenaRing = null; }
            // 1000 / 60 ≈ 16.7 ms, about sixty ticks a second.
            _previewTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(1000.0 / 60) };
            _previewTimer.Tick += (_, _) => PreviewTick();
            _previewClock.Restart();
            _previewTimer.Start();
            await LoadCatalogAsync();
            // This is set only after everything has loaded. Until then, PreviewForTab and
            // RefreshPreview do nothing to the stage.
            _previewStarted = true;
            PreviewForTab();
        }
        catch (Exception ex) { PreviewNote = "The preview can't start: " + ex.Message; }
    }

    public void StopPreview()
    {
        // The timer is null if the preview never got to start.
        _previewTimer?.Stop();
        PreviewPlaying = false;
        _main.Player.Stop(VoiceTag);
        PreviewPlayer.Shared.Pause();
    }

    /// <summary>Shows whatever the active tab shows, if the preview is running.</summary>
    private void PreviewForTab()
    {
        // The card's visibility depends only on the tab, so it is raised even before the preview
        // starts.
        OnPropertyChanged(nameof(ShowPreviewCard));
        if (!_previewStarted)
            return;
        PreviewChips.Clear();
        switch (Tab)
        {
            case 0:
                // The stance, looped.
                SetGroup([StanceScene], 0, false);
                break;
            case 2:
            case 3:
                SetGroup([StanceScene], 0, false);
                break;
            // Tab 1 and any other unlisted tab show standing and both walks, with a chip for each.
            default:
                SetGroup(
                    [StanceScene, () => WalkScene(false), () => WalkScene(true)],
                    0, true, ["Standing", "Walking", "Walking back"]);
                break;
        }
    }

    /// <summary>Puts a group of scenes on the preview, in the order they are played.</summary>
    private void SetGroup(List<Func<Scene>> group, int at, bool play = true, string[] chips = null)
    {
        _group = group;
        _playThrough = false;
        PreviewChips.Clear();
        foreach (var chip in chips ?? [])
            PreviewChips.Add(chip);
        OnPropertyChanged(nameof(HasPreviewChips));
        ShowGroupItem(at, play);
    }

    /// <summary>Which of the group is shown.</summary>
    private void ShowGroupItem(int at, bool play)
    {
        if (_group.Count == 0)
            return;
        // C# remainder keeps the sign of the dividend, so adding the count before the second
        // modulo keeps the index in range when moving back from the first scene. For example, at
        // -1 with three scenes gives (-1 + 3) % 3 = 2, the last scene.
        _groupAt = ((at % _group.Count) + _group.Count) % _group.Count;
        GroupText = _group.Count > 1 ? $"{_groupAt + 1} of {_group.Count}" : "";
        // A chip is picked only when this scene has one at the same index.
        if (_groupAt < PreviewChips.Count && PreviewChip != PreviewChips[_groupAt])
        {
            _previewChip = PreviewChips[_groupAt];
            OnPropertyChanged(nameof(PreviewChip));
        }
        _ = ShowSceneAsync(_group[_groupAt](), restart: true, play: play);
    }

    /// <summary>Shows the current scene of the group again: what a change to the data or to the
    /// wrestler's name makes different. Skipped until the preview has started.</summary>
    private void RefreshPreview()
    {
        // The scene is not restarted, so it keeps its place, and it plays only if it was already
        // playing.
        if (_previewStarted && _group.Count > 0)
            _ = ShowSceneAsync(_group[_groupAt](), restart: false, play: PreviewPlaying);
        UpdateMoveRows();
    }

    [RelayCommand] private void PreviewPlayPause()
    {
        // Pressing play on the last picture starts over from the first. A length of zero also
        // resets.
        if (!PreviewPlaying && PreviewPicture >= PreviewLength - 1)
        {
            PreviewPicture = 0;
            _linePlayed = false;
        }
        PreviewPlaying = !PreviewPlaying;
        if (!PreviewPlaying)
        {
            _main.Player.Stop(VoiceTag);
            return;
        }
        // This lets the scene's voice line play again from this point.
        _linePlayed = false;
        ShowPreviewPicture();
    }
    // Through the group, one scene at a time, wrapping round.
    [RelayCommand] private void PreviewNext() => ShowGroupItem(_groupAt + 1, PreviewPlaying);
    [RelayCommand] private void PreviewPrevious() => ShowGroupItem(_groupAt - 1, PreviewPlaying);

    /// <summary>One of the wrestler's slots that holds one of the game's moves, by its index in the
    /// game's move table: the same move a match plays.
    /// <see langword="null"/> when the slot holds no game move.</summary>
    private int? GameMoveIn(int slot)
    {
        // Moveset entries are keyed by the slot number as text. An entry is either an object with
        // a "move" field or a bare value.
        var node = (_doc["moveset"] as JsonObject)?[slot.ToString()];
        var value = (node is JsonObject o ? o["move"]?.ToString() : node?.ToString()) ?? "";
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The value must read "game move <id>" with the id inside the move table. For example,
        // "game move 12" gives 12 only when the table has more than 12 moves.
        return words.Length >= 3 && words[0] == "game" && words[1] == "move" && int.TryParse(words[2], out var id)
               && id >= 0 && id < _facts.Game.Moves.Count ? id : null;
    }

    /// <summary>The wrestler's name from the profile, else the item's.</summary>
    private string ShortName
    {
        get
        {
            var name = Text(Part("profile"), "name");
            // An empty or missing profile name falls back to the item's name.
            return string.IsNullOrEmpty(name) ? Item.Name : name;
        }
    }

    /// <summary>The scene for an intro or a win: the game move in the slot, else in the other slot,
    /// else the first of them that holds anything.</summary>
    private Scene MoveScene(int slot, int other, string title, string line)
    {
        var id = GameMoveIn(slot) ?? GameMoveIn(other);
        if (id is not int move)
        {
            // No game move: the first slot that holds anything plays instead.
            foreach (var s in (ReadOnlySpan<int>)[slot, other])
            {
                var text = SlotText(s);
                // "none" in any letter case means an empty slot.
                if (!text.Equals("none", StringComparison.OrdinalIgnoreCase))
                    return SlotScene(s, text, title);
            }
            PreviewNote = "The " + title.ToLowerInvariant() + " slots are empty: nothing to play.";
            // The caller gets null here, with the note explaining why.
            return null;
        }
        int clip, length;
        // The game table is read under its lock.
        lock (_facts.Game) { clip = _facts.Game.Moves[move][28]; length = _facts.Game.Moves[move][0]; }
        var name = GameMoveName(move);
        // The wrestler alone, placed where the game places them for an intro or a win.
        var action = title == "INTRO" ? "intro" : "victory";
        var row = Placement.For(action, 1).Item1;
        return new Scene(title, $"{ShortName}: {name}",
            new[] { One(clip, row[0], opponent: false) }, false, line, action, length,
            true);
    }

    private Scene IntroScene() => MoveScene(84, 85, "INTRO", "intro line");
    private Scene VictoryScene() => MoveScene(95, 96, "VICTORY", "win line");

    private Scene StanceScene()
    {
        // The stance clip is 10000 plus the style, so style 3 plays 10003.
        var style = (int)Number(((JsonObject)Part("fight")["styles"])?["stance"]);
        return new Scene($"STANCE {style} (LOOPED)",
            $"{ShortName} standing in stance {style} ({ClipName(10000 + style)})",
            new[] { One(10000 + style, OnRing(0, 0, 0)) }, true, null, "stance");
    }

    /// <summary>The wrestler's walk in their stance, at their speed. False is walking forward, true
    /// walking back.</summary>
    private Scene WalkScene(bool back)
    {
        var style = (int)Number(((JsonObject)Part("fight")["styles"])?["stance"]);
        var speed = Number(((JsonObject)Part("fight")["stats"])?["speed"]);
        // For example, style 2 walks with clip 10027 and walks back with 10028.
        var clip = 10023 + 2 * style + (back ? 1 : 0);
        // The walk factor from the speed stat.
        var factor = 0.36 * (0.85 + 0.03 * speed);
        var title = $"WALKING{(back ? " BACK" : "")} (STANCE {style})";
        return new Scene(title,
            $"{ShortName} walking{(back ? " back" : "")}: {ClipName(clip)}",
            new[] { One(clip, OnRing()) }, true, null, back ? "walk back" : "walk", 0, false,
            back ? -factor : factor);
    }

    /// <summary>Whether the flag that leaves some of the running grabs out is on.</summary>
    private bool FewerRunningGrabs => Flag("fewer running grabs");

    /// <summary>Whether the second corner attack is also played with Heavy (the state-94 flag).</summary>
    private bool CornerSometimesOther => Flag("state 94 other animation");

    /// <summary>One of the 15 running grabs: ten from the front and five from behind, the
    /// opponent's clip beside the wrestler's.</summary>
    private Scene RunningGrab(int r, bool behind)
    {
        // Front grabs use clips 10659 to 10677 (r 0 to 9). Behind grabs use clips 10679 to 10687
        // (r 0 to 4). Each opponent plays the next clip.
        var clip = behind ? 10679 + 2 * r : 10659 + 2 * r;
        var wrestlers = behind
            ? new[] { OnRing(0, 0, 0), OnRing(0, 10, 0) }
            : new[] { OnRing(0, 0, 0), OnRing(0, 8.5, 180) };
        var name = behind ? BehindGrabs[r] : FrontGrabs[r];
        // With the flag on, the front grabs from the 6th on and the behind grabs from the 4th on
        // are labelled as left out.
        var missing = behind
            ? FewerRunningGrabs && r >= 3
            : FewerRunningGrabs && r >= 5;
        // The front grabs are numbered 1–10 and the behind grabs 11–15.
        var order = (behind ? 10 : 0) + r + 1;
        // The shared move's own length.
        int length;
        // The shared move rows run 117–126 for the front grabs and 127–131 for the behind grabs.
        lock (_facts.Game) { length = _facts.Game.SharedMoves[(behind ? 127 : 117) + r][0]; }
        return new Scene($"RUNNING GRAB FROM THE {(behind ? "BEHIND" : "FRONT")}, {order} OF 15",
            $"{name} ({ClipName(clip)} / {ClipName(clip + 1)})" + (missing ? " · left out with Heavy" : ""),
            new[] { One(clip, wrestlers[0]), One(clip + 1, wrestlers[1], opponent: true) }, false,
            null, $"grab {order}", length);
    }

    private List<Func<Scene>> RunningGrabScenes()
    {
        var scenes = new List<Func<Scene>>();
        // Front grabs come first, so the list order matches the numbers in the titles.
        for (var r = 0; r < 10; r++)
        {
            // The closure runs later, when the scene is shown, so it needs its own copy of the
            // index.
            var grab = r;
            scenes.Add(() => RunningGrab(grab, false));
        }
        for (var r = 0; r < 5; r++)
        {
            var grab = r;
            scenes.Add(() => RunningGrab(grab, true));
        }
        return scenes;
    }

    /// <summary>One of the two corner attacks (clips 10629 and 10630).</summary>
    private Scene CornerScene(int i)
    {
        int length;
        lock (_facts.Game) { length = _facts.Game.SharedMoves[108 + i][0]; }
        return new Scene($"CORNER ATTACK, {i + 1} OF 2",
            $"{CornerMoves[i]} ({ClipName(10629 + i)})"
            + (i == 1 && !CornerSometimesOther ? " · not played with Heavy" : ""),
            new[] { One(10629 + i, OnRing(-31, -31, i == 0 ? 45 : 225)) }, false,
            null, $"corner {i + 1}", length, true);
    }


    /// <summary>One of the wrestler's fight styles by its key (stance, run).</summary>
    private int Style(string key) => (int)Number(((JsonObject)Part("fight")["styles"])?[key]);

    /// <summary>One of the fight flags; false when it isn't set.</summary>
    private bool Flag(string key)
        => Part("fight")["flags"] is JsonObject f && f[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>The run in the wrestler's run style: its three clips, the middle one played twice.</summary>
    private Scene RunScene()
    {
        var style = Style("run");
        return new Scene($"RUN (STYLE {style})",
            $"{ShortName} running: {ClipName(10052 + style)}, {ClipName(10057 + style)}, {ClipName(10062 + style)}",
            [new(new[] { 10052 + style, 10057 + style, 10057 + style, 10062 + style }, OnRing(0, -20, 0), false)], false, null, "run");
    }
}
