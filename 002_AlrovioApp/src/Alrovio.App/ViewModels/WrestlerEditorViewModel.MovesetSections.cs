/*
 * Builds the Moveset tab's sections: the slot sections, then a running-grab section and a
 * corner-attack section. Each of the last two starts with a two-choice segment row whose setter
 * writes a boolean into the fight flags object through Edit, then refreshes the move rows and the
 * preview. Every move row is also registered in _moveRows under a key such as "grab 3" or "corner
 * 1" so UpdateMoveRows can reach it.
 */
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public sealed partial class WrestlerEditorViewModel : ObservableObject
{
    /// The Moveset tab: the slot sections, then the running-grab pool and the corner attack.
    private List<FieldSection> MovesetSections()
    {
        // Emptied first so the list holds only rows from this build and not those of an earlier
        // one.
        _moveRows.Clear();
        _projectMoves = null;
        // The parser yields null for an absent key, and an explicit JSON null reads back
        // as a null node — either way the flag must be materialised before rows bind to it.
        var flags = Part("fight")["flags"] as JsonObject
            ?? (JsonObject)(Part("fight")["flags"] = new JsonObject());

        var sections = new List<FieldSection>(SlotSections());

        var running = new FieldSection
        {
            Title = "Running Grabs",
            IsOpen = false,
            Note = "When the wrestler grabs while running, the game picks one of these at random (not from the slots).",
        };
        var pool = new SegmentRow
        {
            Label = "Pool",
            Set = v => { Edit(() => flags["fewer running grabs"] = v == "Heavy"); UpdateMoveRows(); RefreshPreview(); },
        };
        // The initial choice mirrors the setter: FewerRunningGrabs true shows "Heavy", and picking
        // "Heavy" writes true.
        pool.Start(["Heavy", "High Flyer"], FewerRunningGrabs ? "Heavy" : "High Flyer");
        running.Rows.Add(pool);
        // Rows 0–9 are front grabs and 10–14 behind grabs; for i = 12, k = 2, so the row shows
        // BehindGrabs[2], uses clip 0x29B7 + 4, is numbered 13 and is keyed "grab 13".
        for (var i = 0; i < 15; i++)
        {
            var behind = i >= 10;
            var k = behind ? i - 10 : i;
            // A per-iteration copy, because the loop variable is shared and the Play lambda would
            // otherwise see its final value of 15.
            var index = i;
            var row = new MoveRow
            {
                Label = behind ? BehindGrabs[k] : FrontGrabs[k],
                Hint = i == 0 ? "FROM THE FRONT" : i == 10 ? "FROM BEHIND" : "",
                Number = i + 1,
                Name = behind ? BehindGrabs[k] : FrontGrabs[k],
                Clip = ClipName(behind ? 0x29B7 + 2 * k : 0x29A3 + 2 * k),
                Play = () => PlayGroupMove("running", index),
            };
            running.Rows.Add(row);
            _moveRows.Add((row, $"grab {i + 1}"));
        }

        var corner = new FieldSection { Title = "Corner Attack", IsOpen = false };
        var plays = new SegmentRow
        {
            Label = "Plays",
            Set = v => { Edit(() => flags["state 94 other animation"] = v == "High Flyer"); UpdateMoveRows(); RefreshPreview(); },
        };
        // Here the flag maps the other way: true selects "High Flyer".
        plays.Start(["Heavy", "High Flyer"], CornerSometimesOther ? "High Flyer" : "Heavy");
        corner.Rows.Add(plays);
        for (var i = 0; i < 2; i++)
        {
            int index = i;
            var row = new MoveRow
            {
                Label = CornerMoves[i], Number = i + 1, Name = CornerMoves[i],
                Clip = ClipName(0x2985 + i),
                Play = () => PlayGroupMove("corner", index),
            };
            corner.Rows.Add(row);
            _moveRows.Add((row, $"corner {i + 1}"));
        }

        // Runs only once every row is registered, so all of them get updated.
        UpdateMoveRows();
        return [.. sections, running, corner];
    }
}
