namespace Alrovio.Core.MoveFormat;

using System.Text.Json.Nodes;

/// <summary>The tool's 3_export_animation_data.py: one move as files and folders.</summary>
public static class MoveExport
{
public static IReadOnlyList<(string Role, int[] Carried)> RolesOf(Catalog cat, int r)
{
string type = cat.Types[r];
// Only this aerial kind replaces the type's roles with DownedRoles.
var roles = type == "aerial" && cat.FirstSlot(r) is int k
	&& Spec.AerialKinds.GetValueOrDefault(k) == "top rope onto a downed opponent"
	? Spec.DownedRoles : Spec.Types[type].Roles;

// Carried indices are sorted so the output doesn't depend on the order in Spec.
return roles.Select(x => (x.Role, x.Carried.Order().ToArray())).ToList();
}

/// <summary>
/// This upper-cases only the first character, so "reach" becomes "Reach". An empty role is returned
/// as is.
/// </summary>
public static string FileName(string role) =>
	role is [var h, .. var rest] ? $"{char.ToUpperInvariant(h)}{rest}" : role;

/// <summary>Named frames become words; the rest stay numbers.</summary>
static JsonNode Frame(int v, IReadOnlyDictionary<int, string> words) =>
	words.TryGetValue(v, out var name) ? name : v;

static JsonValue Str(string s) => JsonValue.Create(s);

/// <summary>One animation's settings, in the order the tool wrote them.</summary>
static (JsonObject Json, int[] Play) Settings(Game game, int clip,
	IReadOnlySet<int> carried, string role, IReadOnlyDictionary<int, string> endings)
{
	var p = game.Plays[clip];
	var j = new JsonObject { ["speed"] = p[16], ["loop"] = (p[17] & 1) != 0 };
	if (carried.Contains(0))
	{
		string title = role == "reach" ? "catch window" : "hit window";
		// Both bounds must match to print "never". A single 2046 is kept as a frame.
		if (p[0] == 2046 && p[1] == 2046)
			j[title] = "never";
		else
		{
			// The catch window shares the hit window's frame words.
			var w = Spec.FrameKeys["hit window"].Words;
			j[title] = new JsonObject { ["from"] = Frame(p[0], w), ["to"] = Frame(p[1], w) };
		}
	}
	if (carried.Contains(2))
	{
		if (p[2] == 2047 && p[3] == 2047)
			j["can't be grabbed"] = "never";
		else if (p[2] == 0 && p[3] == 2047)
			j["can't be grabbed"] = "whole animation";
		else
		{
			var w = Spec.FrameKeys["can't be grabbed"].Words;
			j["can't be grabbed"] = new JsonObject { ["from"] = Frame(p[2], w), ["to"] = Frame(p[3], w) };
		}
	}
	foreach (var k in Spec.SingleKeys)
		if (carried.Contains(k.Field))
			j[k.Key] = Frame(p[k.Field], k.Words);
	if (carried.Contains(10))
		j["leaves them"] = Spec.Leaves[p[10]];
	if (carried.Contains(11))
		j["ending"] = endings.TryGetValue(p[11], out var ending) ? Str(ending) : p[11];

	var windows = new JsonArray();
	// There are four window slots of three ints each: slot i uses p[18+3i]..p[20+3i], so slot 3
	// ends at p[29]. A slot holding 127 with both frames at 2047 is empty and is left out.
	for (int i = 0; i < 4; i++)
	{
		int from = p[18 + 3 * i], to = p[19 + 3 * i], what = p[20 + 3 * i];
		if (what == 127 && from == 2047 && to == 2047)
			continue;
		windows.Add(new JsonObject
		{
			["from"] = Frame(from, Spec.WindowFrameWords), ["to"] = Frame(to, Spec.WindowFrameWords),
			["what"] = Spec.WindowWhat.TryGetValue(what, out var what2) ? Str(what2) : what,
		});
	}
	// With no filled slot, "windows" is omitted rather than written as an empty list.
	if (windows.Count > 0)
		j["windows"] = windows;

	j["sounds"] = SoundsJson(game, game.ClipName(clip));
	return (j, p);
}

/// <summary>
/// The <c>sounds.json</c> a clip ships with. Every program that edits clips reads and
/// writes them back, so they all need this; they all share it too, so the layout is decided once.
/// </summary>
public static JsonArray SoundsJson(Game game, string clipName)
{
	var sounds = new JsonArray();
	foreach (var e in game.Sounds(clipName))
	{
		var o = new JsonObject
		{
			["frame"] = e.Frame,
			["sound"] = Spec.Sounds.TryGetValue(e.Id & 4026531839u, out var name) ? name : $"0x{e.Id:x}",
		};
		// A single value is written as "value" and several as "values"; with none, both keys are
		// omitted.
		if (e.Values.Length == 1) o["value"] = (uint)e.Values[0];
		else if (e.Values.Length != 0) o["values"] = new JsonArray(e.Values.Select(v => (JsonNode)(uint)v).ToArray());
		if ((e.Id & 0x10000000) != 0) o["first time only"] = true;
		sounds.Add(o);
	}
	return sounds;
}

static JsonArray CameraKeys(Game game, int n) => [.. game.Camera(n).Keys.Select(k => (JsonNode)new JsonObject
{
	["frame"] = k.Frame,
	["eye"] = new JsonArray((double)k.Eye.X, (double)k.Eye.Y, (double)k.Eye.Z),
	["looks at"] = new JsonArray((double)k.LooksAt.X, (double)k.LooksAt.Y, (double)k.LooksAt.Z),
	["roll"] = (double)k.Roll,
	["field of view"] = (double)k.FieldOfView,
})];

/// <summary>
/// One move, as the dictionary move.json holds.
/// <para><paramref name="folderNames"/> names every record this move points at after the
/// folder it is written to.</para>
/// </summary>
static JsonObject MoveJson(Game game, Catalog cat, int r, IReadOnlyDictionary<int, string> folderNames)
{
string type = cat.Types[r];
var my = Spec.Types[type];
int[] m = game.Moves[r];
int? slot = cat.FirstSlot(r);

var j = new JsonObject { ["type"] = type };
// The two kinds of aerial and the four kinds of taunt look the same; a reader who does not
// know which it is would re-import it as something else.
if (type == "aerial")
	j["kind"] = Spec.AerialKinds[slot!.Value];
if (type == "taunt")
	j["kind"] = Spec.TauntKinds[slot!.Value];
j["name"] = game.MoveNames[r];

var fields = my.Fields;
if (fields.Contains(0))
{
	var areas = new JsonObject();
	for (int i = 0; i < Spec.Areas.Count; i++)
		areas[Spec.Areas[i]] = m[12 + i];
	j["damage"] = new JsonObject
	{
		["hit"] = m[0], ["lasting"] = m[3],
		["attacks with"] = Spec.Areas[m[5]], ["hits"] = Spec.Hits[m[6]], ["areas"] = areas,
	};
}
if (fields.Contains(1))
	j["momentum"] = new JsonObject { ["gained"] = m[1], ["opponent"] = m[2] >= 32 ? m[2] - 64 : m[2] };
if (fields.Contains(26))
	j["points"] = m[26];
if (fields.Contains(22) || my.Switches.ContainsKey(1))
{
	// A move that can be reversed but sets nothing still ships the switch.
	var r2 = new JsonObject { ["can be reversed"] = (m[24] & 1) != 0 };
	if (fields.Contains(22))
		r2["set"] = m[22];
	j["reversal"] = r2;
}
if (fields.Contains(4))
	j["Blazin' KO"] = m[4] != 0;
if (type == "grapple across the ropes")
	j["on the apron"] = Spec.RopesApron[slot!.Value];
if (type == "ground grapple")
{
	var (pos, opp) = Spec.GroundPosition[slot!.Value];
	j["position"] = new JsonObject { ["at"] = pos, ["opponent"] = opp };
}
if (type == "ground strike")
	j["from"] = Spec.GroundStrikeFrom[slot!.Value];
if (type == "corner move")
	j["lead-in"] = (m[24] & 0x100000) != 0 ? "onto the top turnbuckle" : "standing";
if (fields.Contains(7))
	j["contact points"] = new JsonArray([.. m[7..10].Select(v => (JsonNode)Str(Spec.BodyPoints[v]))]);
if (fields.Contains(10))
	j["aims at"] = Spec.BodyPoints[m[10]];
if (fields.Contains(25))
	j["reach"] = m[25];
if (fields.Contains(19))
	j["miss costs"] = m[19];
if (fields.Contains(11))
	j["reaction"] = Spec.Reactions[m[11]];
if (fields.Contains(18))
	j["running reaction"] = m[18] != 0 ? game.ClipName(10452 + m[18]) : "none";
if (fields.Contains(23))
	j["combo window"] = m[23];
if (fields.Contains(30))
{
	if (type is "standing strike" or "combo follow-up")
		j["next hit"] = m[30] != 0 ? folderNames.GetValueOrDefault(m[30], "none") : "none";
	else
		j["parry"] = m[30] != 0
			? folderNames.TryGetValue(m[30], out var parry) ? parry : null!
			: Str((m[24] & 0x40000) != 0 ? "shared, running hit" : "shared, by limb");
}
var moveSwitches = new JsonObject();
foreach (var (bit, name) in my.Switches)
	// The read While / Until flip-flop is `Decompose`'s to decide, not the export's to print:
	// a flip-flop bit that does not end up choosing between distinct second-stages writes
	// `switches`, and one that does writes `then.flip flop`, so exporting the bit itself would
	// store it in both and the two would re-import as different moves.
	if (bit is 1 or 0x100000 && Catalog.Grapples.Contains(type))
		continue;
	else
		moveSwitches[name] = (m[24] & bit) != 0;
if (moveSwitches.Count > 0)
	j["switches"] = moveSwitches;
if (fields.Contains(29))
{
	// A second stage wins over a chain slot. Both zero prints "nothing".
	if (m[29] != 0)
		j["then"] = new JsonObject { ["second stage"] = folderNames[m[29]] };
	else if (m[27] != 0)
		j["then"] = new JsonObject { ["chain into slot"] = m[27] };
	else
		j["then"] = "nothing";
}
return j;
}

/// <summary>One move on its own, with the records it links to named by their numbers.</summary>
public static JsonObject MoveJsonOf(Game game, Catalog cat, int r) => MoveJson(game, cat, r, new RecordNames());

/// <param name="game">The game the move is read from.</param>
/// <param name="folder">Where the move goes; the tool asks for this.</param>
/// <param name="endings">Name of every ending, by its number.</param>
public static void Export(Game game, Catalog cat, int record, string folder,
	IReadOnlyDictionary<int, string> endings, List<(int Record, string Type, string Folder)>? report = null)
{
Directory.CreateDirectory(folder);
if (!cat.Types.TryGetValue(record, out string? type))
	// The reader already names the hold-over slots it cannot read, but a caller exporting one
	// record would otherwise hit a bare KeyNotFoundException.
	throw new FormatError($"Move {record} is not used by any moveset (it has no type).");
int[] m = game.Moves[record];
var mytype = Spec.Types[type];

// Every record this move links to gets the folder its file is under; Export does the same for
// what is one level further down.
var linked = new OrderedDictionary<int, string>();
if (mytype.Fields.Contains(29) && m[29] != 0) linked[m[29]] = "Hold";
if (mytype.Fields.Contains(30) && m[30] != 0)
	linked[m[30]] = type is "standing strike" or "combo follow-up" ? "Next hit" : "Parry";
// Linked records are written before this one, so the report lists them first. If m[29] equals
// m[30], the record is kept once under the later folder name.
foreach (var (hold, into) in linked)
	Export(game, cat, hold, Path.Combine(folder, into), endings, report);
// The linked folder names become the record names in move.json, so "second stage" and "parry"
// point at sibling folders.
var j = MoveJson(game, cat, record, linked);

var roles = new JsonObject();
var allroles = RolesOf(cat, record);
for (int i = 0; i < allroles.Count; i++)
{
	var (role, carried) = allroles[i];
	var cset = carried.ToHashSet();
	// Clips are consecutive from m[28], one per role, in RolesOf order. Reordering the roles would
	// pair each role with the wrong clip.
	int clip = m[28] + i;
	string file = FileName(role);

	File.WriteAllBytes(Path.Combine(folder, $"{file}.bin"), game.ClipBytes(clip));
	var (js, play) = Settings(game, clip, cset, role, endings);

	if (cset.Contains(14))
	{
		if (type == "intro")
		{
			var corners = new JsonObject();
			for (int k = 0; k < 4; k++)
				corners[Spec.Corners[k]] = CameraKeys(game, play[14] + Spec.CornerOffset[k]);
			js["camera"] = corners;
		}
		else
			js["camera"] = CameraKeys(game, play[14]);
	}
	if (cset.Contains(15) && play[15] != 0)
	{
		// A play[15] of 0 means no eye track, so the track index is play[15] - 1. For example, 3
		// reads track 2.
		File.WriteAllBytes(Path.Combine(folder, $"{file} eyes.bin"), game.EyeTrack(play[15] - 1));
		js["eyes"] = $"{file} eyes.bin";
	}
	// Indented by two.
	PyJson.WriteFile(Path.Combine(folder, $"{file}.json"), js, 2);
	roles[role] = $"{file}.bin";
}
j["animations"] = roles;
PyJson.WriteFile(Path.Combine(folder, "move.json"), j, 2);
report?.Add((record, type, folder));
}

/// <summary>
/// Names every record by its number, for a move not being exported with the files of the
/// records it links to.
/// </summary>
sealed class RecordNames : IReadOnlyDictionary<int, string>
{
	public string this[int key] => $"record {key}";
	public IEnumerable<int> Keys => [];
	public IEnumerable<string> Values => [];
	public int Count => 0;
	public bool ContainsKey(int key) => true;
	public bool TryGetValue(int key, out string value) { value = this[key]; return true; }
	public IEnumerator<KeyValuePair<int, string>> GetEnumerator() => Enumerable.Empty<KeyValuePair<int, string>>().GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
}
/// <summary>
/// One role of an Export/Import pair: the clip, its settings, its sounds, the camera, and the
/// gaze track.
/// </summary>
public sealed record PackedRole(string Role, byte[] Data, int[] Play, List<SoundEvent> Sounds, JsonNode Camera, byte[] Eyes);
