/*
 * Builds preview scenes for game moves and move folders, finds move types and names, and edits the
 * wrestler's moveset slots, including copying slots and combos from another wrestler. Game data is
 * read under a lock on the game object, and two lookups, scene owners and move users, are built
 * once and kept in fields. Slot edits and copies go through Edit and then refresh the view.
 * CountCopy and Copy both read CopyFrom and the same switched-on parts, so the count text matches
 * what Copy writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Alrovio.Core.Wrestlers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class WrestlerEditorViewModel : ObservableObject
{
  /// <summary>A game move as a scene: the move's own type and roles,
  /// each role on its own body. A shared move ignores the catalog.</summary>
  private Scene? GameMoveScene(int r, int slot, string heading, string text, bool shared = false)
  {
    var game = _facts.Game;
    (int Index, int Start, string Type, IReadOnlyList<string> Roles) data;
    lock (game)
    {
      var m = shared ? game.SharedMoves[r] : game.Moves[r];
      // A non-shared move takes its type from the catalog if it is listed there, else the slot's
      // type from Spec, else "front grapple".
      var type = !shared && _cat != null && _cat.Types.TryGetValue(r, out var t) ? t : Spec.SlotType(slot) ?? "front grapple";
      // Role positions found below are added to Index to pick each role's body.
      data = (m[28], m[0], type,
        !shared && _cat != null && _cat.Types.ContainsKey(r)
          ? MoveExport.RolesOf(_cat, r).Select(x => x.Role).ToList()
          : (Spec.Types.TryGetValue(type, out var mt)
              ? mt.Roles.Select(x => x.Role).ToList()
              : new List<string> { "attacker", "receiver" }));
    }
    var who = data.Roles.Select((x, i) => (x, i));
    // With no match, FirstOrDefault gives the default pair (null, 0), so the wrestler falls back
    // to the first role.
    var w = who.FirstOrDefault(p => WrestlerRoles.Contains(p.x));
    var o = who.FirstOrDefault(p => OpponentRoles.Contains(p.x));
    var placed = Placement.For(data.Type, 2).Item1;
    var roles = new List<SceneRole> { One(data.Index + w.i, placed[0], false) };
    // A null role name means no opponent role matched, so the scene has the wrestler alone.
    if (o.x != null) roles.Add(One(data.Index + o.i,
      placed.Length > 1 ? placed[1] : placed[0], true));
    // The scene is flagged as a taunt only when the type is exactly "taunt".
    return new Scene(heading, text, roles.ToArray(), data.Type == "taunt", null, $"slot {slot}", data.Start);
  }

  /// <summary>A move folder's first part, played on the box's skeleton;
  /// the part's role names pick the wrestler and the opponent.</summary>
  private Scene? FolderScene(string folder, int slot, string heading, string text)
  {
    // Without the box's skeleton nothing can be played.
    if (_sk == null) return null;
    try
    {
      // Only the first part is played; a failed load or an empty parts list throws and lands in
      // the catch below.
      var part = MoveDocument.Load(folder).Parts[0];
      var who = part.Roles.Select((x, i) => (x.Role, i));
      var w = who.FirstOrDefault(p => WrestlerRoles.Contains(p.Role));
      var o = who.FirstOrDefault(p => OpponentRoles.Contains(p.Role));
      var roots = Placement.For(part.Type, 2).Item1;
      var roles = new List<SceneRole> { new([], roots[0], false,
        [.. RoleClips(part.Roles[w.i])]) };
      if (o.Role != null) roles.Add(new([], roots.Length > 1 ? roots[1] : roots[0], true,
        [.. RoleClips(part.Roles[o.i])]));
      // A missing damage object, a missing hit, or a hit that is not a number all give 0.
      var hit = (part.Move["damage"] as JsonObject)?["hit"] as JsonValue;
      return new Scene(heading, text, roles.ToArray(), false, null, $"slot {slot}",
        hit != null && hit.TryGetValue<double>(out var h) ? h : 0);
    }
    catch (Exception x)
    {
      // The error is shown in the preview rather than thrown.
      PreviewNote = "Can't play it: " + x.Message;
      return null;
    }
  }

  /// <summary>The type of the move a slot text names: a game move's from
  /// the catalog, else the own, project or standard choice's; "" if none.</summary>
  private string MoveTypeOf(string text)
  {
    // A game move's type comes only from the catalog, with no fallback to the standard choices.
    if (GameMoveNumber(text) is int number)
      return _cat != null && _cat.Types.TryGetValue(number, out var type) ? type : "";
    // Own moves are searched before project moves, ignoring case; the standard choice is tried
    // only when neither matches.
    var choice = OwnMoves().Concat(ProjectMoves())
      .FirstOrDefault(m => m.Value.Equals(text, StringComparison.OrdinalIgnoreCase)) ?? StandardFor(text);
    return choice?.Type ?? "";
  }

  /// <summary>A game move's name as the game shows it.</summary>
  private string GameMoveName(int record)
  {
    lock (_facts.Game)
      return _facts.Game.ShownName(record, _sceneOwners ??= _facts.Game.SceneOwners());
  }

  /// <summary>Which game wrestlers carry each move, as record -> who,
  /// for the picker's subtitles.</summary>
  private Dictionary<int, List<string>> MoveUsers()
  {
    // The table is built once and reused while the field stays set.
    if (_moveUsers != null) return _moveUsers;
    _moveUsers = new Dictionary<int, List<string>>();
    var game = _facts.Game;
    lock (game)
    {
      foreach (var (folder, _, start, count) in _facts.Wrestlers)
        for (int i = 0; i < count; i++)
          foreach (int move in game.Movesets[start + i])
          {
            if (move == 0xFFFF) continue;
            // Keys keep only the low 12 bits, so 0x1234 and 0x0234 both count under 0x234.
            if (!_moveUsers.TryGetValue(move & 0xFFF, out var users))
              users = _moveUsers[move & 0xFFF] = new List<string>();
            // A wrestler is listed once even when several of its attires carry the move.
            if (!users.Contains(folder)) users.Add(folder);
          }
    }
    return _moveUsers;
  }

  private void SetSlot(SlotRow row, string value)
  {
    var moveset = Part("moveset");
    Edit(() =>
    {
      var key = row.Slot.ToString();
      // An object slot keeps its other fields and only its move changes; any other slot is
      // replaced by the plain string.
      if (moveset[key] is JsonObject slot) slot["move"] = value;
      else moveset[key] = value;
    });
    ShowSlot(row);
    UpdateSlotSections(null);
    row.Picker = null; // closes: the next click rebuilds it
    PlaySlotRow(row); // and plays: what the wrestler wears, in the preview
  }

  [RelayCommand]
  private void OpenCopy()
  {
    CopySources.Clear();
    // One entry per attire, numbered from 1, in the form CopyFrom parses back.
    foreach (var (folder, _, _, count) in _facts.Wrestlers)
      for (int i = 0; i < count; i++)
        CopySources.Add($"{folder}, attire {i + 1}");
    // The wrestler being edited is left out.
    foreach (var w in WrestlerLibrary.List(_main.Home).Where(w => w.Folder != Item.Folder))
      CopySources.Add(w.Name + " (custom)");
    // An earlier pick is kept when reopening.
    CopySource ??= CopySources.FirstOrDefault();
    CopyParts.Clear();
    // Every slot means slots 0 to 127.
    CopyParts.Add(new CopyPart { Text = "Every slot", Slots = Enumerable.Range(0, 128).ToList(), Changed = CountCopy });
    foreach (var group in MoveSlots.Groups)
      CopyParts.Add(new CopyPart { Text = group.Title, Slots = group.Slots.Select(s => s.Slot).ToList(), Changed = CountCopy });
    // The combos part carries no slots; Combos alone marks it.
    CopyParts.Add(new CopyPart { Text = "The five combos", Slots = [], Combos = true, Changed = CountCopy });
    CountCopy();
  }

  /// <summary>The picked source's moveset and combos. A custom wrestler's
  /// choice names its own file; a game wrestler's, its attire row.</summary>
  private (JsonObject? moveset, JsonArray? combos) CopyFrom()
  {
    var pick = CopySource;
    if (pick == null) return (null, null);
    if (pick.EndsWith(" (custom)", StringComparison.Ordinal))
    {
      var name = pick[..^" (custom)".Length];
      var other = WrestlerLibrary.List(_main.Home).FirstOrDefault(w => w.Name == name);
      if (other == null) return (null, null);
      var doc = WrestlerLibrary.Load(other);
      return (doc["moveset"] as JsonObject, (doc["fight"] as JsonObject)?["combos"] as JsonArray);
    }
    var comma = pick.LastIndexOf(", attire ", StringComparison.Ordinal);
    // The 9 skips the text ", attire ", so "Name, attire 2" gives 2.
    if (comma < 0 || !int.TryParse(pick[(comma + 9)..], out var attire)) return (null, null);
    // The row is the wrestler's first row plus the attire less one: a first row of 40 and attire 2
    // give row 41. An unknown name counts from row 0.
    var start = (_facts.Wrestlers.FirstOrDefault(x => x.Name == pick[..comma])?.First ?? 0) + attire - 1;
    lock (_facts.Game)
      return (FightRecord.MovesetJson(_facts.Game.Movesets[start], _facts.Game.MoveNames),
        _facts.Fights[start]["combos"]?.DeepClone() as JsonArray);
  }

  private void CountCopy()
  {
    var (moveset, _) = CopyFrom();
    // Distinct keeps a slot that is in both Every slot and a group from being counted twice.
    var slots = CopyParts.Where(p => p.On).SelectMany(p => p.Slots).Distinct().ToList();
    // Slots are compared by their JSON text; a slot missing on both sides compares equal and is
    // not counted.
    var changed = moveset == null ? 0 : slots.Count(s =>
      moveset[s.ToString()]?.ToJsonString() != ((_doc["moveset"] as JsonObject)?[s.ToString()]?.ToJsonString()));
    var combos = CopyParts.Any(p => p.On && p.Combos);
    CopyText = (changed > 0 || combos
      ? $"{changed} slot{(changed == 1 ? "" : "s")} will change" + (combos ? ", and the five combos" : "")
      : "Nothing picked changes.") + "; Undo puts them back.";
  }

  [RelayCommand]
  private void Copy()
  {
    var (moveset, combos) = CopyFrom();
    if (moveset == null) return;
    var slots = CopyParts.Where(p => p.On).SelectMany(p => p.Slots).Distinct().ToList();
    // Combos are copied only when their part is on and the source has a combos array.
    var copyCombos = CopyParts.Any(p => p.On && p.Combos) && combos != null;
    Edit(() =>
    {
      var mine = Part("moveset");
      foreach (var s in slots)
        if (moveset[s.ToString()] is { } slot)
          mine[s.ToString()] = slot.DeepClone();
      if (copyCombos)
        Part("fight")["combos"] = combos!.DeepClone();
    });
    Build();
  }
}
