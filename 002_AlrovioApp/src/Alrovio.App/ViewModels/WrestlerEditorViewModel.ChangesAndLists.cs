/*
 * Handles the editor's property-change hooks and holds its fixed lookup tables. Tab and
 * unused-toggle changes call Build, and a tab change then calls PreviewForTab. The search text
 * filters slot rows and their sections. Preview changes stop the voice, redraw the picture or jump
 * to a group item. ReadOwnClip turns a role's binary clip and JSON settings into an OwnClip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Alrovio.Core.Pose;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class WrestlerEditorViewModel : ObservableObject
{
    partial void OnTabChanged(int value)
    {
        Build();
        PreviewForTab();
    }
    partial void OnShowUnusedChanged(bool value)
    {
        Build();
    }
    partial void OnSlotSearchChanged(string value)
    {
        // Splitting with RemoveEmptyEntries makes an all-blank search give zero words, and All
        // over zero words is true, so every row is shown.
        var words = value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var section in Sections)
        {
            var rows = section.Rows.OfType<SlotRow>().ToList();
            // Sections with no SlotRow rows are skipped, so their Shown and IsOpen are left
            // unchanged.
            if (rows.Count == 0) continue;
            foreach (var row in rows)
            {
                var hay = $"{row.MoveName} {row.Situation} {string.Join(" ", row.Chips.Select(c => c.Text))} {section.Title} {row.Source}";
                // Every word must appear somewhere in the joined text, in any order and ignoring
                // case. For example, "game kick" matches a row whose move name is "KICK YOUR
                // GAME".
                row.Shown = words.All(w => hay.Contains(w, StringComparison.OrdinalIgnoreCase));
            }
            section.Shown = words.Length == 0 || rows.Any(r => r.Shown);
            // IsOpen is only set while searching, so clearing the search leaves each section open
            // or closed as it last was.
            if (words.Length != 0)
                section.IsOpen = section.Shown;
        }
    }
    partial void OnCopySourceChanged(string value) => CountCopy();
    partial void OnPreviewSoundChanged(bool value)
    {
        // Only playback tagged with VoiceTag is stopped.
        if (!value) _main.Player.Stop(VoiceTag);
    }
    partial void OnPreviewPictureChanged(double value) => ShowPreviewPicture();
    partial void OnPreviewChipChanged(string? value)
    {
        // A null chip, or one not in PreviewChips, gives -1 and nothing happens.
        var at = value == null ? -1 : PreviewChips.IndexOf(value);
        if (at < 0) return;
        // The item is shown again only when a different group item is chosen or nothing is
        // playing.
        if (at != _groupAt || !PreviewPlaying) ShowGroupItem(at, true);
    }

    public static readonly string[] FrontGrabs = { "PACKIN' PAIN", "ROCKED ON THE RUN", "SENT FLYIN'", "TWILIGHT ZONE", "LOWRIDER", "THUGGED AROUND", "GHETTO BANG", "DROPPIN' HEAT", "DANCIN' BULLETS", "RUNNIN' N GUNNIN'" };
    public static readonly string[] BehindGrabs = { "I RUN THIS", "ROLL WIT ME", "UP IN SMOKE", "ANOTHER VICTIM", "MIND BLOWING" };
    public static readonly string[] CornerMoves = { "KICK YOUR GAME", "GET ON UP" };


    /// <summary>One of the wrestler's own clips, as the space plays it.</summary>
    private OwnClip ReadOwnClip(RoleDoc role)
    {
        var clip = Clip.Read(role.Bin, _sk);
        // A missing, non-integer, zero or negative "speed" falls back to 100, so a speed of 0
        // gives 100.
        int loopCount = role.Settings["speed"] is JsonValue s && s.TryGetValue<int>(out var n) && n > 0 ? n : 100;
        // Only a JSON true counts. A missing value or any other type turns looping off.
        bool keepPlaying = role.Settings["loop"] is JsonValue l && l.TryGetValue<bool>(out var on) && on;
        return new OwnClip(role.Role, clip, loopCount, keepPlaying,
            ContextBuilder.ShakesOf(role.Settings, clip.LastFrame),
            ContextBuilder.RopesOf(role.Settings),
            role.Settings["sounds"] as JsonArray);
    }

    /// <summary>
    /// Fits and Tag default to null, so callers can leave them out.
    /// </summary>
    private sealed record MoveChoice(string Value, string Name, string Type, string Group, string Line, string? Right,
        string Folder, IReadOnlySet<int>? Fits = null, string? Tag = null);

    public sealed partial class CopyPart : ObservableObject
    {
        /// <summary>
        /// The generated On property triggers OnOnChanged, which runs the Changed callback.
        /// </summary>
        [ObservableProperty]
        private bool _on;

        public required string Text { get; init; }
        public required IReadOnlyList<int> Slots { get; init; }
        public bool Combos { get; init; }

        public System.Action? Changed { get; init; }

        partial void OnOnChanged(bool value) => Changed?.Invoke();
    }

    // The Slot Properties sizes.
    private static readonly string[] SizeWords = { "Short · drawn at 95 %", "Normal · drawn at 100 %", "Tall · drawn at 105 %" };

    // The Sounds tab's voice modes.
    private static readonly string[] VoiceModes = { "Custom", "A game wrestler's voice" };
    /// <summary>
    /// Used only as a tag passed to the player, so one Stop call can end just this editor's voice
    /// playback.
    /// </summary>
    private static readonly object VoiceTag = new();

    // The move list's own rings wording.
    private static readonly string[] RingFlags = { "ring in and out: athletic A", "ring in and out: heavy",
        "ring out: athletic B", "ring out: athletic C", "ring in and out: woman" };
    /// <summary>
    /// Has six entries to RingFlags' five, with "normal" first.
    /// </summary>
    private static readonly string[] RingWords = { "normal", "athletic A", "heavy", "athletic B", "athletic C", "the women's" };

    // Sound effect names are unique in this engine.
    private static readonly Dictionary<string, int> EffectIds =
        Alrovio.Core.MoveFormat.Spec.Sounds.ToDictionary(kv => kv.Value, kv => (int)kv.Key);

    // The roles of the two sides.
    private static readonly string[] WrestlerRoles = { "attacker", "catcher", "striker", "diver", "taunter", "wrestler", "parrier" };
    /// <summary>
    /// The other side's roles, kept apart from WrestlerRoles above.
    /// </summary>
    private static readonly string[] OpponentRoles = { "receiver", "runner" };

    // The sides' accent tones, and their order in the lists ("0" and "1").
    private static readonly string[] PreviewColours = { "#6fb3ff", "#ff9f6b" };
}
