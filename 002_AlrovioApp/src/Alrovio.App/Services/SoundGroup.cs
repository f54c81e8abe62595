using System.Collections.Immutable;

namespace Alrovio.App.Services;

/// <summary>
/// What sits together as one block in the recordings menu and the HUD's side panel:
/// Spells, Intervening, Crowd noise — and Crowd noise is not one thing. It splits into
/// the bed the director swaps underneath the trial and the shouts it chooses between
/// within a moment, and two different decisions made from everything the thermometer
/// knows pick each one. A ladder of tenths would be both a lie and a guess, so the
/// division is the director's own words: calm presses around the clock, and everything
/// that runs as hostile as the hostile phase.
///
/// Two things are already playing when a run opens — The Hall, from the light overhead —
/// and they are not here. They are the thing that is always the same; only what the shell
/// has ready for noon is a question worth asking, so that is what these amendments are
/// about.
/// </summary>
public sealed record SoundGroup(
    string Name, string When, IReadOnlyList<ArenaRecording> Recordings,
    /// <summary>The section heading a picker draws above this group, when the noun the
    /// group is does not already sit above it — "CROWD NOISE" over the three shells and
    /// their shouts does, "AMENDMENTS" does not (nothing names what sits above it, so the
    /// group has to). The side panel picks this up and does not draw it, because there
    /// Amendments is the stack's own heading and drawing a noun of a doing already written
    /// would be two words for one thing.</summary>
    string? HeadingAbove = null,
    BedRecordings? Bed = null,
    /// <summary>One name for each recording, for a group whose names change from one
    /// moment to the next: phase 4's bed is three picks, and "which phase" is what tells
    /// the three of them apart. Null when the names are the files' own, which is every
    /// group that is not phased.</summary>
    IReadOnlyList<string>? Names = null,
    /// <summary>Which noun this sits under when two do: the three shells under "Crowd noise"
    /// read as what they are within one, where the plain swap-band shouts read as "Within
    /// the noise" — and a run-long bed under that would make it false. This is only what
    /// the side panel writes over a block; the picker always says which.</summary>
    bool InNoise = false);

/// <summary>
/// One recording's swap-band bed, three ways. `Calm` plays by day and by night until
/// things get dicey; `Excited` comes in after the match's gracious close, once the
/// crowd is calling for blood; and `Always`, when one exists, is the third of them —
/// the roar that is on from the moment tension builds with nothing flipping it off
/// again. Four phases of crowdness × twelve dice rolls is how a director gets a bed
/// that sounds like the same file every time.
///
/// <c>Always</c> is not a daytime bed the night gets too. The sunset file's own night
/// counterpart has its sun cut out at a fixed point, so it runs out by sunset plus the
/// ramp and is not heard at the top of the box at all — and that is fine, because the
/// evening's lift is its job from the other end, under whoops the director slackens
/// out of the night for anyway.
///
/// Neither is Foreboding's noise, which fades in by banker rounding alone; it has no
/// <see cref="CrowdMoment"/> at all. Reviver's might, one day — the rung isn't in the
/// first file's tags, and an untagged issue is one the director has stopped on the
/// spot rather than guessed at, which is the right way for it to go until someone can
/// say where it belongs.
///
/// The shouts are separate downstream of this because they are the bed's shouts and
/// the director picks among <i>whichever are live</i>, not among one
/// phase's — the split is only here so the scene knows which pile to point its
/// shout stream at, and phase 3 is where that pays off against a single one.
/// </summary>
public sealed record BedRecordings(
    ArenaRecording Calm, ArenaRecording Excited,
    IReadOnlyList<ArenaRecording> CalmShouts, IReadOnlyList<ArenaRecording> TenseShouts,
    ArenaRecording? Always = null, ArenaRecording? Tension = null, ArenaRecording? WhenLoud = null)
{

    /// <summary>Each of them once, however many phases use it — one play-head apiece is
    /// all the director is willing to hold, and giving Ill Winds Burn its own would be
    /// paying three times for one file. Where a run is can only move as far as one phase
    /// from here, so "which phase this is in" and "which of these
    /// you're hearing" stop meaning anything separate.</summary>
    public HashSet<ArenaRecording> At(CrowdMoment m)
    {
        // A set, so a recording that several of the fields share is held once.
        var set = new HashSet<ArenaRecording>();
        // Calm is in every moment but Wild.
        if (m != CrowdMoment.Wild)
            Add(Calm);
        if (m is CrowdMoment.HeatingUp or CrowdMoment.Loud)
            Add(Excited);
        // Calm takes the calm shouts and Loud takes no shouts. Every other moment, Wild included,
        // takes the tense ones.
        if (m == CrowdMoment.Calm)
            set.UnionWith(CalmShouts);
        else if (m != CrowdMoment.Loud)
            set.UnionWith(TenseShouts);

        // Always is in every moment when it exists.
        Add(Always);
        if (m != CrowdMoment.Calm)
            Add(Tension);
        if (m is CrowdMoment.HeatingUp or CrowdMoment.Loud)
            Add(WhenLoud);

        return set;

        // Skips nulls, so the optional recordings can be passed as they are.
        void Add(ArenaRecording? r)
        {
            if (r is not null)
                set.Add(r);
        }
    }

    /// <summary>Each of A/B's own sample loops and where it restarts, in the order they
    /// go. They pass each other at a one-seventh rate (~143s apart) at the top of
    /// the box, and 3200ms is what keeps each of them audibly restarting there — the
    /// same number picked with A/B in hand, not tuned after. 7500ms is Tension's
    /// because that is the whole size of what it plays: 100–600s, well outside the
    /// top-of-box clash A/B's restarts are paid to avoid, and the box can reach it at
    /// all only from the promoted sample the director is allowed to hold — the
    /// requested 900, which the director's own
    /// rates cannot bring it under.</summary>
    public IEnumerable<(ArenaRecording Rec, int ReloadMs)> SampleLoops(CrowdMoment m)
    {
        // The order is Always, Tension, WhenLoud. Each is yielded under the same condition At uses
        // to include it, so every loop here is also in At's set.
        if (Always is not null)
            yield return (Always, 3200);
        if (Tension is not null && m != CrowdMoment.Calm)
            yield return (Tension, 7500);
        // `m is HeatingUp or Loud` is a single pattern, so the null check covers both moments.
        // Loud restarts WhenLoud at 5500 ms and HeatingUp at 7500 ms.
        if (WhenLoud is not null && m is CrowdMoment.HeatingUp or CrowdMoment.Loud)
            yield return (WhenLoud, m == CrowdMoment.Loud ? 5500
                                                          : 7500);
    }
}
