/*
 * The editor's undo history, saving, checks, timeline drags, sound tools and unsaved-change
 * prompts. Almost every edit goes through EditValue or Change. Each one pushes a snapshot of Doc
 * onto _undo and clears _redo before applying the change. AfterEdit then refreshes the preview and
 * sets Dirty by comparing a fresh snapshot with _saved, the snapshot taken at the last Save. Drags
 * go through BeginDrag, DragMoment and EndDrag and make one undo step in total. Actions that would
 * drop changes wait in _afterUnsaved until the user picks save, discard or cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Action = System.Action;

namespace Alrovio.App.ViewModels;

public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    private void BuildSections()
    {
        // With no roles this gives 0, because Math.Max(0, -1) is 0; with 3 roles and RoleIndex 5
        // it gives 2. Tabs that index a role only use it when the part has roles.
        var role = Math.Clamp(RoleIndex, 0, Math.Max(0, Part.Roles.Count - 1));
        // Typed values go through EditValue, which can merge them into one undo step, and
        // structural edits go through Change. HeardAs is the role's attire for intro, victory and
        // taunt parts, otherwise both attires when both are set, otherwise "".
        var b = new FieldBuilder(EditValue, Change, _endingWords, () => FrameMax, (i) => FrameMax = i, ShowUnused)
        {
            Stats = _main.Stats,
            LastFrameOf = LastFrameOf,
            PoseOf = PoseLinesOf,
            Listen = Listen,
            HeardOn = FloorChoice,
            SetHeardOn = (k) => FloorChoice = k,
            HeardAs = Part.Type is "intro" or "victory" or "taunt" ? (AttireForRole(role)?.ToString() ?? "")
                : AttackerAttire is { } at && ReceiverAttire is { } rt ? $"{at} (the attacker's), {rt} (the receiver's)" : "",
            HeardAsOne = Part.Type is "intro" or "victory" or "taunt",
            CameraNow = () => CameraFrame,
            CameraGo = PickCameraKeyAt,
            CameraOpen = _cameraNumbersOpen,
        };
        // A tab that needs a role yields an empty list when the part has none. The camera tab
        // always edits the first role's settings, and an intro's corner index is clamped to 0–3.
        List<FieldSection> Out() => Tab switch
        {
            "move" => b.Move(Part, Part == Doc.Parts[0]),
            "animation" when Part.Roles.Count > 0 => b.Animation(Part, Part.Roles[role], LastFrameOf(Part.Roles[role].BinFile)),
            "sounds" when Part.Roles.Count > 0 => b.Sounds(Part, Part.Roles[role]),
            "context" => ContextSections(),
            "camera" when Part.Roles.Count > 0 => b.Camera(Part.Roles[0].Settings, Part.Type == "intro" ? Spec.Corners[Math.Clamp(IntroCorner, 0, 3)] : null),
            _ => new List<FieldSection>(),
        };
        // The new list is built before Sections is cleared, so the same collection instance is
        // refilled rather than replaced.
        var sections = Out();
        Sections.Clear();
        foreach (var s in sections) Sections.Add(s);
    }
    // "saved 14:32" for work saved in this session, the date and time before that.
    public string SavedText
    {
        get
        {
            if (Dirty) return "● unsaved changes";
            if (SavedAt != DateTime.MinValue) return $"saved {SavedAt:HH:mm}";
            return $"saved {Item.Saved.ToLocalTime():d MMM HH:mm}";
        }
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    private void EditValue(object? source, Action apply)
    {
        // Edits from the same source less than 2 seconds apart share one undo step. Because
        // _lastEditAt moves on with every edit, typing "1", "2" at half-second gaps pushes one
        // snapshot, while switching fields or pausing for 2 seconds pushes another.
        if (source != _lastSource || (DateTime.UtcNow - _lastEditAt).TotalSeconds >= 2) PushUndo();
        _lastSource = source; _lastEditAt = DateTime.UtcNow;
        apply();
        AfterEdit();
    }

    private void Change(Action apply)
    {
        // Clearing _lastSource makes the next EditValue start its own step, even when it comes
        // from the same field.
        PushUndo(); _lastSource = null;
        apply();
        AfterEdit(rebuild: true);
    }

    private void PushUndo()
    {
        // The snapshot is taken before the change is applied, so Undo returns to the earlier
        // state. Clearing _redo drops the branch that a new edit replaces.
        _undo.Push(Doc.Snapshot()); _redo.Clear();
        NotifyUndo();
    }

    private void NotifyUndo()
    {
        OnPropertyChanged(nameof(CanUndo)); OnPropertyChanged(nameof(CanRedo));
        UndoCommand.NotifyCanExecuteChanged(); RedoCommand.NotifyCanExecuteChanged();
    }

    // After any change: rebuild the preview, re-read the checks, and offer Save.
    private void AfterEdit(bool rebuild = false)
    {
        // The endings and fill are adjusted before Dirty is computed, so the comparison with
        // _saved includes their effects. Stopping and starting _checkTimer restarts its interval
        // on every edit; RunChecksNow stops it and runs the checks at once.
        ResnapEndings();
        Refill();
        _clips.Clear();
        Dirty = Doc.Snapshot() != _saved;
        OnPropertyChanged(nameof(Title));
        Animation = Build();
        RefreshRoleDetails();
        if (rebuild) BuildSections(); // the fields
        ShowFill();
        Update();
        _checkTimer.Stop(); _checkTimer.Start();
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        if (_undo.Count == 0) return;
        // The current state goes onto _redo before the restore, so Redo can return to it.
        _redo.Push(Doc.Snapshot()); Doc.Restore(_undo.Pop());
        _lastSource = null; NotifyUndo();
        // _restoring is true only for this AfterEdit call, which lets code reading it tell a
        // restore apart from an edit.
        _restoring = true; AfterEdit(rebuild: true); _restoring = false;
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(Doc.Snapshot()); Doc.Restore(_redo.Pop());
        _lastSource = null; NotifyUndo();
        _restoring = true; AfterEdit(rebuild: true); _restoring = false;
    }

    // Save = the document, then the library's own file: the fill, the name and the moment it was saved.
    [RelayCommand]
    private void Save()
    {
        try
        {
            // The document is written first. animation.json is only updated if it exists and
            // parses to an object: the save time goes in as a round-trip "o" string, and the fill
            // is copied, or removed when it is empty.
            Doc.Save();
            var file = Path.Combine(Item.Folder, "animation.json");
            if (File.Exists(file) && JsonNode.Parse(File.ReadAllText(file)) is JsonObject j)
            {
                j["saved"] = DateTime.UtcNow.ToString("o");
                if (Doc.Notes[FillKey] is JsonObject f && f.Count > 0) j[FillKey] = f.DeepClone(); else j.Remove(FillKey);
                if (Title != Item.Name)
                {
                    // The new title is written as the name only when CheckName returns no reason
                    // against it.
                    var why = WorkLibrary.CheckName(_main.Home, Title, Item);
                    if (why != null) _main.Message = "The name isn't used for the saved animation: " + why;
                    else j["name"] = Title;
                }
                PyJson.WriteFile(file, j, 2);
            }
            // _saved is refreshed even when animation.json was absent. If any step above throws,
            // this is skipped and Dirty keeps its value.
            _saved = Doc.Snapshot(); Dirty = false; SavedAt = DateTime.Now;
            // If the folder can't be read back, the old Item is kept.
            Item = WorkLibrary.Read(Item.Folder) ?? Item;
            _main.Message = $"{Item.Name} saved.";
        }
        catch (Exception e) { _main.Message = "It couldn't be saved: " + e.Message; }
    }

    // The file the answers worth remembering are kept in, beside the animation's own values:
    // checks.json { "I meant it": ["id", ...] }
    private string MeantItPath => Path.Combine(Item.Folder, "checks.json");

    private HashSet<string> LoadMeantIt()
    {
        try
        {
            // A missing or unparsable file, or one without the array, gives an empty set; null
            // entries become "".
            if (File.Exists(MeantItPath) && JsonNode.Parse(File.ReadAllText(MeantItPath))?["I meant it"] is JsonArray a)
                return a.Select((x) => x?.ToString() ?? "").ToHashSet();
        }
        catch { }
        return new();
    }

    // "2 to fix · 3 to look at", over the colours the labels and their dots are in.
    public string ChecksText => ToFix + ToLook == 0 ? "Checks: all OK"
        : "Checks: " + string.Join(" · ", new[] { ToFix > 0 ? $"{ToFix} to fix" : null, ToLook > 0 ? $"{ToLook} to look at" : null }.Where((x) => x != null));

    /// <summary>
    /// For counts of zero or more, exactly one of these three flags is true. Two to fix and three
    /// to look at gives ChecksFix only.
    /// </summary>
    public bool ChecksOk => ToFix + ToLook == 0;
    public bool ChecksFix => ToFix > 0;
    public bool ChecksLook => ToFix == 0 && ToLook > 0;

    // How many checks are being left out (answered "I meant it").
    public int PutAway { get; private set; }

    [RelayCommand]
    private void ToggleChecks() => ShowChecks = !ShowChecks;

    public void RunChecksNow() { _checkTimer.Stop(); RunChecks(); }

    private void RunChecks()
    {
        // OrderBy on !ToFix puts false first, so checks to fix come before checks to look at. Only
        // look-at checks can be hidden; a to-fix check stays listed even if its id was marked.
        var all = MoveChecks.Run(Doc, _endings, _ranges, LastFrameOf);
        Checks.Clear(); PutAway = 0;
        // The ones to fix go to the top: what's wrong before what may be wrong.
        foreach (var c in all.OrderBy((c) => !c.ToFix))
            if (!c.ToFix && _meantIt.Contains(c.Id)) PutAway++; else Checks.Add(c);
        // The counts come from the shown list, so ToLook leaves out hidden checks.
        ToFix = Checks.Count((c) => c.ToFix); ToLook = Checks.Count((c) => !c.ToFix);
        OnPropertyChanged(nameof(PutAway)); OnPropertyChanged(nameof(PutAwayText)); OnPropertyChanged(nameof(HasPutAway));
        // CanTest depends on ToFix, so the Test command re-evaluates here.
        TestCommand.NotifyCanExecuteChanged();
    }

    public bool HasPutAway => PutAway > 0;
    public string PutAwayText => PutAway == 0 ? "" : $"{PutAway} marked \"I meant it\" (hidden).";

    [RelayCommand]
    private void GoToCheck(CheckItem c)
    {
        SelectedPart = Parts[Math.Clamp(c.Part, 0, Parts.Count - 1)];
        Tab = c.Tab; RoleIndex = Math.Clamp(c.Role, 0, Math.Max(0, Part.Roles.Count - 1));
        // The view only seeks when the check names a frame.
        if (c.Frame is { } f) SeekFrame(f);
    }

    [RelayCommand]
    private void MeantIt(CheckItem c)
    {
        // The set ignores a repeated id. The file is written sorted, and a failed write is
        // swallowed, which leaves the check hidden only until the set is reloaded.
        _meantIt.Add(c.Id);
        try { PyJson.WriteFile(MeantItPath, new JsonObject { ["I meant it"] = new JsonArray(_meantIt.Order().Select((x) => (JsonNode)x).ToArray()) }, 2); } catch { }
        RunChecks();
    }

    [RelayCommand]
    private void ShowAllChecks()
    {
        _meantIt.Clear();
        // Deleting the file means no check stays hidden the next time the set is loaded.
        try { File.Delete(MeantItPath); } catch { }
        RunChecks();
    }

    public void BeginDrag()
    {
        // The one snapshot is taken here; DragMoment adds none.
        PushUndo(); _lastSource = null; // the whole drag is one undo step
        _dragging = true;
    }

    public void DragMoment(int role, Moment m, int frame)
    {
        // Moves that arrive outside a drag, or name a missing role, are ignored.
        if (!_dragging || role < 0 || role >= Part.Roles.Count) return;
        var s = Part.Roles[role].Settings;
        var last = LastFrameOf(Part.Roles[role].BinFile);
        frame = Math.Clamp(frame, 0, Math.Max(last, frame));
        var changed = false;
        switch (m.Kind)
        {
            case MomentKind.Point: s[m.Key] = frame; changed = true; break;
            case MomentKind.Span:
                // Spans and windows move as a whole and keep the moment's length. A span from 10
                // to 14 dropped at 20 becomes 20 to 24.
                if (s[m.Key] is JsonObject sp) { sp["from"] = frame; sp["to"] = frame + (m.To - m.From); changed = true; }
                break;
            case MomentKind.Window:
                if (s["windows"] is JsonArray ws && m.Index < ws.Count && ws[m.Index] is JsonObject w)
                { w["from"] = frame; w["to"] = frame + (m.To - m.From); changed = true; }
                break;
            case MomentKind.Sound:
                if (s["sounds"] is JsonArray ss && m.Index < ss.Count && ss[m.Index] is JsonObject so)
                { so["frame"] = frame; changed = true; }
                break;
        }
        // During a drag only the preview refreshes. Dirty, the checks and the sections wait for
        // EndDrag.
        if (!changed) return;
        Animation = Build();
        Update();
    }

    // One undo step for the whole drag (none if nothing changed); the sounds end up ordered by frame.
    public void EndDrag()
    {
        if (!_dragging) return;
        _dragging = false;
        foreach (var r in Part.Roles)
            if (r.Settings["sounds"] is JsonArray ss && ss.Count > 1)
            {
                // Each node is cloned because a JsonNode that still has a parent can't be added to
                // another array. OrderBy is stable, so sounds on the same frame keep their order.
                var sorted = ss.Select((x) => x!.DeepClone()).OrderBy((x) => FieldBuilder.Num(x["frame"])).ToList();
                ss.Clear(); foreach (var x in sorted) ss.Add(x);
            }
        // If the document matches the snapshot from BeginDrag, that snapshot is removed so an
        // empty drag leaves no undo step. The sorting above runs first, so a reorder alone counts
        // as a change.
        if (_undo.Count > 0 && _undo.Peek() == Doc.Snapshot()) { _undo.Pop(); NotifyUndo(); }
        AfterEdit(rebuild: true);
    }

    // A hit sound at that frame, and the sounds tab open to set it.
    public void AddSoundAt(int role, int frame)
    {
        if (role < 0 || role >= Part.Roles.Count) return;
        RoleIndex = role; Tab = "sounds";
        // Going through Change gives this its own undo step and rebuilds the fields on the sounds
        // tab.
        Change(() => FieldBuilder.AddSound(Part.Roles[role].Settings, frame, "Hit", 1));
    }

    // Click a role's name on the timeline: choose that role.
    public void PickRole(int role) { if (role >= 0 && role < Part.Roles.Count) RoleIndex = role; }

    // As in the original grapples: a hit and a floor impact at the damage frame (the current
    // role's, else the first role's that has one).
    [RelayCommand]
    private void SuggestSounds()
    {
        if (Part.Roles.Count == 0) return;
        var settings = Part.Roles[Math.Clamp(RoleIndex, 0, Part.Roles.Count - 1)].Settings;
        // The current role's damage frame wins; otherwise the first role that has one is used.
        // With no frame on the current role and 30 and 45 on the next two roles, this gives 30.
        var f = PyJson.TryInt(settings["damage frame"], out var dg) ? dg : Part.Roles.Select((r) => PyJson.TryInt(r.Settings["damage frame"], out var n) ? (long?)n : null).FirstOrDefault((d) => d is not null);
        // When no frame is found nothing is added; only the message below explains why.
        if (f is { } real) Change(() =>
        {
            FieldBuilder.AddSound(settings, (int)real, "Hit", 1);
            FieldBuilder.AddSound(settings, (int)real, "Impact on the floor", 1);
        });
        _main.Message = f != null ? $"The hit and the floor added at the damage frame ({f}), as in the original grapples: listen, then adjust." : "No damage frame to go by in this move.";
    }

    public ObservableCollection<SoundSource> CopyClips { get; } = new();

    [RelayCommand]
    private async Task AskCopySounds()
    {
        try
        {
            var (game, _, _) = await _main.LoadGameAsync();
            // The list is built on a worker thread on the first open and cached in _soundClips
            // afterwards. For each copied move, rows are kept where the game animation's JsonPath
            // matches. Sources that have a clip come first, then sorting is by label; the stable
            // sort keeps intro poses ahead when both of those tie.
            _soundClips ??= await Task.Run(() => CopiedMoves().OrderByDescending((n) => n.GroupName == "Wrestler Intro Poses")
                .SelectMany((n) => Enumerable.Range(0, n.Count ?? game.Animations.Count).Where((r) => game.Animations[r].JsonPath == n.Json)
                    .Select((row) => new SoundSource(".../" + Path.GetFileNameWithoutExtension(n.Json), row, n.Bin, n.Json,
                        Path.GetFileNameWithoutExtension(n.Json) + " · " + (n.Count == null ? $"#{row}" : $"slot {row}"))))
                .OrderByDescending((s) => s.Clip != null).ThenBy((s) => s.Label).ToList());
            CopySearch = ""; FilterCopy(); CopyingSounds = true;
        }
        catch (Exception e) { _main.Message = "Original animations couldn't be read: " + e.Message; }
    }

    private void FilterCopy()
    {
        CopyClips.Clear();
        if (_soundClips == null) return;
        // The search is trimmed and matched without case, and at most 400 entries are shown.
        foreach (var s in _soundClips.Where((n) => CopySearch.Length == 0 || n.Label.Contains(CopySearch.Trim(), StringComparison.OrdinalIgnoreCase)).Take(400))
            CopyClips.Add(s);
    }

    [RelayCommand]
    private void CancelCopySounds() => CopyingSounds = false;

    [RelayCommand]
    private async Task CopySounds()
    {
        if (CopyPick?.Clip is not { } clip || Part.Roles.Count == 0) return;
        IReadOnlyList<SoundEvent> events;
        if (clip.StartsWith(StandardSounds, StringComparison.Ordinal))
        {
            // For a standard source, the rest of the string is a JSON file path. Its whole sounds
            // array replaces the current role's sounds.
            if (JsonNode.Parse(File.ReadAllText(clip.Substring(StandardSounds.Length)))?["sounds"] is not JsonArray own) return;
            var to = Part.Roles[Math.Clamp(RoleIndex, 0, Part.Roles.Count - 1)].Settings;
            Change(() => to["sounds"] = own.DeepClone());
            CopyingSounds = false;
            _main.Message = $"{own.Count} sound{(own.Count == 1 ? "" : "s")} copied from {CopyPick.Label.Split(" · ")[0]} (written out in full in this animation's own file).";
            return;
        }
        var (game, _, _) = await _main.LoadGameAsync();
        // The game object is locked for this read.
        lock (game) events = game.Sounds(clip);
        var settings = Part.Roles[Math.Clamp(RoleIndex, 0, Part.Roles.Count - 1)].Settings;
        Change(() =>
        {
            var arr = new JsonArray();
            foreach (var e in events)
            {
                // Masking with 0xEFFFFFFF clears the 0x10000000 bit before the name lookup, and
                // that bit becomes "first time only". Id 0x10000005 looks up 0x5 and sets the
                // flag. Unknown ids are written in hex.
                var m = new JsonObject { ["frame"] = e.Frame, ["sound"] = Spec.Sounds.TryGetValue(e.Id & 0xEFFFFFFF, out var name) ? name : "0x" + e.Id.ToString("x") };
                // One value is stored as "value", several as "values", none as neither. Casting to
                // uint turns -1 into 4294967295.
                if (e.Values.Length == 1) m["value"] = (uint)e.Values[0];
                else if (e.Values.Length != 0) m["values"] = new JsonArray(e.Values.Select((int v) => (JsonNode)(uint)v).ToArray());
                if ((e.Id & 0x10000000) != 0) m["first time only"] = true;
                arr.Add(m);
            }
            settings["sounds"] = arr;
        });
        CopyingSounds = false;
        _main.Message = $"{events.Count} sound{(events.Count == 1 ? "" : "s")} copied from {clip} (written out in full in this animation's own file).";
    }

    // ------------------------------------------------------------------ saving, leaving, exporting, testing

    public string UnsavedText => "You changed " + Item.Name + " since it was saved. Save it now, or leave the changes out?";

    // Anything that would throw away a change asks first (the ask says which change it's about).
    private void WhenSaved(Action then)
    {
        if (!Dirty) { then(); return; }
        // UnsavedText is raised again because the item's name may have changed since the last ask.
        _afterUnsaved = then; OnPropertyChanged(nameof(UnsavedText)); AskingUnsaved = true;
    }

    [RelayCommand]
    private void UnsavedSave() { AskingUnsaved = false; Save(); if (!Dirty) _afterUnsaved?.Invoke(); _afterUnsaved = null; }

    [RelayCommand]
    private void UnsavedDiscard() { AskingUnsaved = false; _afterUnsaved?.Invoke(); _afterUnsaved = null; }

    [RelayCommand]
    private void UnsavedCancel() { AskingUnsaved = false; _afterUnsaved = null; }

    [RelayCommand]
    private void Back() => WhenSaved(() => { Stop(); _main.CloseEditor(); });

    [RelayCommand]
    private void Export() => WhenSaved(() => _main.Animations.AskExportFor(Item));

    [RelayCommand]
    private void SaveToProject() => WhenSaved(() => _main.Animations.AskSaveToProjectFor(Item));

    public ObservableCollection<TestSlot> TestSlots { get; } = new();

    public bool HasTestProblem => TestProblem.Length > 0;

    public string TestTitle => "Test " + Item.Name + " in a match";

    /// <summary>
    /// A match test is blocked while any check needs fixing.
    /// </summary>
    private bool CanTest => ToFix == 0;

    public bool IsTesting => TestGame != null;

    public string TestingText
    {
        get
        {
            // With no slot tested the text is empty. With a slot but no match, the game sits at
            // its menus. With a match but no status yet, the waiting text shows while
            // _statusWaited is at most 20; after that the menus fallback shows.
            if (_testedSlot == null) return "";
            if (_testedMatch is not { } match)
                return $"The game is running \"Tool test\" at its menus: {Item.Name} is in every wrestler's {_testedSlot.Name} slot. Keep editing here; Restart with my changes starts it again with them.";
            if (_matchStatus is not { } status)
                return _statusWaited <= 20
                    ? $"The game is starting straight into a match: {AttireName(match.Attacker)} against {AttireName(match.Receiver)}…"
                    : "This game has no test match yet (it came after version 0.4.0): it opened at its menus. Start a match yourself; the move is in every wrestler's slot.";
            // Slots 46 to 57 make the computer throw whenever it can; other slots make it throw at
            // each lock-up.
            var who = match.CpuThrows
                ? $"{AttireName(match.Attacker)} (the computer) throws {Item.Name} {(match.Slot.Slot is >= 46 and <= 57 ? "every time it can" : "at every lock-up")}"
                : $"you throw {Item.Name} ({match.Slot.Name})";
            return $"In a match: {who} · {status.Item1} throw{(status.Item1 == 1 ? "" : "s")} so far · match {status.Item2}";
        }
    }

    /// <summary>
    /// An unknown row shows as "record" plus its number.
    /// </summary>
    private string AttireName(int row) => Attires.FirstOrDefault((a) => a.Row == row)?.ToString() ?? $"record {row}";

    public IReadOnlyList<StageChoice> TestStages => GameTest.Stages;

    public bool TestMe => !TestCpu;

    public bool TestOpponentFights => !TestOpponentDummy;
}
