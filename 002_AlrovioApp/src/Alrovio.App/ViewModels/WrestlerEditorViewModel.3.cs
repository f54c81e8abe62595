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
    [RelayCommand]
    private void ToggleChecks() => ShowChecks = !ShowChecks;

    [RelayCommand] private void TabProfile() => Tab = 0;
    [RelayCommand] private void TabFight() => Tab = 1;
    [RelayCommand] private void TabMoveset() => Tab = 2;
    [RelayCommand] private void TabCombos() => Tab = 3;

    /// <summary>
    /// Where you are before opening this wrestler, so Back can take you there;
    /// kept in the app state, so it is gone only when the app closes.
    /// </summary>
    public Page ReturnPage { get; set; } = Page.WrestlerSpace;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        _undo.Undo();
        _main.Changed();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        _undo.Redo();
        _main.Changed();
    }

    [RelayCommand]
    private void Save()
    {
        PushEmbedded();
        var selected = SoundPicks.ToList();
        // Carry over entries this page takes no part in, and entries typed by hand.
        var carried = (_moveset["sounds"] as JsonArray)?.Select(o => o?.DeepClone()).ToList() ?? new List<JsonNode?>();
        foreach (var chip in chips.Select(c => c.Text))
        {
            int code = ParseChip(chip);
            if (code == 0) continue;
            carried.RemoveAt(carried.FindIndex(o => o is JsonValue v && v.TryGetValue<int>(out var n) && n == code));
            selected.Add(code);
        }
        var sounds = new JsonArray(selected.Concat(carried).Distinct()
            .Select(c => (JsonNode?)JsonValue.Create(c)).ToArray());
        var declared = new JsonObject();
        foreach (var (slot, kind) in Declares)
            declared[slot] = kind;
        var updates = new Dictionary<string, JsonNode?> { { "sounds", sounds }, { "declared", declared } };
        if (IsWrestlerRole)
        {
            updates["speed"] = Speed;
            updates["loop"] = Loop;
            updates["fit"] = JsonValue.Create(ContextBuilder.FitFlags(FitChecks));
            updates["shakes"] = ShakesArray();
            updates["edit"] = KeepEdit ? _editHandling.Value : null;
            updates["ropes"] = JsonValue.Create(Space.Ropes.Name);
            updates["timingBit"] = TimingBit ? null : false;
        }
        if (SizeEnabled)
            updates["size"] = Size;
        // A sound edited before and left untouched here stays as it was.
        int moveSize = Enumerable.Range(0, MoveSizeBox.Items.Count).FirstOrDefault(i => MoveSizeBox.Items[i] is string s && s == MoveSize);
        if (moveSize > 0)
            updates["moveSize"] = moveSize;
        var addedBySlot = new JsonObject(_moveset.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value?.DeepClone())));
        var addedRows = _carried ?? new List<(string Slot, JsonNode? Entry)>();
        foreach (var (slot, _) in OrderedEntries())
        {
            if (addedRows.All(t => t.Slot != slot)) continue;
            addedBySlot[slot] = new JsonArray(addedRows.Where(t => t.Slot == slot).Select(t => t.Entry?.DeepClone()).ToArray());
        }
        updates["moveset"] = addedBySlot;
        updates["picked"] = PickedMap();
        updates["combos"] = CombosArray();
        updates["opponent"] = OpponentSection();
        updates["extras"] = new JsonArray(Extras.Select(t => (JsonNode?)t.Text).ToArray());
        updates["cam"] = _cam.DeepClone();
        _role.Save(updates);
        Modified = false;
        _undo.MarkSaved();
        _main.Changed();
    }

    /// <summary>Whether there is an edit to save.</summary>
    public bool RoleModified => Modified;

    [RelayCommand]
    private void UnsavedSave() { _unsavedChoice = 0; _unsaved.Hide(); }

    [RelayCommand]
    private void UnsavedDiscard() { _unsavedChoice = 1; _unsaved.Hide(); }

    [RelayCommand]
    private void UnsavedCancel()
    {
        _unsavedChoice = 2;
        _unsaved.Hide();
    }

    /// <summary>
    /// Saves, stores or removes the model, then returns to the space;
    /// asks first when there are edits not yet saved.
    /// </summary>
    [RelayCommand]
    private void Back()
    {
        if (Modified)
        {
            _unsaved.Show(RoleHeader.RoleText);
            return;
        }
        _main.Page = ReturnPage;
    }

    [RelayCommand]
    private async void SaveToProject()
    {
        await _library.Commit(_role.Data, "Move editor - save " + RoleHeader.RoleText);
        _main.Changed();
    }

    [RelayCommand]
    private void Export()
    {
        if (ExportArchive() is { } path) Status = "Exported: " + Path.GetFileName(path);
    }

    [RelayCommand]
    private void OpenCopy()
    {
        CopyPopup.IsOpen = !CopyPopup.IsOpen;
        if (CopyPopup.IsOpen) CountCopy();
    }

    [RelayCommand]
    private void Copy()
    {
        CopyFrom();
        CopyPopup.IsOpen = false;
    }
    [RelayCommand]
    private void PreviewPlayPause()
    {
        if (PreviewPlaying) PreviewPause();
        else PreviewPlay();
    }

    [RelayCommand]
    private void PreviewNext()
    {
        if (PreviewChips.Count != 0)
            PreviewChip = PreviewChips[((_groupAt < 0 ? 0 : _groupAt) + 1) % PreviewChips.Count];
    }

    [RelayCommand]
    private void PreviewPrevious()
    {
        if (PreviewChips.Count != 0)
            PreviewChip = PreviewChips[((_groupAt < 0 ? 0 : _groupAt) - 1 + PreviewChips.Count) % PreviewChips.Count];
    }

    [RelayCommand]
    private async Task ShowModelPicker()
    {
        var item = await _subpage.ChooseAsync(Model == "Unused"
            ? Source.Spare.Where(ModelIsKept).Select(p => new SubpageItem(p, FileName(p), "")).ToList()
            : _library.Entries.Select(e => new SubpageItem(e, e.Name, properNames.GetValueOrDefault(e.Name, ""))).ToList());
        if (item != null) Model = item.Name;
    }

    [ObservableProperty]
    private double stripNow = 1.0;
    [ObservableProperty] private string stripSceneText = "";
    [ObservableProperty] private string stripLineText = "";

    [ObservableProperty] private string? previewChip;
    [ObservableProperty] private string previewModelText = "";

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
        var words = value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var section in Sections)
        {
            var rows = section.Rows.OfType<SlotRow>().ToList();
            if (rows.Count == 0) continue;
            foreach (var row in rows)
            {
                var hay = $"{row.MoveName} {row.Situation} {string.Join(" ", row.Chips.Select(c => c.Text))} {section.Title} {row.Source}";
                row.Shown = words.All(w => hay.Contains(w, StringComparison.OrdinalIgnoreCase));
            }
            section.Shown = words.Length == 0 || rows.Any(r => r.Shown);
            if (words.Length != 0)
                section.IsOpen = section.Shown;
        }
    }
    partial void OnCopySourceChanged(string value) => CountCopy();
    partial void OnPreviewSoundChanged(bool value)
    {
        if (!value) _main.Player.Stop(VoiceTag);
    }
    partial void OnPreviewPictureChanged(double value) => ShowPreviewPicture();
    partial void OnPreviewChipChanged(string? value)
    {
        var at = value == null ? -1 : PreviewChips.IndexOf(value);
        if (at < 0) return;
        if (at != _groupAt || !PreviewPlaying) ShowGroupItem(at, true);
    }

    public static readonly string[] FrontGrabs = { "PACKIN' PAIN", "ROCKED ON THE RUN", "SENT FLYIN'", "TWILIGHT ZONE", "LOWRIDER", "THUGGED AROUND", "GHETTO BANG", "DROPPIN' HEAT", "DANCIN' BULLETS", "RUNNIN' N GUNNIN'" };
    public static readonly string[] BehindGrabs = { "I RUN THIS", "ROLL WIT ME", "UP IN SMOKE", "ANOTHER VICTIM", "MIND BLOWING" };
    public static readonly string[] CornerMoves = { "KICK YOUR GAME", "GET ON UP" };

    private static Vec3d RotateY(Vec3d p, ref ase a) => new(p.X * a.cos + p.Z * a.sin, p.Y, p.Z * a.cos - p.X * a.sin);

    /// <summary>One of the wrestler's own clips, as the space plays it.</summary>
    private OwnClip ReadOwnClip(RoleDoc role)
    {
        var clip = Clip.Read(role.Bin, _sk);
        int loopCount = role.Settings["speed"] is JsonValue s && s.TryGetValue<int>(out var n) && n > 0 ? n : 100;
        bool keepPlaying = role.Settings["loop"] is JsonValue l && l.TryGetValue<bool>(out var on) && on;
        return new OwnClip(role.Role, clip, loopCount, keepPlaying,
            ContextBuilder.ShakesOf(role.Settings, clip.LastFrame),
            ContextBuilder.RopesOf(role.Settings),
            role.Settings["sounds"] as JsonArray);
    }

    private sealed record MoveChoice(string Value, string Name, string Type, string Group, string Line, string? Right,
        string Folder, IReadOnlySet<int>? Fits = null, string? Tag = null);

    public sealed partial class CopyPart : ObservableObject
    {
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
    private static readonly object VoiceTag = new();

    // The move list's own rings wording.
    private static readonly string[] RingFlags = { "ring in and out: athletic A", "ring in and out: heavy",
        "ring out: athletic B", "ring out: athletic C", "ring in and out: woman" };
    private static readonly string[] RingWords = { "normal", "athletic A", "heavy", "athletic B", "athletic C", "the women's" };

    // Sound effect names are unique in this engine.
    private static readonly Dictionary<string, int> EffectIds =
        Alrovio.Core.MoveFormat.Spec.Sounds.ToDictionary(kv => kv.Value, kv => (int)kv.Key);

    // The roles of the two sides.
    private static readonly string[] WrestlerRoles = { "attacker", "catcher", "striker", "diver", "taunter", "wrestler", "parrier" };
    private static readonly string[] OpponentRoles = { "receiver", "runner" };

    // The sides' accent tones, and their order in the lists ("0" and "1").
    private static readonly string[] PreviewColours = { "#6fb3ff", "#ff9f6b" };
}
