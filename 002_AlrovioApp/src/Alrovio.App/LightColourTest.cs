using System;
using System.Linq;
using Avalonia.Media;
using Alrovio.App.Services;
using Alrovio.App.ViewModels;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App;

/// <summary>Checks the lights' colour wheel: the swatches, dragging the wheel
/// and the Brightness slider, typing a channel, using another of the arena's
/// colours, Undo, the all-keys wheel, a single key's wheel, and which light
/// set lights the wrestlers on each tab.</summary>
public static class LightColourTest
{
    public static void Run(MainViewModel main)
    {
        int fails = 0;
        void Check(bool ok, string what)
        {
            Console.WriteLine((ok ? "ok    " : "FAIL  ") + what);
            if (!ok) { fails++; }
        }

        // The swatches show a colour scaled up with its hue kept, and a grey
        // side light lifted.
        var half = LightColour.Shown(new Vec3(128, 64, 0));
        var over = LightColour.Shown(new Vec3(200, 100, 50));
        var side = LightColour.Shown(new Vec3(98, 97, 96));
        // A colour is scaled until its largest channel reaches 255, with the ratios kept: 64 × 255
        // / 128 = 127.5, so G may round either way, hence the ±1. The grey side light is doubled:
        // 98, 97, 96 shows as 196, 194, 192.
        bool swatches = half.R == 255 && half.B == 0 && Math.Abs(half.G - 128) <= 1
            && (over.R == 255) && Math.Abs(over.G - 128) <= 1 && Math.Abs(over.B - 64) <= 1
            && side.R == 196 && side.G == 194 && side.B == 192;
        Check(swatches, $"swatches: 128 shows as 255 ({half}), past full the colour kept ({over})");

        // The wheel and a colour round trip with no change.
        var back = LightColour.FromHsv(LightColour.ToHsv(new Vec3(113.016f, 58.88f, 32.576f)).Item1,
            LightColour.ToHsv(new Vec3(113.016f, 58.88f, 32.576f)).Item2, 113.016);
        // The brightness passed to FromHsv is the largest channel, 113.016, not a 0 to 1 value.
        Check(Cie(back.X, 113.016, 0.001) && Cie(back.Y, 58.88, 0.001) && Cie(back.Z, 32.576, 0.001),
            $"to the wheel and back: {back}");

        var ed = main.ArenaEditor;
        // Returning here skips the closing summary, so no count of failures is printed.
        if (ed == null) { Console.WriteLine("FAIL  no arena open"); return; }
        (LightRow light1, LightRow light2) Rows() => (ed.LightRows[0], ed.LightRows[1]);
        ed.TabLightsCommand.Execute(null);
        ed.SelectLightSet(0);
        // This is the baseline that every later Same check compares against.
        ArenaLights set = ed.LightsNow;
        var fireKeys = set.Sets[0].Slots[0].Keys;
        Check(fireKeys.Count > 2 && fireKeys.Any(k => k.Colour != fireKeys[0].Colour)
            && set.Sets[0].Slots[1].Keys.Count == 1,
            $"set 0: light 1 {fireKeys.Count} keys changing colour, light 2 one key");
        Check(Rows().light1.Swatch is LinearGradientBrush && Rows().light2.Swatch is ISolidColorBrush,
            "light 1's swatch a strip, light 2's one colour");

        // Opening light 2's wheel addresses its one key.
        Rows().light2.PickColourCommand.Execute(null);
        var edit = Rows().light2.ColourEdit;
        var k2 = set.Sets[0].Slots[1].Keys[0];
        var white = k2.Colour;
        var (h0, s0, v0) = LightColour.ToHsv(white);
        Check(edit is { AllKeys: false } && Rows().light2.ColourOpen
            && edit.R == white.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            && Cie(edit.Brightness, v0, 0.001) && Cie(edit.Hue, h0, 0.001) && Cie(edit.Saturation, s0, 0.001)
            && edit.HasOthers && !ed.Dirty,
            $"light 2's wheel open: {edit?.R}, {edit?.G}, {edit?.B}, brightness {edit?.Brightness}, {edit?.Others.Count} of this arena's colours, nothing changed");
        // A null wheel is already counted as a failure; the rest depends on it, so the run stops
        // without a summary.
        if (edit == null) { return; }

        // The Brightness slider: the key's brightness and the exact box in step.
        edit.BarDragging = true;
        // The step through 100 puts several changes inside one drag, which must still be a single
        // Undo step.
        edit.Brightness = 100;
        edit.Brightness = 128;
        edit.BarDragging = false;
        k2 = ed.LightsNow.Sets[0].Slots[1].Keys[0];
        var v1 = k2.Colour;
        Check(Cie(Math.Max(v1.X, Math.Max(v1.Y, v1.Z)), 128, 0.001)
            && edit.BrightnessText == "128" && ed.Dirty,
            $"Brightness dragged to 128: {v1}");

        // Dragging the wheel: hue and saturation, the value the slider's.
        edit.WheelDragging = true;
        edit.Hue = 0.60;
        edit.Saturation = 0.80;
        // The hue changes twice in one drag; only the last value, 0.62, and the slider's 128
        // should end up on the key.
        edit.Hue = 0.62;
        edit.WheelDragging = false;
        k2 = ed.LightsNow.Sets[0].Slots[1].Keys[0];
        var dragged = k2.Colour;
        var expected = LightColour.FromHsv(0.62, 0.80, 128);
        // This is an exact comparison, so the key must hold precisely what FromHsv gives for these
        // inputs.
        Check(dragged == expected && edit.R == expected.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            && (Rows().light2.Swatch as ISolidColorBrush)?.Color == LightColour.Shown(expected),
            $"the wheel dragged: {dragged}, the swatch follows");

        // The Numbers line shows the selected keys' colour.
        Rows().light2.NumbersOpen = true;
        Check(Rows().light2.Keys[0].Colour == expected.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            + ", " + expected.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            + ", " + expected.Z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            "Numbers shows it: " + Rows().light2.Keys[0].Colour);

        // One Undo takes the whole drag back; a second takes the slider's step
        // back; the wheel stays open and shows the light.
        ed.UndoCommand.Execute(null);
        k2 = ed.LightsNow.Sets[0].Slots[1].Keys[0];
        var once = k2.Colour;
        Check(Cie(Math.Max(once.X, Math.Max(once.Y, once.Z)), 128, 0.001)
            && once != expected && Rows().light2.ColourEdit != null && Cie(Rows().light2.ColourEdit!.Brightness, 128, 0.001),
            $"one Undo takes the whole drag back (the wheel stays open): {once}");
        // The first Undo removed the wheel drag and this one removes the slider drag, one step for
        // each.
        ed.UndoCommand.Execute(null);
        Check(ed.LightsNow.Same(set) && !ed.Dirty, "a second Undo: the light as it was, exactly");
        edit = Rows().light2.ColourEdit;
        Check(edit!.R == white.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            && Cie(edit.Brightness, v0, 0.001),
            $"after Undo the wheel shows the light again: {edit.R}, {edit.Brightness}");

        // Typing in the R box: one change, G and B kept.
        edit.R = "10";
        k2 = ed.LightsNow.Sets[0].Slots[1].Keys[0];
        var typed = k2.Colour;
        // G and B must match exactly, so typing one channel must not pass the colour through HSV.
        // The brightness check assumes G or B is at least 10.
        Check(typed.X == 10 && typed.Y == white.Y && typed.Z == white.Z
            && Cie(edit.Brightness, Math.Max(white.Y, white.Z), 0.001),
            $"R typed 10: {typed}, G and B kept exactly");
        edit.R = "300";
        // An out-of-range value sets Problem and leaves the key untouched. The assignment also
        // refreshes k2.
        Check(edit.HasProblem && (k2 = ed.LightsNow.Sets[0].Slots[1].Keys[0]).Colour == typed,
            $"R typed 300: {edit.Problem}");
        edit.R = "10";

        // The alternatives: this arena's colours.
        var used = edit.Others[0];
        used.UseCommand.Execute(null);
        k2 = ed.LightsNow.Sets[0].Slots[1].Keys[0];
        Check(k2.Colour == used.Colour, $"one of this arena's colours used: {used.Colour}");
        // Undo is repeated until nothing remains, so the start is reached however many steps were
        // recorded.
        while (ed.UndoCommand.CanExecute(null)) { ed.UndoCommand.Execute(null); }
        Check(ed.LightsNow.Same(set) && !ed.Dirty, "undone to the start");

        // Light 1's wheel drives all its keys: its brightness the brightest
        // key's, the sliders driving every key as one.
        Rows().light1.PickColourCommand.Execute(null);
        var all = Rows().light1.ColourEdit;
        Check(all != null && Rows().light2.ColourEdit == null && all.AllKeys
            && all.AllKeysText == "ALL " + fireKeys.Count + " KEYS" && !all.HasOthers && !ed.Dirty,
            "light 1's wheel: " + all?.AllKeysText + ", light 2's closed");
        if (all == null) { return; }
        // An all-keys wheel shows the largest key brightness.
        var brightest = fireKeys.Max(k => LightColour.ToHsv(k.Colour).Item3);
        Check(Cie(all.Brightness, brightest, 0.001), $"Brightness shows the brightest key: {all.Brightness}");
        var hue0 = all.Hue;
        all.WheelDragging = true;
        // The % 1 keeps the hue in 0 to 1. Two quarter turns in one drag make half a turn in
        // total.
        all.Hue = (hue0 + 0.25) % 1;
        all.Hue = (hue0 + 0.50) % 1;
        all.WheelDragging = false;
        var turned = ed.LightsNow.Sets[0].Slots[0].Keys;
        bool allTurned = Enumerable.Range(0, fireKeys.Count).All(i =>
        {
            var (h, s, v) = LightColour.ToHsv(fireKeys[i].Colour);
            var (h2, s2, v2) = LightColour.ToHsv(turned[i].Colour);
            // A grey key has no meaningful hue, so only its saturation and brightness are checked.
            // Times and positions must stay the same.
            return Cie(v, v2, 0.01) && Cie(s, s2, 0.001)
                && (s < 1e-6 || Circ(h2, h + 0.5) < 0.001)
                && turned[i].T == fireKeys[i].T && turned[i].At == fireKeys[i].At;
        });
        Check(allTurned, $"every key's hue turned half way round, its saturation and brightness kept (key 1 {fireKeys[0].Colour} > {turned[0].Colour})");
        all.BarDragging = true;
        // Halving the shown brightness scales every key by the same factor rather than setting
        // each one to a single value.
        all.Brightness = brightest / 2;
        all.BarDragging = false;
        var halved = ed.LightsNow.Sets[0].Slots[0].Keys;
        Check(Enumerable.Range(0, fireKeys.Count).All(i => Cie(LightColour.ToHsv(halved[i].Colour).Item3, LightColour.ToHsv(fireKeys[i].Colour).Item3 / 2, 0.01)),
            "Brightness halved: every key half as bright, the flicker kept");
        // The first Undo takes back the brightness drag and the second the hue drag.
        ed.UndoCommand.Execute(null);
        ed.UndoCommand.Execute(null);
        Check(ed.LightsNow.Same(set) && !ed.Dirty && Rows().light1.ColourEdit != null,
            "two Undos: the fire as it was, exactly");

        // Opening one key's own wheel opens that key and closes the light's
        // wheel; pressing its swatch again closes it.
        Rows().light1.NumbersOpen = true;
        Rows().light1.Keys[1].PickColourCommand.Execute(null);
        var onKey = Rows().light1.Keys[1].ColourEdit;
        Check(onKey is { Key: 1, AllKeys: false } && Rows().light1.Keys[1].ColourOpen
            && Rows().light1.ColourEdit == null,
            "key 2's wheel open, light 1's closed");
        if (onKey != null)
        {
            // Without a drag flag this is one change, undone by the single Undo below.
            onKey.Brightness = 64;
            var keys = ed.LightsNow.Sets[0].Slots[0].Keys;
            Check(Cie(LightColour.ToHsv(keys[1].Colour).Item3, 64, 0.001)
                && Enumerable.Range(0, keys.Count).Where(i => i != 1).All(i => keys[i] == fireKeys[i]),
                $"key 2 alone changed: {keys[1].Colour}");
            Rows().light1.Keys[1].PickColourCommand.Execute(null);
            Check(Rows().light1.Keys[1].ColourEdit == null, "its swatch pressed again: closed");
            ed.UndoCommand.Execute(null);
        }
        Check(ed.LightsNow.Same(set) && !ed.Dirty, "undone: nothing to save");

        // Which set lights the wrestlers: the Arena tab set 0, the Lights tab
        // the open set, a crowd set set 0.
        Check(ed.View.WrestlerSet == 0, "set 0 open: the wrestlers lit by set 0");
        // Sets 0 and 1 light the wrestlers on the Lights tab, while a crowd set falls back to set
        // 0.
        ed.SelectLightSet(1);
        Check(ed.View.WrestlerSet == 1, "set 1 open: the wrestlers lit by set 1 (the fly-in, intros, victories, close-ups)");
        ed.TabArenaCommand.Execute(null);
        Check(ed.View.WrestlerSet == 0, "the Arena tab: by set 0 again");
        ed.TabLightsCommand.Execute(null);
        Check(ed.View.WrestlerSet == 1, "back on the Lights tab with set 1: by set 1");
        ed.SelectLightSet(2);
        Check(ed.View.WrestlerSet == 0, "a crowd set open: the wrestlers by set 0");

        Console.WriteLine(fails == 0 ? "light colours: all ok" : $"light colours: {fails} failed");
    }

    /// <summary>
    /// The tolerance is absolute and inclusive, so at channel values near 128 a 0.001 margin asks
    /// for near-exact results.
    /// </summary>
    internal static bool Cie(double a, double b, double e = 0.001) => Math.Abs(a - b) <= e;
    /// <summary>The distance from a hue to another, round the wheel (0 to 0.5).</summary>
    internal static double Circ(double a, double b) => Math.Abs(((a - b) % 1 + 1.5) % 1 - 0.5);
}
