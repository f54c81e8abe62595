/*
 * Runs a scripted check of the arena lighting editor against an arena that is already open,
 * printing an "ok" or "FAIL" line for each check and a total at the end. It drives edits through
 * the editor view model and through the map, height and strip controls, which are measured and
 * arranged at fixed sizes so that pixel points passed to Drag land on known values. Most sections
 * edit, check, then undo, and compare with the lights read before any edit, so each later section
 * starts from the fixture again. Sections run in order because some leave Edit open, a moment
 * picked or a set selected for the next one.
 */
using System;
using System.Linq;
using Alrovio.App.ViewModels;
using Alrovio.App.Views;
using Alrovio.Core;
using Avalonia;
using Avalonia.Controls;

namespace Alrovio.App;

/// Drives the lighting test through its models.
public static class LightEditTest
{
    /// <summary>
    /// Needs main.ArenaEditor to be set; without it, prints one FAIL and returns before any check.
    /// </summary>
    public static void Run(MainViewModel main)
    {
        int fails = 0;
        // Local function that captures fails, so the closing line can report how many checks
        // failed.
        void Ok(bool ok, string what)
        {
            System.Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
            if (!ok) fails++;
        }

        if (main.ArenaEditor is not { } ed)
        {
            System.Console.WriteLine("FAIL  no arena open");
            return;
        }
        ed.TabLightsCommand.Execute(null);
        // Selects set 0, so LightRows and Slot's default set both refer to set 0 until another set
        // is selected.
        ed.SelectLightSet(0);

        // Read before any edit; later Same checks against it confirm that Undo brought the lights
        // back.
        Services.ArenaLights lightsNow = ed.LightsNow; // the fixture's lights
        // These are lambdas rather than saved rows because an Undo makes the rows again, and a
        // saved row would go stale.
        LightRow L0() => ed.LightRows[0];
        LightRow L1() => ed.LightRows[1];
        // Reads through ed.LightsNow on each call, so it sees the current edit rather than the
        // snapshot.
        Services.ArenaLight Slot(int slot, int set = 0) => ed.LightsNow.Sets[set].Slots[slot];
        void Undo() => ed.UndoCommand.Execute(null);

        // — the fixture and the words —

        Ok(L0().Line.StartsWith("Over the ring") && L0().Line.EndsWith("changes colour, every 1.33 s"),
            $"light 1 in words: \"{L0().Line}\"");
        Ok(L1().Line.Contains("from") && L1().Line.EndsWith("steady"), $"light 2 in words: \"{L1().Line}\"");
        Ok(ed.LightRows[3].Line == "On everything · steady", $"the ambient: \"{ed.LightRows[3].Line}\"");

        // — Edit opens by the eye, and only one light at a time —
        ed.ToggleEdit(L0());
        Ok(L0().EditOpen && L0().IsPoint && L0().Changing && !L0().ThisMoment,
            "light 1's Edit open: a point light that changes, All of it");
        ed.ToggleEdit(L1());
        Ok(!L0().EditOpen && L1().EditOpen, "light 2's Edit open: light 1's closed");
        ed.ToggleEdit(L0());

        // — dragging its square moves all of it: moments hold their heights and colours —
        var map = new LightMap { Row = L0() };
        map.Measure(new Size(172, 172));
        map.Arrange(new Rect(0, 0, 172, 172));
        // Map pixels per unit: the 172 map's centre is 86 px and its edge is 62 units away. The
        // last drag, (86 + 20·step, 86 − 5·step), should therefore land the first moment at X 20,
        // Z −5.
        const double step = 86.0 / 62;
        var before = Slot(0).Keys.ToList();
        // The two drags are bracketed as one change; the test expects a single Undo to reverse
        // both.
        ed.BeginDrag();
        map.Drag(new Point(86 + 10 * step, 86 + 20 * step));
        map.Drag(new Point(86 + 20 * step, 86 - 5 * step));
        ed.EndDrag();
        var moved = Slot(0).Keys;
        // The first moment's offset; every other moment must have moved by the same dx and dz.
        float dx = moved[0].At.X - before[0].At.X, dz = moved[0].At.Z - before[0].At.Z;
        Ok(Same(moved[0].At.X, 20, 0.01) && Same(moved[0].At.Z, -5, 0.01) && moved.Zip(before).All(p =>
                Same(p.First.At.X - p.Second.At.X, dx) && Same(p.First.At.Z - p.Second.At.Z, dz) &&
                p.First.At.Y == p.Second.At.Y && p.First.Colour == p.Second.Colour),
            $"dragged from above to (20, -5): all {moved.Count} moments moved ({dx:0.##}, {dz:0.##}), heights and colours kept");

        Undo();
        Ok(Slot(0).Same(lightsNow.Sets[0].Slots[0]), "one Undo: the fire as it was");

        // — the strip ties one moment to the one head —
        ed.PickMoment(L0(), 48);
        Ok(L0().ThisMoment && L0().PickedKey == 48 &&
            Same(Services.ArenaLighting.Clock(Slot(0), ed.View.Clock.Counts), 48, 1e-6) &&
            ed.View.PlayLights is false,
            $"the strip clicked at 0.40 s: moment 48 picked, This moment, the view held there ({L0().MomentText})");

        // — one height, one going —
        var height = new LightHeight { Row = L0() };
        height.Measure(new Size(118, 172));
        height.Arrange(new Rect(0, 0, 118, 172));
        // The y pixel in the 118×172 height control that the test expects to read as height 60.
        double slotTop = 71.6;
        ed.BeginDrag();
        height.Drag(new Point(59, slotTop));
        ed.EndDrag();
        Ok(Same(Slot(0).Keys[48].At.Y, 60, 0.01) &&
            Slot(0).Keys.Where((_, i) => i != 48).Zip(lightsNow.Sets[0].Slots[0].Keys.Where((_, i) => i != 48))
                .All(p => p.First == p.Second),
            $"the height dragged to 60: moment 48 only ({Slot(0).Keys[48].At.Y:0.##}), the others as they were; {L0().HeightText}");

        Undo();
        // Clears This moment so the following reach edit applies to every moment, not just moment
        // 48.
        L0().ThisMoment = false;

        float full0 = Slot(0).Keys[0].Full;
        ed.ReachTo(L0(), full0 + 5f, 400);
        Ok(Slot(0).Keys.All(k => Same(k.Zero, 400, 0.01) && Same(k.Full, full0 + 5f, 0.01)),
            $"reach: full {full0 + 5f}, gone 400 on every moment; {L0().ReachText}");
        Undo();

        // Only Zero is checked; setting FullText first is part of the typed sequence.
        L0().FullText = "0"; L0().ZeroText = "350";
        Ok(Slot(0).Keys.All(k => Same(k.Zero, 350, 0.01)), $"Gone by typed 350: every moment ({L0().ZeroText})");
        Undo();

        // — Repeats every: the loop, and every moment's time with it —
        L0().RepeatsText = "2.00";
        Ok(Same(Slot(0).Loop, 240) && Same(Slot(0).Keys[^1].T, 240) &&
            Slot(0).Keys.Zip(lightsNow.Sets[0].Slots[0].Keys).All(p => Same(p.First.T, p.Second.T * 1.5)),
            "Repeats every 2.00 s: the loop 240, every moment's time stretched 1.5 times");
        Undo();
        Ok(Slot(0).Same(lightsNow.Sets[0].Slots[0]), "Undo: the fire's loop 160 again");

        ed.ToggleEdit(L1());
        var pole = Slot(1).Keys[0];
        // The direction's length before turning; TurnTo must change only the angles that Sky
        // reports as up and round.
        double L = Math.Sqrt(pole.At.X * pole.At.X + pole.At.Y * pole.At.Y + pole.At.Z * pole.At.Z);
        ed.TurnTo(L1(), 30, 270);
        var at = Services.LightWords.Sky(Slot(1).Keys[0].At);
        double L2 = Math.Sqrt(Slot(1).Keys[0].At.X * Slot(1).Keys[0].At.X +
            Slot(1).Keys[0].At.Y * Slot(1).Keys[0].At.Y + Slot(1).Keys[0].At.Z * Slot(1).Keys[0].At.Z);
        Ok(Same(at.Item1, 30, 0.01) && Same(at.Item2, 270, 0.01) && Same(L, L2, 1e-4) &&
            L1().Line.StartsWith("Low, from the left"),
            $"light 2 turned to 30 up, 270 round: \"{L1().Line}\", its length {L2:0.####}");

        var yaw = new LightHeight { Row = L1() }; // the arc: up to 60, still from the left
        yaw.Measure(new Size(118, 172));
        yaw.Arrange(new Rect(0, 0, 118, 172));
        // A point on an arc centred at (22, 86) with radius 72, at 60°: about (58, 23.6), which
        // should read as 60 up with the round angle left at 270.
        yaw.Drag(new Point(22 + 72 * Math.Cos(Math.PI / 3), 86 - 72 * Math.Sin(Math.PI / 3)));
        Ok(Same(Services.LightWords.Sky(Slot(1).Keys[0].At).Item1, 60, 0.05) &&
            Same(Services.LightWords.Sky(Slot(1).Keys[0].At).Item2, 270, 0.05),
            "the arc dragged to 60: up 60, still from the left");
        Undo();
        // Two Undos: one for the arc drag, one for TurnTo.
        Undo();

        // Turns the steady light into three moments over a loop of 120 counts (1.00 s) and picks
        // the middle one, index 1.
        ed.MakeChange(L1());
        Ok(Slot(1).Keys.Count == 3 && Slot(1).Loop == 120f && L1().Changing && L1().ThisMoment &&
            L1().PickedKey == 1 && L1().EditOpen,
            $"Make it change: three moments over 1.00 s, the middle one picked, Edit still open ({L1().Line})");

        // 30 counts = 0.25 s, between the moments at 0 and 1.00 s.
        ed.ScrubTo(L1(), 30);          // the play head at 0.25 s, between moments
        ed.AddMoment(L1());
        Ok(Slot(1).Keys.Count == 4 && L1().PickedKey is { } at1 &&
            Same(Slot(1).Keys[at1].T, 30, 0.01),
            "the play head at 0.25 s, + Add a moment: four, the new one picked");
        ed.RemoveMoment(L1());
        Ok(Slot(1).Keys.Count == 3 && L1().Changing, "✕ Take out: three again");
        // The second removal is expected to leave one moment, which makes the light steady again
        // at its original place.
        ed.RemoveMoment(L1());
        Ok(Slot(1).Keys.Count == 1 && !L1().Changing &&
            Slot(1).Keys[0].At == lightsNow.Sets[0].Slots[1].Keys[0].At,
            "✕ Take out again: steady, one moment, where it was");

        // Four Undos: MakeChange, AddMoment and the two removals.
        for (int i = 0; i < 4; i++) Undo();
        Ok(ed.LightsNow.Same(lightsNow), "four Undos: the lights as they were");

        // — the strip's other drags: a moment's time, and the play head's —
        ed.ToggleEdit(L0());
        var strip = new TimeStrip { Row = L0() };
        strip.Measure(new Size(362, 70));
        strip.Arrange(new Rect(0, 0, 362, 70));
        // The middle of the 362-wide strip, which the test expects to hit moment 80, about 0.67 s.
        const double stripLeft = 181;
        strip.Press(new Point(stripLeft, 30));
        strip.Drag(new Point(stripLeft, 30));
        Ok(L0().PickedKey == 80 && L0().ThisMoment, "the strip clicked at 0.67 s: moment 80 picked");
        strip.Press(new Point(stripLeft, 30));
        // Dragging from the same press point should move the play head rather than the moment. The
        // point (181 + 352) / 2 = 266.5 px is expected to read as 120 counts and to clear This
        // moment.
        strip.Drag(new Point((stripLeft + 352) / 2, 30)); // the play head a little right: 120 counts = 1.00 s
        Ok(!L0().ThisMoment && Same(Services.ArenaLighting.Clock(Slot(0), ed.View.Clock.Counts), 120, 0.01),
            "the play head dragged to 1.00 s: the view there, no moment picked");

        // — Copy: the fire's light out, to the crowd, then to a set —
        var copySets = Enumerable.Range(2, ed.LightsNow.Sets.Count - 2).ToList();

        ed.SelectLightSet(2);
        ed.ShowCopyLight(L0());
        var rows = ed.LightCopy!.Rows;
        Ok(rows.Count == ed.LightsNow.Sets.Count && !rows[2].Enabled &&
            rows.Where(r => r.Set != 2).All(r => r.Enabled) && ed.LightCopy.HasCrowd,
            $"set 2's light 1 (directional): {rows.Count} sets listed, its own dimmed, Tick the crowd sets offered");
        ed.LightCopy.TickCrowdCommand.Execute(null);
        Ok(ed.LightCopy.Count == copySets.Count - 1 && ed.LightCopy.GoText == $"Copy to {copySets.Count - 1} sets", ed.LightCopy.GoText);
        // Replaces the crowd ticks with only sets 3 and 4.
        foreach (var r in rows) r.IsTicked = r.Set is 3 or 4;
        ed.LightCopy.Copy();
        Ok(Slot(0, 3).Same(Slot(0, 2)) && Slot(0, 4).Same(Slot(0, 2)) &&
            ed.LightsNow.Sets[5].Same(lightsNow.Sets[5]) && main.Message.Contains("copied to sets 3 and 4"),
            $"Copy to 2 sets: sets 3 and 4 have it, set 5 as it was; \"{main.Message}\"");
        Undo();
        Ok(ed.LightsNow.Same(lightsNow), "one Undo: both back");

        // — the crowd probe: point lights to the crowd, and a set to a set —
        ed.SelectLightSet(0);
        ed.ShowCopyLight(L0());
        // From set 0, a point light may not go to any crowd set, but set 1 stays open to it.
        Ok(!ed.LightCopy!.HasCrowd && ed.LightCopy.Rows.Where(r => r.Set >= 2).All(r =>
                !r.Enabled && r.Line.EndsWith("the crowd: directional only")) && ed.LightCopy.Rows[1].Enabled,
            "set 0's point light: the crowd sets dimmed (directional only), set 1 open to it");
        ed.SelectLightSet(2);           // a directional again, its whole set this time
        ed.ShowCopySetCommand.Execute(null);
        foreach (var r in ed.LightCopy!.Rows)
            r.IsTicked = r.Set == 5;
        ed.LightCopy.Copy();
        Ok(ed.LightsNow.Sets[5].Same(ed.LightsNow.Sets[2]) && ed.LightsNow.Sets[3].Same(lightsNow.Sets[3]),
            $"Copy set 2 to set 5: the whole set; \"{main.Message}\"");
        Undo();
        Ok(ed.LightsNow.Same(lightsNow), "Undo: set 5 back");
        ed.SelectLightSet(0);

        // — after an Undo, the rows are made again: Edit open, the same things picked —
        ed.ToggleEdit(L0());
        // The earlier strip section may have left Edit open, and toggling would then close it, so
        // this reopens it if needed.
        if (!L0().EditOpen)
            ed.ToggleEdit(L0());
        ed.PickMoment(L0(), 10);
        ed.ReachTo(L0(), 0, 300);
        // This Undo makes the rows again; the check expects Edit, This moment and the picked key
        // to carry over.
        Undo();
        Ok(L0().EditOpen && L0().ThisMoment && L0().PickedKey == 10,
            "after an Undo (the rows made again): Edit open, moment 10 still picked");

        System.Console.WriteLine(fails == 0 ? "light edit test: all ok" : $"light edit test: {fails} failed");
    }

    /// <summary>
    /// Absolute difference, inclusive, with a default tolerance of 1e-3.
    /// </summary>
    static bool Same(double a, double b, double e = 1e-3) => Math.Abs(a - b) <= e;
}
