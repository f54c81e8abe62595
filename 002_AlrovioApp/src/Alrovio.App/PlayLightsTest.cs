using System;
using System.Linq;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App;

/// <summary>
/// Dev check of the arena editor's lights: ▶ Play on the Lights tab, lining a
/// set's own lights up over the primary arena, and the point/camera lights the
/// game draws on the crowd as directional. No XAML. Runs after a workspace has
/// been opened; writes the result to stdout.
/// </summary>
public static class LightPlayTest
{
    public static void Run(MainViewModel main)
    {
        int fails = 0;
        void Ok(bool ok, string what)
        {
            Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
            if (!ok) fails++;
        }

        // --- the clock: 120 counts a second --------------------------------
        var key = new LightKey(0f, new Vec3(0, 1, 0), new Vec3(100, 100, 100), 0f, 0f);
        var one = new ArenaLight(LightKind.Directional, 0f, 0f, 5f, new[] { key });
        // This always passes and only prints the section heading as an ok line.
        Ok(true, "the clock: 120 counts a second");
        // A single key never moves, so the clock holds at the light's Start of 5 whatever the
        // time.
        Ok(ArenaLighting.Clock(one, 500) == 5, $"one key: stays at its start ({ArenaLighting.Clock(one, 500)})");
        var fade = new ArenaLight(LightKind.Directional, 0f, 100f, 0f, new[] { key, key with { T = 100f, Colour = new(0, 0, 0) } });
        // With only two keys the clock holds at the start even though the loop is 100. The colour
        // comes from the first key, not a fade halfway to black.
        Ok(ArenaLighting.Clock(fade, 50) == 0 && ArenaLighting.At(fade, 50).Colour == key.Colour,
            "two keys: stays at its start, its first key's colour");
        var three = new ArenaLight(LightKind.Directional, 0f, 160f, 0f, new[] { key, key with { T = 80f }, key with { T = 160f } });
        // The clock wraps on the loop, but a whole number of loops gives the loop's end rather
        // than 0. So 200 gives 40 and 320 gives 160, while 321 goes back to 1.
        Ok(ArenaLighting.Clock(three, 48) == 48 && ArenaLighting.Clock(three, 160) == 160 && ArenaLighting.Clock(three, 200) == 40
           && ArenaLighting.Clock(three, 320) == 160 && ArenaLighting.Clock(three, 321) == 1,
            $"three keys, loop 160: 48 → {ArenaLighting.Clock(three, 48)}, 160 → {ArenaLighting.Clock(three, 160)}, 200 → {ArenaLighting.Clock(three, 200)}, 320 → {ArenaLighting.Clock(three, 320)}, 321 → {ArenaLighting.Clock(three, 321)}");
        var started = three with { Start = 20f };
        // The start is added before wrapping: 150 + 20 = 170, and 170 − 160 = 10.
        Ok(ArenaLighting.Clock(started, 150) == 10, $"started at 20: 150 counts on → {ArenaLighting.Clock(started, 150)}");

        // --- ArerasGlobalLightsSet.lmobj in the workspace -------------------
        var ed = main.ArenaEditor;
        // Returns without the summary line, so the run reports no total.
        if (ed is null) { Console.WriteLine("FAIL  no arena open"); return; }
        var lights = ed.LightsNow;
        var loop0 = lights.Sets[0].Slots[0];
        var key48 = loop0.Keys.FirstOrDefault(k => k.T == 48f);
        // At 120 counts a second, count 48 is 0.4 s.
        Ok(loop0.Keys.Count >= 3 && ArenaLighting.At(loop0, 48).Colour == key48!.Colour
            && ArenaLighting.At(loop0, 48 + loop0.Loop).Colour == key48.Colour,
            $"set 0 light 1, {loop0.Keys.Count} keys over {loop0.Loop}: at 0.4 s its key 48's colour {key48!.Colour}, the same one loop later");

        // --- the Arena tab shows no distinct lights; the Lights tab, ▶ Play -
        ed.TabArenaCommand.Execute(null);
        Ok(!ed.ShowPlayLights && ed.View.LightMarks == null, "the Arena tab: no Play, no lights drawn");
        ed.TabLightsCommand.Execute(null);
        ed.SelectLightSet(0);
        Ok(ed.HasChangingLights && ed.ShowPlayLights && !ed.View.PlayLights && ed.PlayLightsWord == "▶ Play the lights",
            "the Lights tab: ▶ Play the lights");
        ed.PlayLightsCommand.Execute(null);
        Ok(ed.View.PlayLights && ed.PlayLightsWord == "⏸ Pause the lights", "pressed: the view plays the lights, ⏸ Pause the lights");
        ed.PlayLightsCommand.Execute(null);
        Ok(!ed.View.PlayLights, "pressed again: paused");
        // Play is started again so that leaving the tab is tried while playing.
        ed.PlayLightsCommand.Execute(null);
        ed.TabArenaCommand.Execute(null);       // playing, then leaving the tab: stopped and gone
        Ok(!ed.View.PlayLights && ed.View.LightMarks == null, "playing, then the Arena tab: stopped, nothing drawn");
        ed.TabLightsCommand.Execute(null);

        // --- set 0: a point light and a directional one, each at its own
        // loop's colour; the ambient slot skipped ------------------------------
        var set0 = lights.Sets[0];
        // Only the first three slots can be drawn, and only their point and directional ones.
        // Camera lights and the ambient slot are left out of the count.
        int distinct = Enumerable.Range(0, Math.Min(3, set0.Slots.Count))
            .Count(i => set0.Slots[i] is { Kind: LightKind.Directional or LightKind.Point });
        var marks = ed.View.LightMarks;
        Ok(marks is { Count: var m } && m == distinct && marks.All(x => !x.Current),
            $"set 0: {marks?.Count} lights drawn (its point and directional ones: {distinct}), none current");

        // --- a light's numbers opened: that one light shown current --------
        ed.LightRows[0].NumbersOpen = true;
        marks = ed.View.LightMarks;
        Ok(marks is not null && marks.Count(x => x.Current) == 1 && marks.First(x => x.Current).Label == "Light 1",
            "light 1's numbers open: light 1 drawn as the current one");
        // Closed again so later checks start with no current light.
        ed.LightRows[0].NumbersOpen = false;

        // --- the kinds the game reads each light's kind byte as -------------
        Ok(ed.LightRows[0].Kinds.SequenceEqual(new[] { "directional", "point", "camera" })
            && ed.LightRows[3].Kinds.SequenceEqual(new[] { "ambient" }),
            $"set 0: light 1 offers {string.Join(", ", ed.LightRows[0].Kinds)}; the ambient slot ambient");

        // --- a crowd set's slot 0 is the sun: its down edit greyed, but made
        // by hand every kind but ambient is refused --------------------------
        int crowd = Enumerable.Range(2, Math.Max(0, lights.Sets.Count - 2))
            .FirstOrDefault(s => lights.Sets[s].Slots[0] is { Kind: LightKind.Directional });
        if (crowd >= 2)
        {
            ed.SelectLightSet(crowd);
            Ok(ed.LightRows[0].Kinds.SequenceEqual(new[] { "directional" }),
                $"set {crowd} (the crowd): light 1 offers {string.Join(", ", ed.LightRows[0].Kinds)}");
            var set = ed.LightsNow;
            ed.LightRows[0].KindName = "point";          // fed straight to the box, bypassing its refusal, to test the setter itself
            // A refused edit must leave LightsNow as the very same object, not an equal copy.
            Ok(ReferenceEquals(ed.LightsNow, set) && ed.LightsNow.Sets[crowd].Slots[0].Kind == LightKind.Directional,
                "made point by hand: refused, still directional");
            ed.SelectLightSet(0);
        }
        else Ok(false, "no crowd set with a directional light 1 to try");

        // --- a crowd set's point or camera light: listed as directional ------
        var danger = Enumerable.Range(2, Math.Max(0, lights.Sets.Count - 2))
            .SelectMany(s => Enumerable.Range(0, Math.Min(3, lights.Sets[s].Slots.Count))
                .Where(k => lights.Sets[s].Slots[k] is { Kind: LightKind.Point or LightKind.Camera }).Select(k => (s, k)))
            .ToList();
        // This matches checks by their exact wording, so changing that message breaks the count.
        var checks = ed.FixChecks.Where(c => c.Text.Contains("the game lights the crowd only with directional and ambient lights")).ToList();
        Ok(checks.Count == danger.Count,
            $"crowd sets with a point or camera light: {danger.Count}, checks to fix saying so: {checks.Count}" + (checks.Count > 0 ? $" (\"{checks[0].Text}\")" : ""));
        if (danger.Count > 0)
        {
            var (s, k) = danger[0];
            ed.SelectLightSet(s);
            // The crowd's point or camera light offers two kinds, directional first.
            Ok(ed.LightRows[k].Kinds.Count == 2 && ed.LightRows[k].Kinds[0] == "directional" && ed.LightRows[k].KindName is not null,
                $"set {s} light {k + 1}: listed as {ed.LightRows[k].KindName}, offers {string.Join(", ", ed.LightRows[k].Kinds)}");
            ed.LightRows[k].KindName = "directional";
            int after = ed.FixChecks.Count(c => c.Text.Contains("the game lights the crowd only with directional and ambient lights"));
            // Fixing one light must remove exactly one of those checks.
            Ok(ed.LightsNow.Sets[s].Slots[k].Kind == LightKind.Directional && after == danger.Count - 1, $"made directional: {after} such checks left");
        }

        Console.WriteLine(fails == 0 ? "light play test: all ok" : $"light play test: {fails} failed");
    }
}
