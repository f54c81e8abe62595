/*
 * Describes a game move slot for display: record number, name, kind, optional folder and an
 * animation count worded as singular or plural text.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrovio.Core;

namespace Alrovio.App.ViewModels;

// A row of the game's own move slots.
public sealed class GameMoveRow
{
    public required int Record { get; init; }
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required int Animations { get; init; }

    public string? Folder { get; init; }
    public string AnimationsText =>
        Animations == 1 ? "1 animation" : $"{Animations} animations";
}
