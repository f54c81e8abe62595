/*
 * Lays out one column editor for each pair of move slots, fills each from a JSON array of moves,
 * and lets the caller push edits back through Flush. The moves are indexed by key once. Each
 * column is then sized, given the shared em size and loaded from that index, in that order, before
 * it joins the Editors panel.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.App.Models;
using Alrovio.Parsing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Alrovio.App.Views;

public partial class SlotManagerView : UserControl
{
    private readonly MainWindow _owner;

    public SlotManagerView(MainWindow owner, JsonArray moves)
    {
        _owner = owner;
        // Keys compare ordinally, and when two entries map to the same key, the later one replaces
        // the earlier.
        var lookup = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        for (int i = 0; i < moves.Count; i++)
        {
            JsonNode? slot = moves[i];
            lookup[SlotKey(slot)] = slot;
        }
        InitializeComponent();

        var editors = this.FindControl<StackPanel>("Editors")!;
        double emSize = MoveListEditorView.GenericEmSize;
        // Walks Slots two at a time, so five slots give columns built from indexes 0 and 1, then
        // from 2 and 3.
        for (int i = 0; i + 1 < MoveListEditorView.Slots.Length; i += 2)
        {
            (string leftSlot, string near) = MoveListEditorView.Slots[i];
            (string far, string rightSlot) = MoveListEditorView.Slots[i + 1];
            MoveListEditorView column = new MoveListEditorView(_owner, leftSlot, near, rightSlot);
            column.ApplyApproachSize(editors, moves, emSize);
            column.SetEmSize(editors, emSize);
            column.LoadFrom(lookup);
            editors.Children.Add(column);
        }
        // An odd slot count leaves the last slot unpaired, so it gets a column whose right slot is
        // IntentBinder.None.
        if (MoveListEditorView.Slots.Length % 2 == 1)
        {
            (string leftSlot, string near) = MoveListEditorView.Slots[^1];
            MoveListEditorView column = new MoveListEditorView(_owner, leftSlot, near, IntentBinder.None);
            column.ApplyApproachSize(editors, moves, emSize);
            column.SetEmSize(editors, emSize);
            column.LoadFrom(lookup);
            editors.Children.Add(column);
        }
    }

    private static string SlotKey(JsonNode? entry)
        => entry is JsonValue value && value.TryGetValue<string>(out string? s)
            ? IntentBinder.SlotKey(s)
            : IntentBinder.KeyOf(entry);

    public void Flush()
    {
        StackPanel editors = this.FindControl<StackPanel>("Editors")!;
        foreach (Control child in editors.Children)
        {
            if (child is MoveListEditorView column)
            {
                column.Flush();
            }
        }
    }
}
