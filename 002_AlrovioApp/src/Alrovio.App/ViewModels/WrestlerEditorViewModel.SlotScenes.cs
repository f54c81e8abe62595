using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.Core.Wrestlers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

public partial class WrestlerEditorViewModel : ObservableObject
{
  /// <summary>What <paramref name="text"/> is, in the editor's words: the move's
  /// name, where it comes from, which group shows it, and the folder that holds
  /// it when there is one. An empty slot, a bare move number and a standard's
  /// key are all kinds of reference, so the answer is one shape — and "can't
  /// find it" is a kind too, telling the artist the save is about to fail.</summary>
  private (string Name, string From, string Kind, string? Folder) Describe(string text)
  {
    // A blank slot and the word "none" in any letter case both count as empty, so a cleared slot
    // never reaches the lookups below.
    if (text.Equals("none", StringComparison.OrdinalIgnoreCase) || text.Length == 0)
      return ("empty", "", "empty", null);
    // A bare move number belongs to the game. A number past the end of the game's name list keeps
    // its own text as the name instead of failing.
    if (GameMoveNumber(text) is { } number)
    {
      // The game's data is shared with exporting and scene building, so every read of it here
      // holds the same lock.
      lock (_facts.Game)
        return (number < _facts.Game.MoveNames.Count ? GameMoveName(number) : text, "game", "game", null);
    }
    // A standard's key is tried before the artist's and the mods' moves, so it always resolves to
    // the game's standard even if another move has the same text.
    if (StandardMoves.IsKey(text) && StandardFor(text) is { } standard)
      return (standard.Name, "game", "game", standard.Folder);
    var owned = OwnMoves().FirstOrDefault(m => m.Value.Equals(text, StringComparison.OrdinalIgnoreCase));
    if (owned is not null)
      return (owned.Name, "yours", "yours", owned.Folder);
    // A mod move whose value matches wins over one whose name matches. The name is only the
    // fallback.
    var project = ProjectMoves().FirstOrDefault(m => m.Value.Equals(text, StringComparison.OrdinalIgnoreCase))
      ?? ProjectMoves().FirstOrDefault(m => m.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
    if (project is not null)
    {
      // 8 is the length of "the mod ", so the mod's name is whatever follows the last occurrence
      // of that phrase in the line.
      var modName = project.Line[(project.Line.LastIndexOf("the mod ", StringComparison.Ordinal) + 8)..];
      return (project.Name, modName, "mod", project.Folder);
    }
    // Unlike the check above, this tries StandardFor without the key test, as the last chance
    // before "missing".
    if (StandardFor(text) is { } common)
      return (common.Name, "game", "game", common.Folder);
    return (StandardMoves.NameOf(text), "not found", "missing", null);
  }

  /// <summary>The moves tab: the slots in the game's own reading order, grouped,
  /// each one row with what it is bound to and where that comes from. The chips
  /// are the input of the group and of the slot.</summary>
  private List<FieldSection> SlotSections()
  {
    _slotRows.Clear();
    // The snapshot is taken only the first time, so rebuilding the tab keeps comparing against the
    // move set as it was opened. With no moveset object, every slot reads as "none".
    if (_openedMoveset.Length == 0)
      _openedMoveset = (_doc["moveset"] as JsonObject)?.ToJsonString() ?? "{}";
    var sections = new List<FieldSection>();
    foreach (var group in MoveSlots.Groups)
    {
      // Groups start closed. The summary on the right says what is inside them.
      var section = new FieldSection
      {
        Title = group.Title,
        HeadChips = InputChip.List(group.Input),
        Note = group.Note + ".",
        IsOpen = false,
      };
      foreach (var slot in group.Slots)
      {
        var row = new SlotRow
        {
          Label = "",
          Slot = slot.Slot,
          Chips = InputChip.List(slot.Input),
          Situation = slot.Situation,
          Play = PlaySlotRow,
          MakePicker = MakePicker,
        };
        section.Rows.Add(row);
        _slotRows.Add(row);
        // Each row is filled as it is added, so the counts below see every row's Changed and
        // Problem.
        ShowSlot(row);
      }
      sections.Add(section);
    }
    // The new sections are passed in because Sections still holds the tab being replaced.
    UpdateSlotSections(sections);
    return sections;
  }

  /// <summary>What moveset.json binds to a slot as opened — read once when the
  /// moves tab opens, because members another editor saved since must not be
  /// mistaken for this one's un-saved changes.</summary>
  private string OpenedText(int slot)
  {
    // The key is the slot number in decimal. A slot may hold an object with a "move" member or a
    // plain value. Both are read, and a slot that is absent reads as "none".
    var value = JsonNode.Parse(_openedMoveset)?[slot.ToString()];
    var move = value is JsonObject o ? o["move"]?.ToString() : value?.ToString();
    return (move ?? "none").Trim();
  }

  /// <summary>Fills one row from the slot's current binding: what it is, what
  /// that is, whether it would be saved, and what is wrong with it.</summary>
  private void ShowSlot(SlotRow row)
  {
    var text = SlotText(row.Slot);
    var (moveName, sourceText, kind, _) = Describe(text);
    row.MoveName = moveName;
    row.Source = sourceText;
    row.SourceKind = kind;
    row.IsEmpty = kind == "empty";
    var opened = OpenedText(row.Slot);
    // Case is ignored so that retyping a binding in other letters doesn't count as a change.
    row.Changed = !opened.Equals(text, StringComparison.OrdinalIgnoreCase);
    row.Was = row.Changed ? $"Was {Describe(opened).Name}" : "";
    // An empty slot is a problem only for slots the game plays without asking. A missing move is
    // always a problem.
    row.Problem = kind == "empty" && WrestlerFile.MustHaveMove.Contains(row.Slot)
      ? "The game plays this slot without asking first: pick a move."
      : kind == "missing"
      ? $"No custom animation and no mod in {_main.Project ?? "the project"} has a move called this."
      : "";
  }

  /// <summary>Recounts every section's summary. A slot set back to what the
  /// move set opened with is unchanged again, and says so.</summary>
  private void UpdateSlotSections(IEnumerable<FieldSection>? sections = null)
  {
    foreach (var section in sections ?? Sections)
    {
      var rows = section.Rows.OfType<SlotRow>().ToList();
      // Sections without slot rows keep their summary untouched.
      if (rows.Count == 0) continue;
      var changed = rows.Count(r => r.Changed);
      var problems = rows.Count(r => r.HasProblem);
      // For example, 12 rows with 2 changed and 1 problem give "12 moves · 2 changed · 1 to look
      // at". A count of zero drops its part.
      section.Right = $"{rows.Count} moves{(changed > 0 ? $" · {changed} changed" : "")}{(problems > 0 ? $" · {problems} to look at" : "")}";
    }
  }

  /// <summary>Shows what this slot would play right now — this project's
  /// animation, or the game's move, since a project that changes nothing on
  /// either model must still have something to show.</summary>
  private void PlaySlotRow(SlotRow row)
  {
    // Exactly one row, the one played, is marked selected.
    foreach (var r in _slotRows) r.Selected = ReferenceEquals(r, row);
    var slot = row.Slot;
    // The binding is read when the scene is built, not when the row was drawn.
    SetGroup(
      [() => SlotScene(slot, SlotText(slot))],
      0);
  }

  private Scene? SlotScene(int slot, string text, string? title = null)
  {
    var group = MoveSlots.GroupOf(slot);
    var info = MoveSlots.Find(slot);
    // With no input chips the trailing " · " is trimmed off, leaving just the group's title.
    title ??= $"{group?.Title.ToUpperInvariant()} · {string.Join(" ", (info?.Input ?? []).Select(MoveSlots.ChipText))}".TrimEnd('·', ' ');
    var (name, from, kind, folder) = Describe(text);
    if (kind == "empty") { PreviewNote = "The slot is empty: nothing to play."; return null; }
    if (kind == "missing")
    {
      PreviewNote = $"\"{text}\" isn't one of the custom animations or a move of a mod in {_main.Project ?? "the project"}.";
      return null;
    }
    try
    {
      // A numbered game move is exported to the cache and played with the game's own clip. Other
      // kinds play from their folder.
      if (kind == "game" && GameMoveNumber(text) is { } index && GameMoveDoc(index) is { } gameDoc)
      {
        string clip;
        lock (_facts.Game) clip = _facts.Game.ClipName(_facts.Game.Moves[index][28]);
        return DocScene(gameDoc, slot, title, $"{ShortName}: {name}", gameClip: clip);
      }
      if (folder is not null)
        return DocScene(MoveDocument.Load(folder), slot, title, $"{ShortName}: {name} ({(kind == "yours" ? "your animation" : $"from {from}")})");
    }
    catch (Exception ex)
    {
      // Any failure while loading or building is shown in the preview note instead of escaping to
      // the caller.
      PreviewNote = $"Can't play it: {ex.Message}";
    }
    return null;
  }

  /// <summary>Turns every chain about the same point and moves it so that
  /// <paramref name="from"/> lands on <paramref name="to"/>; each start keeps
  /// its own height.</summary>
  private static void Place(List<ChainTrack> chains, Start from, Start to)
  {
    // Facings are in degrees. The turn rotates about the vertical axis, leaving Y untouched.
    var turn = to.Facing - from.Facing;
    var radians = turn * Math.PI / 180;
    var cos = Math.Cos(radians);
    var sin = Math.Sin(radians);
    // With a turn of 90, the point (1, y, 0) becomes (0, y, -1).
    Vec3d Turned(Vec3d p) => new(p.X * cos + p.Z * sin, p.Y, p.Z * cos - p.X * sin);
    // The shift makes from's anchor land exactly on to's anchor after turning.
    var shift = to.Anchor - Turned(from.Anchor);
    foreach (var chain in chains)
      for (var i = 0; i < chain.Length; i++)
      {
        var anchor = Turned(chain.Starts[i].Anchor) + shift;
        // Facings are not wrapped, so they can go past 360.
        chain.Starts[i] = new Start(anchor with { Y = chain.Starts[i].Anchor.Y }, chain.Starts[i].Facing + turn);
      }
  }

  /// <summary>A move at the ropes is played at the ring's edge: the two men
  /// stand on either side of it, swapped for slots 37 and 38.</summary>
  private Scene EdgeScene(PartDoc part, LoadedAnimation anim, int slot, string heading, string text, double hit)
  {
    var across = new Start(new Vec3d(-30, 10.5, 0), 270);
    var other = new Start(new Vec3d(-38.5, 10.5, 0), 90);
    // A ring-edge grapple uses its own pair of stands. Otherwise slots 37 and 38 swap the two
    // sides.
    Start[] stands = part.Type switch
    {
      _ when part.Type == "ring-edge grapple" => [new Start(new Vec3d(-30, 10.5, 0), 90), new Start(new Vec3d(-21.5, 10.5, 0), 270)],
      _ => slot is 37 or 38 ? [other, across] : [across, other],
    };
    var chains = new List<ChainTrack>();
    var roles = new List<SceneRole>();
    foreach (var role in anim.Roles.Take(2))
    {
      // The role index is clamped to 1, so any role after the first stands where the second does.
      var start = stands[Math.Min(role.Index, 1)];
      // Frames to play: ceil(LastFrame × 100 / Speed) + 1. A last frame of 30 at speed 50 gives
      // 61.
      var segment = new Segment(role.Role, role.Clip, role.Speed, role.Loop,
        (int)Math.Ceiling(role.LastFrame * 100.0 / role.Speed) + 1, false, SegmentStart.Fresh, start)
      { Shakes = ContextBuilder.ShakesOf(part.Roles[role.Index].Settings, role.LastFrame),
        RopeWindows = ContextBuilder.RopesOf(part.Roles[role.Index].Settings) };
      chains.Add(ChainPlayer.Run(_sk, new[] { segment }, start));
      // Only the second role is marked as the opponent.
      roles.Add(new SceneRole([], start, role.Index == 1));
    }
    return new Scene(heading, text, roles.ToArray(), false, null, $"slot {slot}", hit, true,
      0, "Side", chains.ToArray(), null, null, null);
  }

  /// <summary>The game's own animation for a move number, exported once under
  /// the cache inside the home directory and read from there.</summary>
  private MoveDocument? GameMoveDoc(int r)
  {
    // Returns null for numbers the catalog has no type for, or before the catalog and endings are
    // loaded.
    if (_cat is null || _endings is null || !_cat.Types.ContainsKey(r))
      return null;
    var folder = Path.Combine(_main.Home.Root, "cache", "game moves", r.ToString(CultureInfo.InvariantCulture));
    // A folder without move.json is treated as a broken export. It is deleted and exported again
    // under the game lock.
    if (!File.Exists(Path.Combine(folder, "move.json")))
      lock (_facts.Game)
      {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        MoveExport.Export(_facts.Game, _cat, r, folder, _endings);
      }
    return MoveDocument.Load(folder);
  }

  private Scene? DocScene(MoveDocument doc, int slot, string heading, string text, string? gameClip = null)
  {
    // Nothing plays until the skeleton and endings are loaded.
    if (_sk is null || _endings is null) return null;
    var part = doc.Parts[0];
    var game = _facts.Game;
    var clips = new Dictionary<string, Clip>();
    // These two types take their animation from group 1, all others from group 0.
    var group = part.Type is "Irish whip catch" or "running catch at an edge" ? EditorViewModel.Group(part, 1) : EditorViewModel.Group(part, 0);
    var anim = LoadedAnimation.From(part, group, part.Move["name"]?.ToString() ?? "", _sk, clips);
    if (anim.Roles.Count == 0) return null;
    // The hit frame is damage.hit when it is a number, else 0.
    var hit = part.Move["damage"] as JsonObject is { } damage && damage["hit"] is JsonValue v && v.TryGetValue<double>(out var h) ? h : 0;
    // An intro or a victory is played alone at the centre, along its own camera
    // path when it has one.
    if (part.Type is "intro" or "victory")
    {
      var start = new Start(new(0, 0, 0), 0);
      var role = anim.Roles[0];
      var chain = ChainPlayer.Run(_sk, new[] { new Segment(role.Role, role.Clip, role.Speed, role.Loop, (int)Math.Ceiling(role.LastFrame * 100.0 / role.Speed) + 1, false, SegmentStart.Fresh, start)
        { Tag = part.Roles[role.Index].Settings["sounds"] } }, start);
      var camera = part.Roles[0].Settings["camera"];
      // An intro's camera is keyed by corner and only the first corner's path is used. A victory's
      // camera is the path itself.
      var path = part.Type == "intro" ? (camera as JsonObject)?[Spec.Corners[0]] as JsonArray : camera as JsonArray;
      var keys = path?.OfType<JsonObject>().Select(EditorViewModel.PathKey.Read).OrderBy(k => k.Frame).ToList();
      // Without keys there is no camera path, and the view falls back to "Side".
      var sampled = keys is { Count: > 0 } ? (Func<int, CameraShot?>)(p => EditorViewModel.PathKey.Sample(keys, p)) : null;
      var after = part.Type == "intro" ? "intro line" : "win line";
      // Without a game clip, the first frame his own voice line plays at.
      var heard = part.Type == "intro" ? "Voice: intro line" : "Voice: win line";
      // With a game clip the voice frame stays null. Otherwise it starts at -1, takes the first
      // matching line, then any earlier one. -1 remains when none matches.
      double? voiceAt = gameClip is not null ? null : -1;
      if (gameClip is null && part.Roles[0].Settings["sounds"] is JsonArray heardAt)
        foreach (var e in heardAt.OfType<JsonObject>())
          if (e["sound"]?.ToString() == heard && PyJson.TryInt(e["frame"], out var h2) && (voiceAt is null or <0 || h2 < voiceAt))
            voiceAt = h2;
      return new Scene(heading, text, [new SceneRole([], start, false)], false, after, $"slot {slot}", hit,
        true, 0, sampled is not null ? "Fight" : "Side", [chain],
        sampled, gameClip, voiceAt);
    }
    // A move at the ropes is placed at the ring's edge.
    if (part.Type is "grapple across the ropes" or "ring-edge grapple")
      return EdgeScene(part, anim, slot, heading, text, hit);
    // Everything else is placed and built the way the game would.
    var i = Style("stance");
    int j;
    // Falls back to 0 when the game has 10 or fewer stances.
    lock (game) j = 9 < game.Stances.Count ? game.Stances[9] : 0;
    ContextPlan plan;
    lock (game)
    {
      // The builder is made once and reused. It reads the game, so it is made and used under the
      // lock.
      _builder ??= new ContextBuilder(game, _sk, _endings);
      if (part.Type == "aerial"
          && _builder.AerialPlacement(doc, part, i, j, slot) is { } air)
        anim = anim.WithStarts(anim.Roles.Select(x => air.Item1[Math.Min(x.Index, air.Item1.Length - 1)]).ToArray(),
          null, air.Item2);
      else if (_builder.GameStarts(doc, part, i, j) is { } starts)
        anim = anim.WithStarts(anim.Roles.Select(x => starts[x.Index % 2]).ToArray(), null);
      plan = _builder.Build(doc, part, anim, new ContextChoices(20, 100, 0, false, "big stagger", 3, "released", true, "hit", slot), i, j);
    }
    var chains = new List<ChainTrack>();
    var roles = new List<SceneRole>();
    foreach (var track in plan.Tracks)
    {
      var chain = ChainPlayer.Run(_sk, track.Segments, track.First);
      chains.Add(chain);
      // A track counts as the opponent by the exact name "opponent" or by a name starting with one
      // of OpponentRoles.
      roles.Add(new SceneRole([], track.First, track.Name == "opponent" || OpponentRoles.Any(o => track.Name.StartsWith(o, StringComparison.Ordinal))));
    }
    if (chains.Count == 0) return null;
    // A running catch is turned onto the edge, and the runner is put on the
    // floor when he comes down outside the ropes.
    if (part.Type == "running catch at an edge")
    {
      var catcher = plan.Tracks.FindIndex(t => t.Name == "catcher");
      if (catcher >= 0)
      {
        // The whole scene is turned and moved so the catcher's first start sits at the edge stand
        // facing 90.
        Place(chains, chains[catcher].Starts[0], new Start(new Vec3d(-30, 10.5, 0), 90));
        var runner = plan.Tracks.FindIndex(t => t.Name == "runner");
        if (runner >= 0) OnTheFloorAfter(chains[runner]);
      }
    }
    // A dive out of the ring or a drop off the apron lands on the floor.
    if (part.Type == "aerial" && Spec.AerialKinds.TryGetValue(slot, out var kind)
      && kind is "dive out of the ring" or "apron to the floor")
      OnTheFloorAfter(chains[0]);
    var stub = part.Type is "corner move" or "aerial" or "running catch at an edge"
      || (part.Type == "taunt" && (part.Move["kind"]?.ToString() is "turnbuckle" or "apron"));
    return new Scene(heading, text, roles.ToArray(), part.Type == "taunt", null, $"slot {slot}", hit,
      stub, 0, "Side", chains.ToArray(), null, null, null);
  }

  /// <summary>From the first frame after the chain's last move, finds where
  /// the man comes down; when that point is outside the ropes, his whole path
  /// from there on is pushed by the amount the game would push him, on the
  /// floor.</summary>
  private void OnTheFloorAfter(ChainTrack chain)
  {
    var lastMove = -1;
    for (var s = 0; s < chain.Segments.Count; s++) if (chain.Segments[s].IsMove) lastMove = s;
    // This finds the first frame whose segment comes after the last move segment. If no segment is
    // a move, that is frame 0.
    var reading = Array.FindIndex(chain.SegmentAt, si => si > lastMove);
    // If no frame follows the last move, or it has no pose, nothing changes.
    if (reading < 0 || chain.Poses[reading] is not { } frame) return;
    // The landing is measured with the start dropped to the floor, Y 0.
    var anchor = chain.Starts[reading].Anchor with { Y = 0 };
    var start = chain.Starts[reading] with { Anchor = anchor };
    var point = start.ToWorld(PoseEngine.Build(_sk, frame).Point(1));
    // A landing within 35 of the centre on both axes is inside the ropes and stays where it is.
    if (Math.Abs(point.X) <= RopeLine && Math.Abs(point.Z) <= RopeLine) return;
    var push = RingPush.Need(point, anchor);
    // Every frame from the landing on is pushed by the same amount and kept on the floor.
    for (var i = reading; i < chain.Length; i++)
      chain.Starts[i] = chain.Starts[i] with { Anchor = new Vec3d(chain.Starts[i].Anchor.X + push.X, 0, chain.Starts[i].Anchor.Z + push.Z) };
  }
}
