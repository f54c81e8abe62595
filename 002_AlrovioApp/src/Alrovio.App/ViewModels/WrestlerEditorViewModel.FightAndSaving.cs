/*
 * Builds the editor sections for the "fight" part of a wrestler's JSON document, saves that
 * document, and asks about unsaved changes before leaving or sharing. It also plays the game's
 * sound effects while the animation preview runs, and gathers move choices from three places: the
 * original moves, the user's own moves and moves from mods. Row getters read sub-objects taken
 * once when the sections are built, while setters look up Part("fight") again each time they run.
 * UpdateEffects keeps per-chain state between calls so that each frame's sounds play once, and it
 * resets that state whenever _chains changes. The three move lists are built on first use and then
 * reused.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Wrestlers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class WrestlerEditorViewModel : ObservableObject
{
    // ---- the fight attributes --------------------------------------

    private List<FieldSection> FightSections()
    {
        // Each sub-object is read with `as`, so a missing or non-object entry becomes null; the
        // rows below index these without checking, so they expect every one to be present.
        var f = Part("fight");
        var styles = f["styles"] as JsonObject;
        var stats = f["stats"] as JsonObject;
        var attack = f["attack"] as JsonObject;
        var defence = f["defence"] as JsonObject;
        var computer = f["computer"] as JsonObject;
        var flags = f["flags"] as JsonObject;

        // The 15 passed to each NumberField matches the game range given in the note, not the 0 to
        // 10 range of the original wrestlers.
        var combat = new FieldSection { Title = "Stats", Note = "Original wrestlers use 0 to 10. The game can take 0 to 15." };
        // ToTitleCase with the invariant culture turns each stat key into its label the same way
        // on every machine, whatever the user's locale.
        foreach (var k in FightRecord.Stats)
            combat.Rows.Add(NumberField(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(k), "", 15, () => Number(stats[k]), v => Part("fight")["stats"][k] = v));

        var fighting = new FieldSection { Title = "Attack", Note = "Original wrestlers use 1 to 5. The game can take 0 to 15." };
        foreach (var k in FightRecord.Areas)
            fighting.Rows.Add(NumberField(Capital(k), "", 15, () => Number(attack[k]), v => Part("fight")["attack"][k] = v));

        var defending = new FieldSection { Title = "Defence", Note = "Original wrestlers use 1 to 5. The game can take 0 to 15." };
        foreach (var k in FightRecord.Areas)
            defending.Rows.Add(NumberField(Capital(k), "", 15, () => Number(defence[k]), v => Part("fight")["defence"][k] = v));

        var moving = new FieldSection { Title = "Movement" };
        // The lambda gives each style number its warning text, and null means no warning. The
        // current value is passed as the number's text, and the setter stores Lead of the chosen
        // text rather than the text itself.
        moving.Rows.Add(ChoiceField("Stance & Walking", "", StyleChoices("stance", 4, v => v switch
        {
            6 or 7 => "a real stance no wrestler uses",
            8 => "a placeholder, not a stance (avoid)",
            >= 10 => "not a stance: runs into other animations (avoid)",
            _ => null,
        }), Number(styles["stance"]).ToString(), v => Part("fight")["styles"]["stance"] = Lead(v)));
        // Styles 1 and 3 are marked as unused but real. Every other run style gets no note.
        moving.Rows.Add(ChoiceField("Run", "", StyleChoices("run", 2, v => v is 1 or 3 ? "a real run no wrestler uses" : null),
            Number(styles["run"]).ToString(), v => Part("fight")["styles"]["run"] = Lead(v)));
        moving.Rows.Add(ChoiceField("Block & Dodge", "", StyleChoices("block and dodge", 3, v => v is 3 or 4 ? "a real block no wrestler uses" : null),
            Number(styles["block and dodge"]).ToString(), v => Part("fight")["styles"]["block and dodge"] = Lead(v)));
        moving.Rows.Add(ChoiceField("Pin", "", StyleChoices("pin", 3, v => v == 2 ? "a real pin set no wrestler uses"
                : v is 3 or 4 ? "not a pin set: runs into other animations (avoid)" : null),
            Number(styles["pin"]).ToString(), v => Part("fight")["styles"]["pin"] = Lead(v)));
        // Every style gets the same note here, because the lambda ignores its argument.
        moving.Rows.Add(ChoiceField("Reversals and parries", "Styles 1 to 3's parries are copies of style 0's.",
            StyleChoices("reversal and parry", 2, v => "the same parries as style 0"),
            Number(styles["reversal and parry"]).ToString(), v => Part("fight")["styles"]["reversal and parry"] = Lead(v)));
        // Pairs each ring flag with its index and takes the first one set to true. If none is set,
        // the default tuple has a null k and the first word is shown; otherwise the word one past
        // the flag's index is shown. For example, if only the second flag is set, i is 1 and
        // RingWords[2] is shown.
        var ringStep = RingFlags.Select((k, i) => (k, i)).FirstOrDefault(p => f["flags"]?[p.k]?.GetValue<bool>() == true);
        moving.Rows.Add(ChoiceField("Ring in and out", "", RingWords, ringStep.k == null ? RingWords[0] : RingWords[ringStep.i + 1], v =>
        {
            // Writes every ring flag from the chosen word. A flag is true only when the word's
            // index is its own index plus one, so at most one flag ends up set, and choosing
            // RingWords[0] clears them all.
            var o = (JsonObject)Part("fight")["flags"];
            for (int s = 0; s < RingFlags.Length; s++)
                o[RingFlags[s]] = RingWords.ToList().IndexOf(v) == s + 1;
        }));
        // The switch is bound straight to the flags object and key read above.
        moving.Rows.Add(SwitchField("The women's get-ups", "Only the get-ups after a break-fall change.", flags, "woman get-up animations"));
        moving.Rows.Add(ChoiceField("Grab reach", "How far the lunge for a grab reaches.",
            new string[] { "0 · short (× 0.6)", "1 · normal", "2 · long (× 1.15)", "3 · a stopped grab (avoid)" },
            Number(styles["grab reach"]).ToString(), v => Part("fight")["styles"]["grab reach"] = Lead(v)));
        moving.Rows.Add(ChoiceField("Dive reach", "How far the dives carry.",
            new string[] { "0 · × 1", "1 · × 0.85", "2 · × 1", "3 · × 1.15", "4 · × 1.3",
                "5 · reads past the original table (avoid)", "6 · reads past the original table (avoid)", "7 · reads past the original table (avoid)" },
            Number(styles["dive reach"]).ToString(), v => Part("fight")["styles"]["dive reach"] = Lead(v)));

        // The CPU levels allow up to 127. Values above 100 are accepted even though the note warns
        // against them.
        var cpu = new FieldSection { Title = "CPU Control", Note = "Original wrestlers use 15 to 100. The game can take 0 to 127, but above 100 the CPU plays worse, not better." };
        string[] levels = { "Easy", "Medium", "Hard" };
        for (int i = 0; i < 3; i++)
        {
            // A for loop shares one variable across all its closures. Without this copy, every
            // getter and setter would use i after the loop ends (3) and index past the three
            // levels.
            int ii = i;
            cpu.Rows.Add(NumberField(levels[i], "", 127, () => computer["skill in other modes"][ii], v => Part("fight")["computer"]["skill in other modes"][ii] = v));
        }
        for (int i = 0; i < 3; i++)
        {
            int ii = i;
            cpu.Rows.Add(NumberField($"{levels[i]} (Story)", "", 127, () => computer["skill in story"][ii],
                v => Part("fight")["computer"]["skill in story"][ii] = v));
        }

        var switches = new FieldSection { Title = "Switches" };
        switches.Rows.Add(SwitchField("Story: KO never counts", "As a story opponent.", flags, "story: KO never counts"));
        switches.Rows.Add(SwitchField("Story: never taps out", "As a story opponent.", flags, "story: never taps out"));

        // Tags moving rows by position. Rows 0 to 6 are stance, run, block, pin, reversal, ring
        // and the get-ups switch, so the grab-reach and dive-reach rows get no kind. The Min
        // guards against fewer rows than tags.
        string[] withChoices = { "stance", "run", "block", "pin", "parry", "ring", "getup" };
        for (int i = 0; i < Math.Min(withChoices.Length, moving.Rows.Count); i++)
            Kind(moving.Rows[i], withChoices[i]);

        var sections = new List<FieldSection> { combat, fighting, defending, moving, cpu, switches };
        // The unused section is added only when ShowUnused is on. Its rows show the raw nodes and
        // write nothing back.
        if (ShowUnused)
        {
            var spare = new FieldSection { Title = "Unused", Note = "Kept in the file; the game never reads them." };
            spare.Rows.Add(Unused("Knockdown chance", styles["knockdown chance (never used)"]));
            spare.Rows.Add(Unused("A style never read", styles["never read"]));
            spare.Rows.Add(Unused("Personality", computer["personality (the game replaces these)"]));
            spare.Rows.Add(Unused("\"Man\"", flags["man (never read)"]));
            spare.Rows.Add(Unused("Switch bits 0x800+", flags["bits 0x800-0x8000 (never read)"]));
            spare.Rows.Add(Unused("The last 23 bits", f["never read (the last 23 bits)"]));
            sections.Add(spare);
        }
        return sections;
    }

    // ---- saving ----------------------------------------------------

    [RelayCommand]
    private void Save()
    {
        // The saved-text snapshot is taken only after both the library save and the recordings
        // save succeed, so any exception leaves the earlier snapshot and the error text shows
        // instead. If SaveRecordings throws, Item has already been replaced by the library's
        // result.
        try
        {
            Item = WrestlerLibrary.Save(Item, _doc);
            SaveRecordings();
            // Dirty and SavedText are raised after the snapshot changes so that bound views read
            // the new state.
            _savedText = _doc.ToJsonString();
            OnPropertyChanged(nameof(Dirty));
            OnPropertyChanged(nameof(SavedText));
            _main.Message = $"{Item.Name} is saved in the tool.";
        }
        catch (Exception ex)
        {
            _main.Message = $"It couldn't be saved: {ex.Message}";
        }
    }

    public string UnsavedText => $"You changed {Title} since the last save. Save now, or leave the changes out?";

    /// <summary>The warning shown before leaving or sharing a wrestler who has unsaved changes.
    /// Save carries the action on once the save went through; Discard carries it on unsaved;
    /// Cancel goes back to the page.</summary>
    private void WhenSaved(Action then)
    {
        // With no unsaved changes the action runs at once. Otherwise only one pending action is
        // kept, and a second call before an answer replaces the first.
        if (!Dirty) { then(); return; }
        _afterUnsaved = then;
        // Raised before the prompt opens so that it shows the current Title.
        OnPropertyChanged(nameof(UnsavedText));
        AskingUnsaved = true;
    }

    [RelayCommand]
    private void UnsavedSave()
    {
        // The prompt closes before saving. The pending action runs only if the save left nothing
        // dirty, so a failed save keeps the user on the page with its error message. The pending
        // action is cleared either way.
        AskingUnsaved = false;
        Save();
        if (!Dirty) _afterUnsaved?.Invoke();
        _afterUnsaved = null;
    }

    [RelayCommand]
    private void UnsavedDiscard()
    {
        // Carries the action on without saving; the document keeps its changes in memory.
        AskingUnsaved = false;
        _afterUnsaved?.Invoke();
        _afterUnsaved = null;
    }

    [RelayCommand]
    private void UnsavedCancel()
    {
        // Drops the pending action without running it.
        AskingUnsaved = false;
        _afterUnsaved = null;
    }

    // ---- leaving ---------------------------------------------------

    public string BackText => _main.ProfileBackText;

    /// <summary>
    /// The preview is stopped before the wrestler closes, and only once the unsaved prompt has been
    /// answered.
    /// </summary>
    [RelayCommand]
    private void Back() => WhenSaved(() => { StopPreview(); _main.CloseWrestler(); });

    [RelayCommand]
    private void SaveToProject() => WhenSaved(() => _main.Wrestlers.AddToProjectFor(Item));

    [RelayCommand]
    private void Export() => WhenSaved(() => _main.Wrestlers.ExportFor(Item));

    /// <summary>Changes one field without the screen, for the tests.</summary>
    public void SetForTest(string part, string key, JsonNode value) => Edit(() => Part(part)[key] = value);

    /// <summary>Puts <paramref name="value"/> in slot <paramref name="slot"/> and describes the result, for the tests.</summary>
    public string SetSlotForTest(int slot, string value)
    {
        // Selects tab 2 before searching the rows. First throws if no row has the slot. The result
        // reads like "Name (Kind, changed: problem)", and each part after the kind appears only
        // when it applies.
        Tab = 2;
        var row = _slotRows.First(r => r.Slot == slot);
        SetSlot(row, value);
        return $"{row.MoveName} ({row.SourceKind}{(row.Changed ? ", changed" : "")}{(row.HasProblem ? ": " + row.Problem : "")})";
    }

    /// <summary>Copies another wrestler's animations into a group, for the tests.</summary>
    public string CopyForTest(string source, string group)
    {
        Tab = 2;
        OpenCopy();
        CopySource = source;
        // Turns on only the part whose text equals the group and turns every other part off.
        // CopyText is read before Copy runs, so it describes the copy about to be made.
        foreach (var p in CopyParts) p.On = p.Text == group;
        var text = CopyText;
        Copy();
        return text;
    }

    /// <summary>The sections of tab 3, each with its count of rows, for the tests.</summary>
    public string CombosForTest()
    {
        Tab = 3;
        return string.Join(" | ", Sections.Select(s => $"{s.Title}: {s.Right} ({s.Rows.Count} rows)"));
    }

    /// <summary>The wrestler's document as it stands.</summary>
    public JsonObject Document => _doc;

    /// <summary>Chooses a recording the same way the recording's button does, for the tests.</summary>
    public Task ChooseRecordingForTest(string key) =>
        ChooseRecordingAsync((JsonObject)Part("profile")["voice"], key, key == "intro line" ? "voice/intro.wav" : "voice/win.wav");

    /// <summary>
    /// Only "intro line" is treated as the intro; any other key is treated as a win line.
    /// </summary>
    public string RecordingNoteForTest(string key) => RecordingNote(key, key == "intro line");

    // ---- the game's sounds in the preview --------------------------

    private async Task LoadEffectsAsync()
    {
        // On failure _effects stays null, and both UpdateEffects and PlayEffect check for that, so
        // the preview stays silent.
        try
        {
            _effects = await _main.SoundsAsync();
            _main.Player.Master = (float)_main.SoundVolume;
        }
        catch { _effects = null; }
    }

    /// <summary>The game wrestler whose recordings stand in for hers; the opponent is always wrestler 9.</summary>
    private Alrovio.Core.Sound.WrestlerVoice EffectsVoice(bool opponent)
    {
        // For the opponent, name stays null and the lookup falls to 9. For her own side, "sounds
        // like" is tried first and then "based on", and 9 is used when neither name is in
        // FirstRecords.
        string name = opponent ? null : ShortNameOf(Text(Part("profile"), "sounds like")) ?? ShortNameOf(Text(Part("profile"), "based on"));
        int wrestler = !opponent && name != null && _facts.FirstRecords.TryGetValue(name, out var f) ? f : 9;
        return _effects.Voice(wrestler);
    }

    /// <summary>
    /// A single "value" gives a one-item list, and each "values" entry gives one item. Entries that
    /// aren't integers become 0, and with neither key the list is empty.
    /// </summary>
    private static List<long> EffectValues(JsonObject e) => e["value"] is JsonNode v ? [PyJson.TryInt(v, out var n) ? n : 0]
        : e["values"] is JsonArray a ? [.. a.Select(x => PyJson.TryInt(x, out var n) ? n : 0)] : [];

    /// <summary>Follows the shown picture in each chain and plays the sounds the game would play for it.</summary>
    private void UpdateEffects(int pic)
    {
        // Without a scene nothing is tracked, not even the frame state.
        if (_scene == null) return;

        int n = _chains.Length;
        // The state arrays are rebuilt when the chains object is replaced or its length changes. A
        // segment of -1 and a frame of NaN both mean that nothing has been seen yet.
        if (_effectsChains != _chains || _fxSeg.Length != n)
        {
            _effectsChains = _chains;
            _fxSeg = [.. Enumerable.Repeat(-1, n)];
            _fxFrame = [.. Enumerable.Repeat(double.NaN, n)];
            _fxFirst = [.. Enumerable.Repeat(true, n)];
        }
        for (int i = 0; i < n; i++)
        {
            var ct = _chains[i];
            // A picture past the end of a shorter chain holds on that chain's last picture.
            int pic2 = Math.Min(pic, ct.Length - 1);
            int seg = ct.SegmentAt[pic2], prevSeg = _fxSeg[i];
            double frame = ct.FrameAt[pic2], prevFrame = _fxFrame[i];
            // The position is stored before the sound checks. This way, when playback or sound is
            // off, the position still moves, and turning sound on later does not replay frames
            // already passed.
            _fxSeg[i] = seg;
            _fxFrame[i] = frame;
            if (!PreviewPlaying || !PreviewSound || _effects is null) continue;
            var s = ct.Segments[seg];
            if (s.Tag is not JsonArray list) continue;

            double after;
            if (seg != prevSeg)
            {
                // A new segment: going on forward through the same clip picks up after the last
                // frame heard; otherwise everything from the segment's first frame sounds.
                var prev = prevSeg >= 0 && prevSeg < ct.Segments.Count ? ct.Segments[prevSeg] : null;
                // For example, with FromFrame 5 and no usable previous frame, after becomes 4.999,
                // which floors to 4, so frame 5 is included. A segment starting at 0 uses -1 so
                // that frame 0 sounds.
                after = prev != null && ReferenceEquals(prev.Clip, s.Clip) && !double.IsNaN(prevFrame) && frame >= prevFrame ? prevFrame
                    : s.FromFrame > 0 ? s.FromFrame - 1e-3 : -1;
                _fxFirst[i] = true;
            }
            else if (frame < prevFrame)
            {
                // Went back within the segment: short clips stay silent, longer ones sound again
                // from the start, without their first-time-only values.
                if (s.Clip.LastFrame < 6) continue;
                after = -1;
                _fxFirst[i] = false;
            }
            else after = prevFrame;

            // The role index is clamped, so chains beyond the scene's roles use the last role's
            // side.
            FireEffects(list, _scene.Roles[Math.Min(i, _scene.Roles.Length - 1)].Opponent,
                (int)Math.Floor(after), (int)Math.Floor(frame), _fxFirst[i]);
        }
    }

    /// <summary>Every value that should have sounded, once each, in (<paramref name="afterFrame"/>,
    /// <paramref name="upToFrame"/>], in file order. First-time-only ones sound only on a first pass.</summary>
    private void FireEffects(JsonArray list, bool opponent, int afterFrame, int upToFrame, bool firstPass)
    {
        // The range excludes afterFrame and includes upToFrame. For example, after 4 and up to 7
        // plays entries on frames 5, 6 and 7.
        if (upToFrame <= afterFrame) return;

        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] is not JsonObject effect || !PyJson.TryInt(effect["frame"], out long f)
                || f <= afterFrame || f > upToFrame) continue;
            // An entry marked first-time-only is skipped on replays within the same segment.
            if (effect["first time only"] is JsonValue fto && fto.TryGetValue(out bool first) && first && !firstPass) continue;
            PlayEffect(opponent, list, i);
        }
    }

    /// <summary>Plays one value's sound, with the banks of both wrestlers in the ring.</summary>
    private void PlayEffect(bool opponent, JsonArray list, int index)
    {
        // Returns silently when the entry isn't an object, has no sound text, has a name not in
        // EffectIds, or has an id of 0x10000 or more.
        if (_effects is null || list[index] is not JsonObject effect
            || effect["sound"]?.ToString() is not string text || !EffectIds.TryGetValue(text, out int id) || id >= 0x10000) return;

        // The count defaults to 3. When the next entry has an integer frame, its frame is combined
        // with its value count shifted left by 16 and clamped to 1 to 3. For example, a next frame
        // of 2 with no values gives 2, and any values on the next entry push it to 3.
        int count = 3;
        if (index + 1 < list.Count && list[index + 1] is JsonObject next && PyJson.TryInt(next["frame"], out long nf))
            count = (int)Math.Clamp(nf | (long)EffectValues(next).Count << 16, 1, 3);

        var voice = EffectsVoice(opponent);
        // Banks are matched for both wrestlers on the mat, while the numbers use only the voice of
        // the side that plays this effect.
        var banks = _effects.MatchBanks([EffectsVoice(false), EffectsVoice(true)], Alrovio.Core.Sound.Floor.Mat);
        foreach (var p in _effects.Engine.Run(
            id, Alrovio.Core.Sound.SoundLibrary.Numbers(id, EffectValues(effect), Alrovio.Core.Sound.Floor.Mat, voice, count),
            banks, _effectsRng))
        {
            var s = p.Bank.Sample(p.Sample);
            // Points whose sample isn't found in their bank are skipped.
            if (s is not null) _main.Player.Play(s, p.Pitch, p.Volume, p.Pan, null, 0);
        }
    }

    private bool? FitsSlot(string text, int slot)
    {
        // The result has three states: null means the fit can't be told, whether the catalogue
        // isn't loaded, the game move has no known slot, or a named move has no fit list.
        var game = GameMoveNumber(text);
        if (game is int n)
        {
            if (_cat is null || !_cat.Slots.TryGetValue(n, out var natural)) return null;
            return SlotFit.ForSlots(natural).Contains(slot);
        }
        // Names are looked up case-insensitively, first among your own moves, then mod moves, then
        // the original moves.
        var choice = (OwnMoves().Concat(ProjectMoves()).FirstOrDefault(m => m.Value.Equals(text, StringComparison.OrdinalIgnoreCase))
                      ?? StandardFor(text));
        return choice?.Fits?.Contains(slot);
    }

    private string FitText(string text)
    {
        // A game move uses the catalogue's first slot for it. A named move uses the smallest slot
        // in its fit list, and an empty list gives null. The text then reads like "Situation (slot
        // 12)".
        var gameSlot = GameMoveNumber(text) is int n ? _cat?.FirstSlot(n)
                     : (OwnMoves().Concat(ProjectMoves()).FirstOrDefault(m => m.Value.Equals(text, StringComparison.OrdinalIgnoreCase))
                        ?? StandardFor(text))?.Fits is { Count: > 0 } fits ? fits.Min() : null;
        int? slot = gameSlot;
        if (slot is null) return "another situation";
        var s = MoveSlots.Find(slot.Value);
        return s is null ? "another situation" : $"{s.Situation} (slot {slot.Value})";
    }

    private async Task LoadCatalogAsync()
    {
        try
        {
            // Recheck runs after the catalogue arrives so the rows are checked again against its
            // slots. A failure clears only _cat.
            var (_, c, e) = await _main.LoadGameAsync();
            _cat = c;
            _endings = e;
            Recheck();
        }
        catch { _cat = null; }
    }

    /// <summary>The stored move for a slot, or “none”.</summary>
    private string SlotText(int slot)
    {
        // A slot's entry may be an object holding "move" or a plain value. Both a missing entry
        // and a missing "move" give "none".
        var entry = (_doc["moveset"] as JsonObject)?[slot.ToString()];
        string text = entry is JsonObject o ? o["move"]?.ToString() : entry?.ToString();
        return (text ?? "none").Trim();
    }

    /// <summary>The game's own move, written as the game writes it.</summary>
    private static int? GameMoveNumber(string text)
    {
        // "Game move 12" gives 12, matched without regard to case. Words after the number are
        // ignored, and "game move x" gives null.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length >= 3 && words[0].Equals("game", StringComparison.OrdinalIgnoreCase)
               && words[1].Equals("move", StringComparison.OrdinalIgnoreCase)
               && int.TryParse(words[2], out int number) ? number : null;
    }

    /// <summary>The game's original moves, each with the game wrestlers that use it.</summary>
    private List<MoveChoice> StandardChoices()
    {
        // The list is built once and reused. Moves whose folder fails to load are left out without
        // a message.
        if (_standard != null) return _standard;
        _standard = [];
        // Maps each original move's name to the game wrestlers whose moveset holds it. Each
        // wrestler is listed once per move, even when several slots use that move.
        var used = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var w in StandardWrestlers.All())
            if (StandardWrestlers.Json(w)?["moveset"] is JsonObject slots)
                foreach (var (_, node) in slots)
                {
                    var obj = node as JsonObject;
                    if ((obj != null ? obj["move"] : node) is JsonValue v && v.TryGetValue<string>(out var name) &&
                        StandardMoves.Find(name) is { } move)
                    {
                        var names = used.TryGetValue(move.Name, out var u) ? u : used[move.Name] = [];
                        if (!names.Contains(w.Name)) names.Add(w.Name);
                    }
                }
        foreach (var move in StandardMoves.All())
            try
            {
                var part = Services.MoveDocument.Load(move.Folder).Parts[0];
                var by = used.TryGetValue(move.Name, out var u) ? u : [];
                _standard.Add(new MoveChoice(move.Key, move.Name, part.Type, "Original",
                    $"{part.Type} · {(by.Count == 0 ? "no game wrestler has it" : "used by " + string.Join(", ", by))}", "",
                    move.Folder, SlotFit.ForMove(part.Type, part.Move)));
            }
            catch { }
        return _standard;
    }

    private MoveChoice StandardFor(string text)
    {
        var move = StandardMoves.Find(text);
        // The match is by the move's Key, which is the Value of each original choice.
        return move == null ? null : StandardChoices().FirstOrDefault(c => c.Value == move.Key);
    }

    private List<MoveChoice> OwnMoves()
    {
        // Built once from the work library. A move's own non-empty "name" is used as its label;
        // otherwise the work item's name is used. Moves that fail to load are skipped.
        if (_own != null) return _own;
        _own = [];
        foreach (var w in WorkLibrary.List(_main.Home))
            try
            {
                var part = Services.MoveDocument.Load(w.MoveFolder).Parts[0];
                var label = part.Move["name"]?.ToString();
                var display = label is { Length: > 0 } ? label : w.Name;
                // Items with a From value (downloaded ones) show only their type, and the rest are
                // described as custom animations made in the tool.
                _own.Add(new MoveChoice(display, display, part.Type, "Yours",
                    w.From != null ? part.Type : $"{part.Type} · custom animation, in the tool", "", w.MoveFolder,
                    SlotFit.ForMove(part.Type, part.Move), DownloadLibrary.Tag(w.From, w.Author)));
            }
            catch { }
        return _own;
    }

    /// <summary>What a mod brings that is not a wrestler, ready to use in any case that
    /// accepts an animation.</summary>
    private List<MoveChoice> ProjectMoves()
    {
        // Built once from the mods in the home folder. Each choice is grouped under ProjectGroup
        // and named after its mod in the description.
        if (_projectMoves != null) return _projectMoves;
        _projectMoves = [];
        foreach (var (key, name, folder, mod) in DownloadLibrary.Moves(_main.Home))
            try
            {
                var part = Services.MoveDocument.Load(folder).Parts[0];
                _projectMoves.Add(new MoveChoice(key, name, part.Type, ProjectGroup,
                    $"{part.Type} · from the mod {mod.Title}", "", folder, SlotFit.ForMove(part.Type, part.Move)));
            }
            catch { }
        return _projectMoves;
    }
}
