/*
 * Turns a move's JSON into the row sections of an editing panel. Move builds the move-level
 * sections, Animation builds one role's animation settings, and Camera and Sounds build its camera
 * keys and sound list. Each row reads its current value when it is built and writes back through
 * closures. Typed values go through the _edit callback along with the row. Adds, removes, presets
 * and to-playhead commands go through _change. Frame fields get pick lists from FramePicks, which
 * draws on Usual, MomentsOf and the playhead. When Stats is set, numeric fields become preset rows
 * listing the value combinations that the game's moves of the same kind use. Indices captured by
 * row closures refer to positions at build time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>Builds the Fields panel's sections for a move, its animations, their cameras
/// and their sounds: a typed control per key the file carries, with the values the
/// original game's moves use offered first.</summary>
public sealed class FieldBuilder
{
    /// <summary>
    /// Called with the row being edited and the write into the JSON. Every per-row Set closure
    /// routes its write through it.
    /// </summary>
    private readonly Action<object, Action> _edit;
    /// <summary>
    /// Wraps changes that have no single row behind them: adding and removing list entries,
    /// applying a preset, switching what THEN goes into, and the to-playhead commands.
    /// </summary>
    private readonly Action<Action> _change;
    /// <summary>
    /// The ending words that EndingItems sorts under its headings.
    /// </summary>
    private readonly IReadOnlyList<string> _endings;
    /// <summary>
    /// Read at the moment a pick list is assembled or a command runs, so later playhead moves are
    /// reflected. The Sounds add caption is the exception: it reads it once at build time.
    /// </summary>
    private readonly Func<int> _playhead;
    /// <summary>
    /// Moves the player to a frame. Used by the GoTo command of frame rows.
    /// </summary>
    private readonly Action<int> _seek;
    /// <summary>
    /// When true, Move and Animation append sections listing the fields the game ignores for this
    /// type or role. Loop also becomes an editable switch instead of read-only text.
    /// </summary>
    private readonly bool _showUnused;

    /// <summary>
    /// Gives the current camera frame. A key within half a frame of it is flagged AtPlayhead.
    /// </summary>
    public Func<double>? CameraNow { get; init; }
    /// <summary>
    /// When null, camera rows get no GoTo action.
    /// </summary>
    public Action<double>? CameraGo { get; init; }
    /// <summary>
    /// Frames whose camera number editors are open, updated by each row's Opened callback. Because
    /// it is kept here, the open state survives a rebuild. When it is null, every key starts open.
    /// </summary>
    public HashSet<double>? CameraOpen { get; init; }
    /// <summary>
    /// Text of the HEARD AS row. Left empty, that row is skipped.
    /// </summary>
    public string HeardAs { get; init; } = "";

    public FieldBuilder(Action<object, Action> edit, Action<Action> change,
        IReadOnlyList<string> endings, Func<int> playhead, Action<int> seek, bool showUnused)
    {
        (_edit, _change, _endings, _playhead, _seek, _showUnused) =
            (edit, change, endings, playhead, seek, showUnused);
    }

    /// <summary>
    /// The largest unsigned value that fits in the bit width Game.MoveBits gives the field. For
    /// example, a width of 5 gives (1 &lt;&lt; 5) − 1 = 31. The result serves as the Max of that
    /// field's number row.
    /// </summary>
    static long MaxMove(int field) => (1L << Game.MoveBits[field]) - 1;

    /// <summary>
    /// A JSON string comes back unquoted and null becomes "". Any other node (number, bool, array,
    /// object) is rendered by PyJson.Dumps, so numbers and words can share one text field.
    /// </summary>
    internal static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s)
        ? s : n == null ? "" : PyJson.Dumps(n);
    /// <summary>
    /// Prefers an exact integer. Otherwise a number is truncated toward zero by the cast, so 2.9
    /// gives 2 and −2.9 gives −2. Text, null and anything non-numeric give 0.
    /// </summary>
    internal static long Num(JsonNode? n) => PyJson.TryInt(n, out var i) ? i
        : (PyJson.TryNumber(n, out var d) ? (long)d : 0);

    /// <summary>
    /// Upper-cases only the first character, using invariant rules. An empty string is returned as
    /// is.
    /// </summary>
    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// The row is declared as null first so that its own Set lambda can hand the row to _edit. By
    /// the time Set can run, r has been assigned.
    /// </summary>
    private NumberRow Number(JsonObject o, string key, string label, long min, long max, string hint = "")
    {
        NumberRow r = null!;
        r = new NumberRow
        {
            Label = label,
            Hint = hint,
            Min = min,
            Max = max,
            Set = v => _edit(r, () => o[key] = v),
        };
        // A missing or non-numeric stored value shows as 0. The value is loaded after the
        // initializer and before Ready(), as the other builders here do.
        r.Text = Num(o[key]).ToString();
        r.Ready();
        return r;
    }

    private ChoiceRow Choice(JsonObject o, string key, string label, IReadOnlyList<string> choices, string hint = "")
    {
        // The current value is added to the list when the file has one that the known choices
        // lack, so the dropdown can still show it. For example, choices [a, b] with "c" in the
        // file become [a, b, c]. An empty value is not added.
        string cur = Str(o[key]);
        IReadOnlyList<string> all = !choices.Contains(cur) && cur.Length != 0
            ? choices.Append(cur).ToList()
            : choices;
        ChoiceRow r = null!;
        r = new ChoiceRow
        {
            Label = label,
            Hint = hint,
            Choices = all,
            Set = v => _edit(r, () => o[key] = v),
        };
        r.Value = cur;
        r.Ready();
        return r;
    }

    private SwitchRow Switch(JsonObject o, string key, string label, string hint = "")
    {
        SwitchRow r = null!;
        r = new SwitchRow
        {
            Label = label,
            Hint = hint,
            Set = v => _edit(r, () => o[key] = v),
        };
        // Only a JSON boolean true turns the switch on. A string "true", a number or a missing key
        // all read as off.
        r.Value = o[key] is JsonValue b && b.TryGetValue<bool>(out bool on) && on;
        r.Ready();
        return r;
    }

    private FrameRow Frame(PartDoc part, RoleDoc role, string key, string label,
        IReadOnlyList<string> words, int lastFrame, string hint = "")
    {
        var o = role.Settings;
        // Sharing applies only to "pushed together until", and only when more than one role of the
        // part carries it. Then writes go to each of those roles. With two roles holding it,
        // entering 40 writes 40 to both.
        bool shared = key == "pushed together until" && part.Roles.Count(x => x.Settings.ContainsKey(key)) > 1;
        FrameRow r = null!;
        r = new FrameRow
        {
            Label = label,
            Hint = shared ? hint + " One value for both animations, as in every game move." : hint,
            Words = words,
            Picks = _ => FramePicks(part, role, key, words),
            Describe = Describe(part, role, key),
            Set = v => _edit(r, () =>
            {
                if (!shared)
                {
                    o[key] = v;
                    return;
                }
                foreach (var other in part.Roles.Where(x => x.Settings.ContainsKey(key)))
                    other.Settings[key] = v.DeepClone();
            }),
            ToPlayhead = new RelayCommand(() => _change(() =>
            {
                // The playhead is read once so every shared role receives the same frame, even if
                // the playhead moves during the loop.
                int now = _playhead();
                if (!shared)
                {
                    o[key] = now;
                    return;
                }
                foreach (var other in part.Roles.Where(x => x.Settings.ContainsKey(key)))
                    other.Settings[key] = now;
            })),
            GoTo = new RelayCommand(() =>
            {
                // A whole number seeks to that frame and the word "end" seeks to lastFrame. Any
                // other text leaves the player where it is.
                string text = Str(o[key]);
                if (long.TryParse(text, out long frame))
                    _seek((int)frame);
                else if (text == "end")
                    _seek(lastFrame);
            }),
        };
        r.Text = Str(o[key]);
        // Describe runs once here on the loaded text, so the note is filled before the user types
        // anything.
        r.Note = r.Describe?.Invoke(r.Text) ?? "";
        r.Ready();
        return r;
    }

    private SpanRow Span(PartDoc part, RoleDoc role, string key, string label,
        IReadOnlyList<string> modes, IReadOnlyList<string> endWords, string hint = "")
    {
        // A span is stored either as an object with "from" and "to", which shows as the "from …
        // to" mode, or as a bare word that is itself the mode.
        var o = role.Settings;
        SpanRow r = null!;
        r = new SpanRow
        {
            Label = label,
            Hint = hint,
            Modes = modes,
            EndWords = endWords,
            Set = v => _edit(r, () => o[key] = v),
            Picks = which => FramePicks(part, role, key + " " + which,
                which == "to" ? endWords : Array.Empty<string>()),
        };
        if (o[key] is JsonObject span)
        {
            r.Mode = "from … to";
            r.From = Str(span["from"]);
            r.To = Str(span["to"]);
        }
        else
        {
            // For a bare word such as "never", the From and To fields start at 0 and "end". That
            // way, switching to "from … to" begins with the whole animation.
            r.Mode = Str(o[key]);
            r.From = "0";
            r.To = "end";
        }
        r.Ready();
        return r;
    }

    static UnusedRow Unused(string label) => new() { Label = label, Value = "unused" };

    /// <summary>
    /// Sections appear in a fixed order: THE MOVE, DAMAGE, MOMENTUM AND POINTS, SET-UP, THE HIT,
    /// SWITCHES, THEN, OTHER, UNUSED. THE MOVE is always added. The others are added only when the
    /// move has their keys or they end up with rows.
    /// </summary>
    public List<FieldSection> Move(PartDoc part, bool isMain)
    {
        var j = part.Move;
        string type = part.Type;
        // moveType stays null when the type is missing from Spec.Types. The unused-fields section
        // at the end is then skipped.
        Spec.Types.TryGetValue(type, out var moveType);
        var sections = new List<FieldSection>();

        var theMove = new FieldSection { Title = "THE MOVE" };
        theMove.Rows.Add(new InfoRow { Label = "Type", Value = type });
        // Taunts draw their label and choices from the taunt kinds. Every other type uses the
        // aerial kinds.
        if (j.ContainsKey("kind"))
            theMove.Rows.Add(Choice(j, "kind", type == "taunt" ? "Taunt" : "Aerial",
                (type == "taunt" ? Spec.TauntKinds.Values : Spec.AerialKinds.Values).Distinct().ToList(),
                type == "taunt" ? "Which taunt it is." : "Where it is done from, and onto whom."));
        if (j.ContainsKey("name"))
        {
            TextRow r = null!;
            r = new TextRow
            {
                Label = "Name on screen",
                Set = v =>
                {
                    // A blank or whitespace-only name is not written. The row shows a problem
                    // message instead. An accepted name is trimmed before storing, and the message
                    // is cleared.
                    if (v.Trim().Length == 0)
                    {
                        r.Problem = "The name can't be empty.";
                        return;
                    }
                    r.Problem = "";
                    _edit(r, () => j["name"] = v.Trim());
                },
            };
            r.Value = Str(j["name"]);
            r.Ready();
            theMove.Rows.Add(r);
        }
        sections.Add(theMove);

        if (j["damage"] is JsonObject damage)
        {
            var s = new FieldSection { Title = "DAMAGE" };
            // With game statistics for this kind, hit and lasting are offered as the pairs the
            // game uses, with Custom… as a fallback. Without them they are two plain number rows.
            if (PairSet(j, damage) is { } pairs)
                s.Rows.Add(pairs);
            else
            {
                s.Rows.Add(Number(damage, "hit", "Hit", 0, MaxMove(0), "The health the hit takes away."));
                s.Rows.Add(Number(damage, "lasting", "Lasting", 0, MaxMove(3), "Lowers what the health can recover to."));
            }
            s.Rows.Add(Choice(damage, "attacks with", "Attacks with", Spec.Areas));
            s.Rows.Add(Choice(damage, "hits", "Hits", Spec.Hits));
            // The area row appears only when damage carries an "areas" object.
            if (damage["areas"] is JsonObject areas)
                s.Rows.Add(Areas(areas));
            sections.Add(s);
        }

        var momentum = new FieldSection { Title = "MOMENTUM AND POINTS" };
        // The preset row covers gained, opponent and points together, so in that case points gets
        // no separate row. The else branch shows whichever of momentum and points the file has.
        if (j["momentum"] is JsonObject gains && TripletSet(j, gains) is { } triplet)
            momentum.Rows.Add(triplet);
        else
        {
            if (j["momentum"] is JsonObject m)
            {
                momentum.Rows.Add(Number(m, "gained", "Momentum gained", 0, MaxMove(1)));
                momentum.Rows.Add(Number(m, "opponent", "Opponent's momentum", -32, 31, "Below 0 takes momentum from the opponent."));
            }
            if (j.ContainsKey("points"))
                momentum.Rows.Add(Number(j, "points", "Points", 0, MaxMove(26), "× 100 for the score (at least 250)."));
        }
        // Moves with neither momentum nor points get no section at all.
        if (momentum.Rows.Count > 0)
            sections.Add(momentum);

        var setUp = new FieldSection { Title = "SET-UP" };
        if (j["reversal"] is JsonObject reversal)
        {
            // The hint reports how many of the game's moves of this kind have the switch on. It is
            // empty when there are no statistics.
            setUp.Rows.Add(Switch(reversal, "can be reversed", "Can be reversed", SwitchShare(j, "can be reversed")));
            if (reversal.ContainsKey("set"))
                setUp.Rows.Add(Pick(reversal, "set", "Reversal", ReversalSets,
                    "What the reversal does to the attacker (the original four sets).", true));
        }
        if (j.ContainsKey("Blazin' KO"))
            setUp.Rows.Add(Switch(j, "Blazin' KO", "Blazin' KO"));
        if (j.ContainsKey("on the apron"))
            setUp.Rows.Add(Choice(j, "on the apron", "On the apron", Spec.RopesApron.Values.Distinct().ToList()));
        if (j["position"] is JsonObject position)
        {
            // Each GroundPosition value is a pair. The first items supply the "at" choices and the
            // second items the opponent's choices, with duplicates removed.
            setUp.Rows.Add(Choice(position, "at", "Position: at",
                Spec.GroundPosition.Values.Select(p => p.Item1).Distinct().ToList()));
            setUp.Rows.Add(Choice(position, "opponent", "Position: the opponent",
                Spec.GroundPosition.Values.Select(p => p.Item2).Distinct().ToList()));
        }
        if (j.ContainsKey("from"))
            setUp.Rows.Add(Choice(j, "from", "From", Spec.GroundStrikeFrom.Values.Distinct().ToList()));
        if (j.ContainsKey("lead-in"))
            setUp.Rows.Add(Choice(j, "lead-in", "Lead-in", new[] { "standing", "onto the top turnbuckle" }));
        if (setUp.Rows.Count > 0)
            sections.Add(setUp);

        var hit = new FieldSection { Title = "THE HIT" };
        // One row per array element. Each row captures its own index in at, so it writes back into
        // the same slot.
        if (j["contact points"] is JsonArray cp)
            for (int x = 0; x < cp.Count; x++)
            {
                int at = x;
                // For aerial moves, the first body point is dropped from the choices.
                IReadOnlyList<string> points = type == "aerial" ? Spec.BodyPoints.Skip(1).ToList() : Spec.BodyPoints;
                ChoiceRow r = null!;
                r = new ChoiceRow
                {
                    Label = $"Contact point {x + 1}",
                    Choices = points,
                    Set = v => _edit(r, () => cp[at] = v),
                };
                r.Value = Str(cp[x]);
                r.Ready();
                hit.Rows.Add(r);
            }
        if (j.ContainsKey("aims at"))
            hit.Rows.Add(Choice(j, "aims at", "Aims at", Spec.BodyPoints.Take(20).ToList(),
                "The opponent's body point the jump aims at."));
        if (j.ContainsKey("reach"))
            hit.Rows.Add(ValueSet(j, j, "reach", "Reach", MaxMove(25),
                "How far the dive can reach (× 0.7 × the wrestler's reach)."));
        if (j.ContainsKey("miss costs"))
            hit.Rows.Add(ValueSet(j, j, "miss costs", "A miss costs", MaxMove(19),
                "Momentum lost on a miss (only when the dive's animation ends lying)."));
        if (j.ContainsKey("reaction"))
            hit.Rows.Add(Choice(j, "reaction", "Reaction", Spec.Reactions));
        if (j.ContainsKey("running reaction"))
            hit.Rows.Add(Pick(j, "running reaction", "Running reaction", RunningReactionItems,
                "How the receiver is knocked down from the front."));
        if (j.ContainsKey("combo window"))
        {
            // The hint is worked out from the first role's length. With a last frame of 60 and a
            // window of 15, the window opens at 45. Math.Max keeps the opening frame at 0 when the
            // window is longer than the clip. With no roles, last is 0.
            int last = part.Roles.Count > 0 ? LastOf(part.Roles[0]) : 0;
            long window = Num(j["combo window"]);
            hit.Rows.Add(Number(j, "combo window", "Combo window", 0, MaxMove(23), window == 0
                ? "The last N frames when the next hit can be pressed; 0 = the string ends here."
                : $"The last {window} frames: opens at frame {Math.Max(0L, last - window)} of {last}. Original standing strikes mostly 15."));
        }
        // The next hit is shown read-only. It is changed by picking the linked part, as the hint
        // says.
        if (j.ContainsKey("next hit"))
            hit.Rows.Add(new InfoRow
            {
                Label = "Next hit",
                Value = Str(j["next hit"]),
                Hint = Str(j["next hit"]) == "none" ? "" : "A linked part: pick it at the top of the panel.",
            });
        if (j.ContainsKey("parry"))
        {
            string parry = Str(j["parry"]);
            // Only parries whose text starts with "shared" are editable, as a choice of the two
            // shared kinds. Any other value names its own parry pair and is shown read-only.
            if (parry.StartsWith("shared", StringComparison.Ordinal))
                hit.Rows.Add(Choice(j, "parry", "Parry", new[] { "shared, by limb", "shared, running hit" },
                    "The original parry animations."));
            else
                hit.Rows.Add(new InfoRow { Label = "Parry", Value = parry, Hint = "Its own parry pair: pick it at the top of the panel." });
        }
        if (hit.Rows.Count > 0)
            sections.Add(hit);

        if (j["switches"] is JsonObject switches)
        {
            var s = new FieldSection { Title = "SWITCHES" };
            // One switch row per key in file order, labelled with the key's name capitalised, and
            // hinted with how often the game's moves of this kind have it on.
            foreach (var (name, _) in switches.ToList())
                s.Rows.Add(Switch(switches, name, Cap(name), SwitchShare(j, name)));
            sections.Add(s);
        }

        if (j.ContainsKey("then"))
        {
            var then = new FieldSection { Title = "THEN" };
            // A THEN object naming a second stage is a linked part, so it is shown read-only.
            // Anything else gets the nothing-or-chain choice.
            if (j["then"] is JsonObject stage && stage["second stage"] != null)
                then.Rows.Add(new InfoRow
                {
                    Label = "Goes on into",
                    Value = "its second stage (" + Str(stage["second stage"]) + ")",
                    Hint = "A linked part: pick it at the top of the panel.",
                });
            else
            {
                bool chain = j["then"] is JsonObject c && c["chain into slot"] != null;
                var goes = new ChoiceRow
                {
                    Label = "Goes on into",
                    Choices = new[] { "nothing", "a chain into a slot" },
                    Set = v => _change(() =>
                    {
                        // Choosing a chain always writes a fresh object with slot 1, replacing
                        // whatever THEN held. This goes through _change because the section's
                        // shape changes, not just a value.
                        if (v == "nothing")
                            j["then"] = "nothing";
                        else
                            j["then"] = new JsonObject { ["chain into slot"] = 1 };
                    }),
                };
                goes.Value = chain ? "a chain into a slot" : "nothing";
                goes.Ready();
                then.Rows.Add(goes);
                // The slot picker appears only once THEN already holds a chain object, so its
                // AsObject() cannot fail here.
                if (chain)
                    then.Rows.Add(Pick(j["then"]!.AsObject(), "chain into slot", "The slot", SlotItems.Value,
                        "The wrestler's own move in that slot plays next.", true));
            }
            sections.Add(then);
        }

        // Keys not in this set are listed under OTHER as read-only text. A key given its own
        // editable row above must be added here, or it will show twice. "animations" is included
        // so it never appears in OTHER.
        var known = new HashSet<string>
        {
            "type", "kind", "name", "damage", "momentum", "points", "reversal", "Blazin' KO", "on the apron",
            "position", "from", "lead-in", "contact points", "aims at", "reach", "miss costs", "reaction",
            "running reaction", "combo window", "next hit", "parry", "switches", "then", "animations",
        };
        var rest = j.Where(kv => !known.Contains(kv.Key)).ToList();
        if (rest.Count > 0)
        {
            var s = new FieldSection { Title = "OTHER (AS WRITTEN)" };
            foreach (var (key, value) in rest)
                s.Rows.Add(new InfoRow { Label = key, Value = Str(value) });
            sections.Add(s);
        }

        // Lists each MoveFieldLabels entry whose field number is absent from the type's Fields, as
        // a greyed-out row.
        if (_showUnused && moveType != null)
        {
            var s = new FieldSection { Title = "UNUSED BY THIS TYPE", Note = "The game doesn't read these for this type of move." };
            foreach (var (field, label) in MoveFieldLabels)
                if (!moveType.Fields.Contains(field))
                    s.Rows.Add(Unused(label));
            if (s.Rows.Count > 0)
                sections.Add(s);
        }
        return sections;
    }

    public List<FieldSection> Animation(PartDoc part, RoleDoc role, int lastFrame)
    {
        var s = role.Settings;
        var sections = new List<FieldSection>();

        var plays = new FieldSection { Title = "HOW IT PLAYS" };
        if (s.ContainsKey("speed"))
        {
            // The hint changes when more than one role carries a speed. Both the preset and the
            // custom row write the new value to every role that carries the key.
            bool shared = part.Roles.Count(x => x.Settings.ContainsKey("speed")) > 1;
            var items = new List<ChoiceItem>
            {
                new("100", "100: as made"),
                new("110", "110: a little faster (original weak grapples, whip catches)"),
                new("120", "120: original walking and hold clips"),
                new("50", "50: for a 30 frames-a-second source"),
                new("custom", "Custom…"),
            };
            var speed = new SetRow
            {
                Label = "Speed",
                Items = items,
                Hint = shared
                    ? "Every animation of the move shares it, as in each of the original pairs."
                    : "Original moves use 100 or 110.",
                Apply = v => _change(() =>
                {
                    foreach (var d in part.Roles.Where(x => x.Settings.ContainsKey("speed")))
                        d.Settings["speed"] = long.Parse(v);
                }),
            };
            NumberRow custom = null!;
            custom = new NumberRow
            {
                Label = "Speed",
                Min = 1,
                Max = 255,
                Hint = "1 to 255 (100 = as made).",
                Set = v => _edit(custom, () =>
                {
                    foreach (var d in part.Roles.Where(x => x.Settings.ContainsKey("speed")))
                        d.Settings["speed"] = v;
                }),
            };
            custom.Text = Num(s["speed"]).ToString();
            custom.Ready();
            speed.CustomRows.Add(custom);
            // The preset is matched by its number text. Any other speed, such as 90, selects the
            // last item, Custom….
            speed.Selected = items.FirstOrDefault(i => i.Value == Num(s["speed"]).ToString()) ?? items[^1];
            speed.Ready();
            plays.Rows.Add(speed);
        }
        if (s.ContainsKey("loop"))
        {
            // Without Show unused, looping is described read-only from the stored boolean. A
            // missing or non-boolean value reads as "no".
            bool loops = s["loop"] is JsonValue lv && lv.TryGetValue<bool>(out bool on) && on;
            if (_showUnused)
                plays.Rows.Add(Switch(s, "loop", "Loop", "Set by the role: only a hold's loop animations loop, as in every game move."));
            else
                plays.Rows.Add(new InfoRow
                {
                    Label = "Loops",
                    Value = loops ? "yes: this is the hold's loop" : "no: plays once and holds its last frame",
                    Hint = "Set by the role, as in every game move (Show unused to change it).",
                });
        }
        plays.Rows.Add(new InfoRow { Label = "Length", Value = $"{lastFrame} frames" });
        sections.Add(plays);

        var moments = new FieldSection { Title = "THE MOMENTS (CLIP FRAMES)" };
        if (s.ContainsKey("hit window"))
            moments.Rows.Add(Span(part, role, "hit window", "Hit window", new[] { "never", "from … to" },
                new[] { "end" }, "When the hit can connect."));
        if (s.ContainsKey("catch window"))
            moments.Rows.Add(Span(part, role, "catch window", "Catch window", new[] { "never", "from … to" },
                new[] { "end" }, "When the runner can be caught."));
        // One frame row for each single-frame key this animation carries, in Spec.SingleKeys
        // order, with its word choices de-duplicated and its hint from MomentHints.
        foreach (var single in Spec.SingleKeys)
            if (s.ContainsKey(single.Key))
                moments.Rows.Add(Frame(part, role, single.Key, Cap(single.Key),
                    single.Words.Values.Distinct().ToList(), lastFrame, MomentHints.GetValueOrDefault(single.Key, "")));
        if (moments.Rows.Count > 0)
            sections.Add(moments);

        // "Can't be grabbed" also offers "whole animation" as a mode, besides "never" and "from …
        // to".
        if (s.ContainsKey("can't be grabbed"))
            sections.Add(new FieldSection { Title = "CAN'T BE GRABBED" }.With(Span(part, role, "can't be grabbed",
                "Can't be grabbed", new[] { "never", "whole animation", "from … to" }, new[] { "end" },
                "The purple bar on the timeline.")));

        var ends = new FieldSection { Title = "WHERE IT ENDS" };
        if (s.ContainsKey("leaves them"))
            ends.Rows.Add(Choice(s, "leaves them", "Leaves them", Spec.Leaves));
        if (s.ContainsKey("ending"))
            ends.Rows.Add(Pick(s, "ending", "Ending", EndingItems(),
                "How the wrestler is left: the pose blended in after, then what the game does next (Before and after shows it)."));
        if (ends.Rows.Count > 0)
            sections.Add(ends);

        var windows = s["windows"] as JsonArray;
        var win = new FieldSection
        {
            Title = $"WINDOWS · {windows?.Count ?? 0}",
            AddText = DamageFrame(part, role) is { } dmg && dmg.Owner == role
                ? $"+ Add ring shakes at the damage frame ({Math.Max(0, dmg.Frame - 2)} to {dmg.Frame})"
                : "+ Add a window at the playhead",
            Add = new RelayCommand(() => _change(() =>
            {
                // The windows array is created on the first add, since a file may carry none.
                if (s["windows"] is not JsonArray list)
                    s["windows"] = list = new JsonArray();
                // The damage frame is looked up again at click time, so an edit made after the
                // section was built is taken into account.
                if (DamageFrame(part, role) is { } shake && shake.Owner == role)
                {
                    list.Add(new JsonObject
                    {
                        ["from"] = Math.Max(0, shake.Frame - 2),
                        ["to"] = shake.Frame,
                        ["what"] = "ring shakes",
                    });
                    return;
                }
                // The window starts at the playhead and lasts 2 more frames, but never runs past
                // lastFrame. With the playhead at 58 and lastFrame 59, it covers 58 to 59.
                int from = _playhead();
                list.Add(new JsonObject
                {
                    ["from"] = from,
                    ["to"] = Math.Min(lastFrame, from + 2),
                    ["what"] = "ring shakes",
                });
            })),
            Note = "Ropes (which ones, by hand or foot), ring shakes, screen shake or an extra hit; the game plays up to four.",
        };
        if (windows != null)
            for (int y = 0; y < windows.Count; y++)
            {
                int at = y;
                var w = windows[y]!.AsObject();
                WindowRow r = null!;
                r = new WindowRow
                {
                    Label = $"Window {y + 1}",
                    Whats = Spec.WindowWhat.Values.ToList(),
                    Picks = which => FramePicks(part, role, "window " + which,
                        which == "to" ? Spec.WindowFrameWords.Values.Distinct().ToList() : new List<string>()),
                    Set = v => _edit(r, () => windows[at] = v),
                    Remove = new RelayCommand(() => _change(() =>
                    {
                        // Removing the last window drops the key itself, so the file does not keep
                        // an empty array.
                        windows.RemoveAt(at);
                        if (windows.Count == 0)
                            s.Remove("windows");
                    })),
                };
                r.From = Str(w["from"]);
                r.To = Str(w["to"]);
                r.SplitWhat(Str(w["what"]));
                r.What = Str(w["what"]);
                r.Ready();
                win.Rows.Add(r);
            }
        sections.Add(win);

        // The eye track is read-only. It comes with the source animation, as the hint says.
        if (s.ContainsKey("eyes"))
            sections.Add(new FieldSection { Title = "EYES" }.With(new InfoRow
            {
                Label = "Eye track",
                Value = Str(s["eyes"]),
                Hint = "Comes with the animation it was made from.",
            }));

        // Keys with their own rows, plus every single-frame key from Spec, are excluded from
        // OTHER. "sounds" and "camera" are included because they have their own panels.
        var known = new HashSet<string>
        {
            "speed", "loop", "hit window", "catch window", "can't be grabbed", "leaves them", "ending",
            "windows", "sounds", "camera", "eyes",
        };
        foreach (var single in Spec.SingleKeys)
            known.Add(single.Key);
        var rest = s.Where(kv => !known.Contains(kv.Key)).ToList();
        if (rest.Count > 0)
        {
            var other = new FieldSection { Title = "OTHER (AS WRITTEN)" };
            foreach (var (key, value) in rest)
                other.Rows.Add(new InfoRow { Label = key, Value = Str(value) });
            sections.Add(other);
        }

        // The role's spec entry is found by matching role names. Each PlayFieldLabels field that
        // the role does not carry is listed as unused.
        if (_showUnused && Spec.Types.TryGetValue(part.Type, out var moveType)
            && moveType.Roles.FirstOrDefault(x => x.Role == role.Role) is { } moveRole)
        {
            var unused = new FieldSection { Title = "UNUSED BY THIS ANIMATION", Note = "The game doesn't read these for this animation." };
            foreach (var (field, label) in PlayFieldLabels)
                if (!moveRole.Carried.Contains(field))
                    unused.Rows.Add(Unused(label));
            if (unused.Rows.Count > 0)
                sections.Add(unused);
        }
        return sections;
    }

    public List<FieldSection> Camera(JsonObject s, string? corner)
    {
        // Makes sure the camera container exists before listing it. With a corner, that is an
        // object with an array under that corner; an existing non-object camera value is replaced
        // by such an object. Without a corner, it is a plain array.
        if (corner != null)
        {
            if (s["camera"] is not JsonObject cam)
                s["camera"] = cam = new JsonObject();
            if (cam[corner] is not JsonArray)
                cam[corner] = new JsonArray();
        }
        else if (s["camera"] is not JsonArray)
            s["camera"] = new JsonArray();
        return Cameras(s, corner).ToList();
    }

    private IEnumerable<FieldSection> Cameras(JsonObject s, string? only = null)
    {
        // An object yields one list per corner, narrowed to the requested corner when one is
        // given. An array is a single list named "the camera". Any other value yields no sections.
        // A corner whose value is not an array shows as an empty list, without being stored.
        IEnumerable<(string Name, JsonArray Keys)> lists = s["camera"] switch
        {
            JsonObject corners => corners.Where(kv => only == null || kv.Key == only)
                .Select(kv => (kv.Key, kv.Value as JsonArray ?? new JsonArray())).ToList(),
            JsonArray one => new[] { ("the camera", one) },
            _ => Array.Empty<(string, JsonArray)>(),
        };
        foreach (var (name, keys) in lists)
        {
            var section = new FieldSection
            {
                Title = $"CAMERA · {name.ToUpperInvariant()} · {keys.Count} KEYS",
                Note = "Numbers: the eye and what it looks at as x, y, z (y up, the ring's mat at 10.5); roll and zoom (field of view) in degrees.",
            };
            for (int n = 0; n < keys.Count; n++)
            {
                int at = n;
                var k = keys[n]!.AsObject();
                // A key with no numeric frame is treated as frame 0.
                double frame = PyJson.TryNumber(k["frame"], out double f) ? f : 0;
                double[] eye = Triple(k["eye"]), looks = Triple(k["looks at"]);
                // The straight-line distance from the eye to the point it looks at. An eye at (0,
                // 10, 30) looking at (0, 10, 0) is 30 away.
                double away = Math.Sqrt(Math.Pow(eye[0] - looks[0], 2) + Math.Pow(eye[1] - looks[1], 2)
                    + Math.Pow(eye[2] - looks[2], 2));
                // A key at most one frame after the previous one counts as a cut. Frames 40 and 41
                // make the second key "a cut". The small margin above 1 allows for floating-point
                // frames.
                bool cut = n > 0 && PyJson.TryNumber(keys[n - 1]?["frame"], out double prev) && frame - prev <= 1.0001;
                // Without a stored field of view, the summary shows 40°.
                double zoom = PyJson.TryNumber(k["field of view"], out double fov) ? fov : 40;
                // Rolls smaller than half a degree are left out of the summary.
                string roll = PyJson.TryNumber(k["roll"], out double rolled) && Math.Abs(rolled) >= 0.5
                    ? $", roll {rolled:0}°" : "";
                CameraKeyRow r = null!;
                r = new CameraKeyRow
                {
                    Label = $"Frame {frame:0}",
                    Set = v => _edit(r, () => keys[at] = v),
                    Remove = new RelayCommand(() => _change(() => keys.RemoveAt(at))),
                    About = (cut ? "a cut · " : "") + $"{away:0} away, zoom {zoom:0}°" + roll,
                    AtPlayhead = CameraNow != null && Math.Abs(CameraNow() - frame) < 0.5,
                    GoTo = CameraGo != null ? () => CameraGo(frame) : null,
                    Opened = open =>
                    {
                        if (open)
                            CameraOpen?.Add(frame);
                        else
                            CameraOpen?.Remove(frame);
                    },
                    NumbersOpen = CameraOpen?.Contains(frame) ?? true,
                };
                r.Frame = Str(k["frame"]);
                r.Eye = JoinedList(k["eye"]);
                r.LooksAt = JoinedList(k["looks at"]);
                r.Roll = Str(k["roll"]);
                r.FieldOfView = Str(k["field of view"]);
                r.Ready();
                section.Rows.Add(r);
            }
            yield return section;
        }
    }

    public List<FieldSection> Sounds(PartDoc part, RoleDoc role)
    {
        var s = role.Settings;
        var list = s["sounds"] as JsonArray;
        var sounds = new FieldSection
        {
            Title = $"SOUNDS · {list?.Count ?? 0}",
            AddText = $"+ Add a sound at the playhead ({_playhead()})",
            Add = new RelayCommand(() => _change(() => AddSound(s, _playhead(), "Hit", 1))),
            IsSoundList = true,
        };
        if (list != null)
            for (int f = 0; f < list.Count; f++)
            {
                int at = f;
                var h = list[f]!.AsObject();
                SoundRow r = null!;
                r = new SoundRow
                {
                    Label = $"Sound {f + 1}",
                    Sounds = SoundNames,
                    Picks = _ => FramePicks(part, role, "sound", Array.Empty<string>()),
                    ListenCommand = Listen == null ? null : new RelayCommand(() =>
                    {
                        // The index is re-checked on use. Rows keep the index they were built
                        // with, so the list may have shrunk since then.
                        if (at < list.Count && list[at] is JsonObject sound)
                            Listen(role, sound);
                    }),
                    Set = v => _edit(r, () => list[at] = v),
                    Remove = new RelayCommand(() => _change(() => list.RemoveAt(at))),
                    ToPlayhead = new RelayCommand(() => _change(() =>
                    {
                        if (at < list.Count && list[at] is JsonObject sound)
                            sound["frame"] = _playhead();
                    })),
                };
                r.Frame = Str(h["frame"]);
                r.Sound = Str(h["sound"]);
                // A single "value" takes priority over a "values" array. With neither, the row
                // starts with no values.
                List<long> values = h["value"] != null
                    ? [Num(h["value"])]
                    : h["values"] is JsonArray many ? many.Select(Num).ToList() : [];
                r.LoadValues(values);
                // Only a JSON boolean true sets first-time-only.
                r.FirstTimeOnly = h["first time only"] is JsonValue once && once.TryGetValue<bool>(out bool first) && first;
                r.Ready();
                sounds.Rows.Add(r);
            }

        // HEARD AS is placed before the sound list, and only when it has a row: either the HeardAs
        // text or the floor choice.
        var heard = new FieldSection { Title = "HEARD AS" };
        if (HeardAs.Length > 0)
            heard.Rows.Add(HeardAsOne
                ? new InfoRow { Label = "Wrestler", Value = HeardAs, Hint = "The view's wrestler: that wrestler's own grunts and special hits." }
                : new InfoRow { Label = "Wrestlers", Value = HeardAs, Hint = "The view's two: their own grunts and special hits." });
        if (SetHeardOn != null)
        {
            var on = new ChoiceRow
            {
                Label = "Heard on",
                Choices = EditorViewModel.Floors,
                Set = SetHeardOn,
                Hint = "Footsteps and falls sound of the floor; the arena doesn't change them.",
            };
            on.Value = HeardOn;
            on.Ready();
            heard.Rows.Add(on);
        }
        return heard.Rows.Count > 0
            ? new List<FieldSection> { heard, sounds }
            : new List<FieldSection> { sounds };
    }

    /// <summary>
    /// Keeps the list ordered by frame. The entry goes before the first entry with a larger frame,
    /// so it lands after any entries already at the same frame. For frames [5, 10, 20], a new 10
    /// goes in at index 2. An entry without a frame counts as 0. The array is created if missing.
    /// </summary>
    public static void AddSound(JsonObject settings, int frame, string sound, long? value)
    {
        if (settings["sounds"] is not JsonArray list)
            settings["sounds"] = list = new JsonArray();
        int at = list.Count;
        for (int i = 0; i < list.Count; i++)
            if (Num(list[i]!["frame"]) > frame)
            {
                at = i;
                break;
            }
        var entry = new JsonObject { ["frame"] = frame, ["sound"] = sound };
        // A null value leaves the "value" key out entirely.
        if (value.HasValue)
            entry["value"] = value.Value;
        list.Insert(at, entry);
    }

    /// <summary>
    /// When null, sound rows get no listen command.
    /// </summary>
    public Action<RoleDoc, JsonObject>? Listen { get; init; }
    public bool HeardAsOne { get; init; }
    public string? HeardOn { get; init; }
    public Action<string>? SetHeardOn { get; init; }
    /// <summary>
    /// When null, every preset row falls back to plain number rows, and switch hints are empty.
    /// </summary>
    public GameStats? Stats { get; init; }
    /// <summary>
    /// Looked up by the role's BinFile. When this or its answer is missing, lengths count as 0.
    /// </summary>
    public Func<string, int>? LastFrameOf { get; init; }
    public Func<string, IReadOnlyList<PoseLine>>? PoseOf { get; init; }

    /// <summary>
    /// Invariant culture, so pick values compare equal to the number text stored in the file.
    /// </summary>
    static string I(long v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>A dropdown heading.</summary>
    static ChoiceItem H(string text) => new("", text, true);

    /// <summary>
    /// The last frame of a role's animation, or 0 when LastFrameOf is not set.
    /// </summary>
    int LastOf(RoleDoc r) => LastFrameOf?.Invoke(r.BinFile) ?? 0;

    /// <summary>The frame a JSON frame setting holds: a whole number, or "end" as the
    /// animation's last frame; anything else holds nothing.</summary>
    static int? FrameOf(JsonNode? n, int last) => PyJson.TryInt(n, out long v) ? (int)v
        : (n is JsonValue s && s.TryGetValue<string>(out var t) && t == "end" ? last : (int?)null);

    /// <summary>Every frame setting this animation carries a value for: the one-frame keys
    /// and both ends of each span.</summary>
    private IEnumerable<(string Name, string What, int Frame)> MomentsOf(RoleDoc r)
    {
        // Names are the key itself for single frames, and the span name plus " from" or " to" for
        // span ends. These are the same names FramePicks and Describe receive, so a field can
        // leave itself out. Text other than a number or "end" contributes nothing.
        var s = r.Settings;
        int last = LastOf(r);
        foreach (string key in new[] { "impact", "damage frame", "release", "takeoff", "landing",
            "pushed together until", "replay mark" })
            if (FrameOf(s[key], last) is int f)
                yield return (key, key, f);
        // Spans stored as bare words, such as "never", have no frames and are skipped.
        foreach (string span in new[] { "hit window", "catch window" })
            if (s[span] is JsonObject o)
            {
                if (FrameOf(o["from"], last) is int from)
                    yield return (span + " from", span + "'s start", from);
                if (FrameOf(o["to"], last) is int to)
                    yield return (span + " to", span + "'s end", to);
            }
    }

    /// <summary>The damage frame this role's move uses: its own, else the first other
    /// role's that carries one.</summary>
    private (RoleDoc Owner, int Frame)? DamageFrame(PartDoc part, RoleDoc role)
    {
        // The role's own damage frame is checked first, then the other roles in part order. Only
        // whole numbers count, so a damage frame stored as "end" is not found.
        foreach (var d in new[] { role }.Concat(part.Roles.Where(x => x != role)))
            if (PyJson.TryInt(d.Settings["damage frame"], out long f))
                return (d, (int)f);
        return null;
    }

    /// <summary>
    /// "end" is shown with the animation's length, for example "the end (59)". "pushed together
    /// until" reads "until the end" instead. Other words show as they are.
    /// </summary>
    static string WordText(string key, string word, int last) =>
        word == "end" ? (key == "pushed together until" ? "until the end" : $"the end ({last})") : word;

    /// <summary>The frames the original moves usually place a key at, relative to the
    /// other moments of the move.</summary>
    private IEnumerable<ChoiceItem> Usual(PartDoc part, RoleDoc role, string key, int last)
    {
        var damage = DamageFrame(part, role);
        // The label names the owning role when the damage frame comes from another animation.
        string name = damage.HasValue && damage.Value.Owner != role
            ? "the " + damage.Value.Owner.Role + "'s damage frame"
            : "the damage frame";
        int? df = damage?.Frame;

        // The Math.Max guard keeps the range valid. Math.Clamp throws when its minimum exceeds its
        // maximum.
        int Clamp(int f) => Math.Clamp(f, 0, Math.Max(0, last));
        // The value and the label use the same clamped frame. With damage frame 2, "3 before"
        // offers 0, not −1.
        ChoiceItem At(int f, string text) => new(I(Clamp(f)), $"{text} ({Clamp(f)})");
        int? SettingOf(RoleDoc r, string k) => PyJson.TryInt(r.Settings[k], out long v) ? (int)v : null;
        // The first role, in part order, holding a whole-number value for the key.
        int? AnyRole(string k) => part.Roles.Select(r => SettingOf(r, k)).FirstOrDefault(v => v.HasValue);

        switch (key)
        {
            case "damage frame":
                // Suggests 3 frames after this role's impact. An impact at 27 suggests 30.
                int? impact = SettingOf(role, "impact");
                if (impact.HasValue)
                    yield return At(impact.Value + 3, "the impact + 3");
                break;
            case "impact":
                if (df.HasValue)
                {
                    // Both the impact suggestions depend on the damage frame, which may be another
                    // role's.
                    yield return At(df.Value - 3, "3 before " + name);
                    yield return At(df.Value, "at " + name);
                }
                break;
            case "release":
                if (df.HasValue)
                    yield return At(df.Value + 30, name + " + 30");
                // Release is also offered at this role's pushed-together frame, if it has one.
                int? pushed = SettingOf(role, "pushed together until");
                if (pushed.HasValue)
                    yield return At(pushed.Value, "at pushed together until");
                break;
            case "pushed together until":
                // Unlike the other cases, the release is looked up across all roles, not just this
                // one.
                int? release = AnyRole("release");
                if (release.HasValue)
                    yield return At(release.Value, "at the release");
                if (df.HasValue)
                    yield return At(df.Value + 30, name + " + 30");
                break;
            case "replay mark":
                if (df.HasValue)
                {
                    // Damage frame 40 suggests 25 and 20.
                    yield return At(df.Value - 15, "15 before " + name);
                    yield return At(df.Value - 20, "20 before " + name);
                }
                break;
            case "takeoff":
                // Takeoff and landing are suggested 28 frames apart from each other.
                int? landing = SettingOf(role, "landing");
                if (landing.HasValue)
                    yield return At(landing.Value - 28, "the landing − 28");
                break;
            case "landing":
                int? takeoff = SettingOf(role, "takeoff");
                if (takeoff.HasValue)
                    yield return At(takeoff.Value + 28, "the takeoff + 28");
                break;
            // These keys come from the window rows' picks, which ask with "window " plus the end.
            case "window from":
                if (df.HasValue)
                    yield return At(df.Value - 2, "2 before " + name + " (ring shakes)");
                break;
            case "window to":
                if (df.HasValue)
                    yield return At(df.Value, "at " + name);
                break;
        }
    }

    /// <summary>Words first, then the numbers: the usual frames, then this animation's
    /// moments, every other animation's moments of the move, and the playhead.</summary>
    private IReadOnlyList<ChoiceItem> FramePicks(PartDoc part, RoleDoc role, string key,
        IReadOnlyList<string> words)
    {
        // Headings are items from H, with an empty value and the header flag. The sections come in
        // order: words, usual frames, this animation, each other role that has moments, then the
        // playhead.
        int last = LastOf(role);
        var list = new List<ChoiceItem>();
        if (words.Count > 0)
        {
            list.Add(H("WORDS"));
            list.AddRange(words.Select(w => new ChoiceItem(w, WordText(key, w, last))));
        }
        var usual = Usual(part, role, key, last).ToList();
        if (usual.Count > 0)
        {
            list.Add(H("USUAL IN ORIGINAL MOVES"));
            list.AddRange(usual);
        }
        list.Add(H("THIS ANIMATION"));
        // The start is always listed, even when the clip has no moments.
        list.Add(new ChoiceItem("0", "the start (0)"));
        // The field's own moment is left out. The other roles' moments below are not filtered,
        // since their names only coincide with this key.
        foreach (var m in MomentsOf(role).Where(m => m.Name != key))
            list.Add(new ChoiceItem(I(m.Frame), $"the {m.What} ({m.Frame})"));
        list.Add(new ChoiceItem(I(last), $"the last frame ({last})"));
        foreach (var other in part.Roles.Where(r => r != role))
        {
            var otherMoments = MomentsOf(other).ToList();
            if (otherMoments.Count == 0)
                continue;
            list.Add(H("THE " + other.Role.ToUpperInvariant() + "'S"));
            list.AddRange(otherMoments.Select(m => new ChoiceItem(I(m.Frame), $"the {other.Role}'s {m.What} ({m.Frame})")));
        }
        list.Add(H("NOW"));
        // The playhead is clamped to this animation's length. At frame 80 in a 59-frame clip, it
        // offers 59.
        int now = Math.Clamp(_playhead(), 0, Math.Max(0, last));
        list.Add(new ChoiceItem(I(now), $"at the playhead ({now})"));
        return list;
    }

    /// <summary>What a typed frame number matches: one of this animation's moments, another
    /// animation's, or the last frame; empty when nothing matches.</summary>
    private Func<string, string> Describe(PartDoc part, RoleDoc role, string key) => text =>
    {
        // Text that is not an invariant integer gets no note. Otherwise the first match wins: this
        // role's moments (except the field itself), then the other roles', then the last frame.
        if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int frame))
            return "";
        foreach (var m in MomentsOf(role))
            if (m.Name != key && m.Frame == frame) return $"= the {m.What}";
        foreach (var other in part.Roles.Where(r => r != role))
            foreach (var m in MomentsOf(other))
                if (m.Frame == frame) return $"= the {other.Role}'s {m.What}";
        return frame == LastOf(role) ? "= the last frame" : "";
    };

    private string KindName(JsonObject move) => GameStats.KeyOf(move);

    /// <summary>The hit and lasting pairs the game's moves of the kind use, with Custom…
    /// for any other pair; null when the kind has no game moves.</summary>
    private SetRow? PairSet(JsonObject move, JsonObject d)
    {
        var keys = Stats?.For(move);
        // Returns null without statistics, or when the kind has no recorded pairs. Move then falls
        // back to separate rows.
        if (keys?.Pairs is not { Count: > 0 }) return null;
        // Most-used pairs come first. Each item's value is the pair key's own text, which Apply
        // splits on " / ".
        var items = keys.Pairs.OrderByDescending(p => p.Value).Select(p =>
            new ChoiceItem($"{p.Key}",
                $"{p.Key}  ·  {p.Value} of {keys.Moves} game {KindName(move)} moves")).ToList();
        items.Add(new ChoiceItem("custom", "Custom…"));
        var s = new SetRow
        {
            Label = "Hit and lasting",
            Items = items,
            Hint = "The health the hit takes, and how far it lowers what the health can recover to: the game uses them in pairs.",
            Apply = v =>
            {
                var p = v.Split(" / ");
                // Both halves are written in one change, so hit and lasting cannot end up from
                // different pairs.
                _change(() => { d["hit"] = long.Parse(p[0]); d["lasting"] = long.Parse(p[1]); });
            },
        };
        s.CustomRows.Add(Number(d, "hit", "Hit", 0, MaxMove(0)));
        s.CustomRows.Add(Number(d, "lasting", "Lasting", 0, MaxMove(3)));
        // Built in the same "hit / lasting" form as the pair keys, so the current pair is found by
        // string equality. No match selects Custom….
        string cur = $"{Num(d["hit"])} / {Num(d["lasting"])}";
        s.Selected = items.FirstOrDefault(i => i.Value == cur) ?? items[^1];
        s.Ready();
        return s;
    }

    private SetRow? TripletSet(JsonObject move, JsonObject m)
    {
        var keys = Stats?.For(move);
        if (keys?.Triplets is not { Count: > 0 }) return null;
        // Points are written only when the move already carries the key. Otherwise the third
        // number of the current value is compared as 0, as in "5 / -2 / 0".
        bool hasPoints = move.ContainsKey("points");
        var items = keys.Triplets.OrderByDescending(p => p.Value).Select(p =>
            new ChoiceItem($"{p.Key}",
                $"{p.Key}  ·  {p.Value} of {keys.Moves} game {KindName(move)} moves")).ToList();
        items.Add(new ChoiceItem("custom", "Custom…"));
        var s = new SetRow
        {
            Label = "Gained · opponent · points",
            Items = items,
            Hint = "Momentum the attacker gains, the opponent's (below 0 takes some away), and points (× 100 for the score).",
            Apply = v =>
            {
                var p = v.Split(" / ");
                _change(() => { m["gained"] = long.Parse(p[0]); m["opponent"] = long.Parse(p[1]);
                    if (hasPoints) move["points"] = long.Parse(p[2]); });
            },
        };
        s.CustomRows.Add(Number(m, "gained", "Momentum gained", 0, MaxMove(1)));
        s.CustomRows.Add(Number(m, "opponent", "Opponent's momentum", -32, 31, "Below 0 takes momentum from the opponent."));
        if (hasPoints)
            s.CustomRows.Add(Number(move, "points", "Points", 0, MaxMove(26), "× 100 for the score (at least 250)."));
        string cur = $"{Num(m["gained"])} / {Num(m["opponent"])} / {(hasPoints ? Num(move["points"]) : 0)}";
        s.Selected = items.FirstOrDefault(i => i.Value == cur) ?? items[^1];
        s.Ready();
        return s;
    }

    /// <summary>A single numeric value, offered as the values the game's moves of the type
    /// use; a plain number row when there are none.</summary>
    private FieldRow ValueSet(JsonObject move, JsonObject o, string key, string label, long max, string hint)
    {
        // The plain number row is built first. It is either returned alone or kept as the Custom…
        // row.
        var def = Number(o, key, label, 0, max, hint);
        var vals = Stats?.ValuesOf(move, key) ?? Array.Empty<(long Value, int Moves)>();
        if (vals.Count == 0)
            return def;
        // Counts are shown against the total over all values. A value used by 3 moves alongside
        // another used by 1 reads "3 of 4".
        int total = vals.Sum(u => u.Moves);
        var items = vals.Select(u => new ChoiceItem(I(u.Value),
            $"{u.Value}  ·  {u.Moves} of {total} game moves of the type")).ToList();
        items.Add(new ChoiceItem("custom", "Custom…"));
        var s = new SetRow
        {
            Label = label,
            Hint = hint,
            Items = items,
            Apply = v => _change(() => o[key] = long.Parse(v)),
            CustomRows = { def },
        };
        s.Selected = items.FirstOrDefault(i => i.Value == I(Num(o[key]))) ?? items[^1];
        s.Ready();
        return s;
    }

    /// <summary>How many of the game's moves of the kind have the switch on, or "" when
    /// the kind has no game moves.</summary>
    private string SwitchShare(JsonObject move, string name)
    {
        var keys = Stats?.For(move);
        if (keys == null || keys.Moves == 0) return "";
        // A switch that none of the game's moves turn on reports 0.
        return $"On in {keys.SwitchOn.GetValueOrDefault(name)} of {keys.Moves} game {KindName(move)} moves.";
    }

    private PickRow Pick(JsonObject o, string key, string label,
        IReadOnlyList<ChoiceItem> items, string hint = "", bool number = false)
    {
        // Number pickers compare invariant integer text, so a stored 2.0 or "2" matches item "2".
        // A value missing from the items is appended, marked as the file's own.
        string cur = number ? I(Num(o[key])) : Str(o[key]);
        if (!items.Any(i => i.Value == cur))
            items = items.Append(new ChoiceItem(cur, cur + " (as the file has it)")).ToList();
        PickRow r = null!;
        r = new PickRow
        {
            Label = label,
            Hint = hint,
            Items = items,
            Set = v => _edit(r, () => o[key] = number
                ? JsonValue.Create(long.Parse(v))
                : JsonValue.Create(v)),
        };
        // Headers are skipped because their value is empty, which an empty current value would
        // otherwise match.
        r.Selected = items.FirstOrDefault(i => i.Value == cur && !i.IsHeader);
        r.Ready();
        return r;
    }

    /// <summary>The endings, grouped under headings by where the wrestler is left, with
    /// the pose of the animation named in parentheses; the rest under OTHER.</summary>
    private IReadOnlyList<ChoiceItem> EndingItems()
    {
        var words = _endings.ToList();
        var list = new List<ChoiceItem>();
        void Group(string title, Func<string, bool> pick, Func<string, string>? text = null)
        {
            var ws = words.Where(pick).ToList();
            if (ws.Count == 0) return;
            list.Add(H(title));
            foreach (var w in ws)
            {
                // The text inside the last parentheses names an animation. It gets a pose preview
                // only when it starts with a letter, so a word ending "(2)" gets none.
                int open = w.LastIndexOf('(');
                string? anim = open >= 0 && w.EndsWith(')') ? w[(open + 1)..^1] : null;
                list.Add(new ChoiceItem(w, text?.Invoke(w) ?? w, false,
                    anim is { Length: > 0 } && char.IsLetter(anim[0]) ? PoseOf?.Invoke(anim) : null));
            }
        }
        // The standing group also takes every word starting with "crouched". Three words get
        // fuller labels.
        Group("STANDING", w => w is "standing" or "standing, turned" or "groggy" or "standing (code 0)"
            || w.StartsWith("crouched", StringComparison.Ordinal), w => w switch
        {
            "standing, turned" => "crouched, then stands up turning to face the attacker (J105)",
            "standing (code 0)" => "standing (code 0: the same as standing)",
            "groggy" => "groggy (Q501)",
            _ => w,
        });
        Group("IN THE CORNER", w => w.StartsWith("slumped", StringComparison.Ordinal),
            w => w.Contains("code 22") ? "slumped in the corner (code 22: the same)" : w);
        Group("LYING FACE UP · GETS UP WITH J101 TO J104",
            w => w.StartsWith("lying face up", StringComparison.Ordinal));
        Group("LYING FACE DOWN · GETS UP WITH J201 TO J204",
            w => w.StartsWith("lying face down", StringComparison.Ordinal));
        Group("SITTING · GETS UP WITH K302",
            w => w.StartsWith("sitting", StringComparison.Ordinal));
        Group("ON ALL FOURS · GETS UP WITH K402",
            w => w.StartsWith("on all fours", StringComparison.Ordinal));
        // Words not caught by any heading above are gathered under OTHER, so every ending stays
        // pickable.
        var listed = list.Where(i => !i.IsHeader).Select(i => i.Value).ToHashSet();
        var rest = words.Where(w => !listed.Contains(w)).ToList();
        if (rest.Count > 0)
            Group("OTHER", rest.Contains);
        return list;
    }

    /// <summary>The five area values, one cell each.</summary>
    private AreasRow Areas(JsonObject areas)
    {
        // Only areas present in the file get a cell, in Spec.Areas order. Edits report the whole
        // row to _edit.
        var row = new AreasRow { Label = "Area damage", Hint = "Lowers each of the receiver's five area values (0 to 7)." };
        foreach (string area in Spec.Areas)
            if (areas.ContainsKey(area))
            {
                // A loop-local copy, so each cell's Set writes to its own area key.
                string name = area;
                var cell = new AreaCell
                {
                    Name = area == "whole body" ? "whole" : area,
                    Set = v => _edit(row, () => areas[name] = v),
                };
                cell.Value = I(Num(areas[area]));
                cell.Ready();
                row.Cells.Add(cell);
            }
        return row;
    }

    /// <summary>
    /// Pairs a field number with its label. Move lists a label as unused when its number is absent
    /// from the type's Fields.
    /// </summary>
    private static readonly (int Field, string Label)[] MoveFieldLabels =
    {
        (0, "Damage"), (1, "Momentum"), (26, "Points"), (22, "Reversal set"), (4, "Blazin' KO"),
        (7, "Contact points"), (10, "Aims at"), (25, "Reach"), (19, "A miss costs"), (11, "Reaction"),
        (18, "Running reaction"), (23, "Combo window"), (30, "Next hit or parry"), (29, "Goes on into"),
    };

    /// <summary>
    /// Compared against a role's Carried fields, not the move's, so the same number here can mean a
    /// different field than in MoveFieldLabels.
    /// </summary>
    private static readonly (int Field, string Label)[] PlayFieldLabels =
    {
        (16, "Speed"), (17, "Loop"), (0, "Hit window"), (2, "Can't be grabbed"), (4, "Pushed together until"),
        (5, "Takeoff"), (6, "Landing"), (7, "Replay mark"), (8, "Impact"), (12, "Damage frame"),
        (9, "Release"), (10, "Leaves them"), (11, "Ending"), (14, "Camera"), (15, "Eye track"),
    };

    /// <summary>
    /// Hints for the single-frame rows, looked up by key. Keys without an entry get an empty hint.
    /// </summary>
    private static readonly Dictionary<string, string> MomentHints = new()
    {
        ["pushed together until"] = "The two are kept apart (the body push) until here.",
        ["takeoff"] = "The diver leaves the ground.",
        ["landing"] = "The diver lands.",
        ["replay mark"] = "Where the replay starts (the original grapples: 14 to 20 frames before the damage frame).",
        ["impact"] = "The hit lands (the hit-stop, the camera).",
        ["release"] = "The receiver is let go.",
        ["damage frame"] = "The health comes off; a Blazin' KO is decided here.",
    };

    public static readonly IReadOnlyList<string> SoundNames = Spec.Sounds.Values.ToList();

    /// <summary>
    /// The values are number text because Pick stores the reversal set in number mode.
    /// </summary>
    public static readonly IReadOnlyList<ChoiceItem> ReversalSets =
    [
        new("0", "0: the attacker is slammed face up, or left doubled over"),
        new("1", "1: the attacker is thrown, lying face up"),
        new("2", "2: the attacker is left lying face down"),
        new("3", "3: the attacker is left doubled over"),
    ];

    /// <summary>
    /// These values are stored as text, with "none" for the first.
    /// </summary>
    public static readonly IReadOnlyList<ChoiceItem> RunningReactionItems =
    [
        new("none", "blown back and rolls (R704, the default)"),
        new("R705", "a backward roll (R705)"),
        new("R706", "flattened and sliding (R706)"),
        new("R707", "legs swept and flipped (R707)"),
        new("R708", "blown back (R708)"),
        new("R709", "the same as R707 (R709, no game move uses it)"),
    ];

    /// <summary>
    /// Built once, on first use. Slots 0 to 127 are scanned, and slots with no type are skipped.
    /// The seen count gives each slot its running position among slots of the same type: the third
    /// slot of a type passes 3 to SlotName.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ChoiceItem>> SlotItems = new(() =>
    {
        var items = new List<ChoiceItem>();
        var seen = new Dictionary<string, int>();
        for (int slot = 0; slot < 128; slot++)
            if (Spec.SlotType(slot) is { } type)
            {
                seen[type] = seen.GetValueOrDefault(type) + 1;
                items.Add(new ChoiceItem(I(slot), $"{slot}: {GameTest.SlotName(type, slot, seen[type])}"));
            }
        return items;
    });

    /// <summary>
    /// Elements are joined with ", ". Anything but an array gives "".
    /// </summary>
    internal static string JoinedList(JsonNode? n) =>
        n is JsonArray a ? string.Join(", ", a.Select(x => Str(x))) : "";

    /// <summary>
    /// Only an array of exactly three elements is read, with non-numeric elements as 0. Any other
    /// node gives (0, 0, 0).
    /// </summary>
    internal static double[] Triple(JsonNode? n) =>
        n is JsonArray a && a.Count == 3
            ? a.Select(x => PyJson.TryNumber(x, out double d) ? d : 0).ToArray()
            : new double[3];
}
