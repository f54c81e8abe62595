/*
 * Holds init-only data for mod list rows and category filter chips, with each row or chip carrying
 * its actions as IRelayCommand values. Every required member must be set in the object initializer
 * when a row or chip is created.
 */
using CommunityToolkit.Mvvm.Input;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

/// <summary>
/// One row in the list — installed or not.
/// </summary>
public sealed class ModRow
{
    public ModInfo? Mod { get; init; }
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required string Line { get; init; }
    public required bool IsOn { get; init; }
    public required bool IsBad { get; init; }
    public required bool IsNeeded { get; init; }
    public required bool CanUp { get; init; }
    public required bool CanDown { get; init; }

    public string FixText { get; init; } = "";

    /// <summary>
    /// Optional: when it is left null, HasFix reports false, and FixText keeps its empty default.
    /// </summary>
    public IRelayCommand? Fix { get; init; }
    public required IRelayCommand Toggle { get; init; }
    public required IRelayCommand Up { get; init; }
    public required IRelayCommand Down { get; init; }
    public required IRelayCommand Remove { get; init; }
    public bool HasFix => Fix is not null;

    /// <summary>
    /// A row without a ModInfo stands for a mod that is not installed.
    /// </summary>
    public bool IsInstalled => Mod is not null;
    /// <summary>
    /// For example, IsOn true with Name "Foo" gives "Turn off Foo".
    /// </summary>
    public string ToggleTip => (IsOn ? "Turn off " : "Turn on ") + Name;
}

/// <summary>
/// One category button for filtering the list.
/// </summary>
public sealed class CategoryChip
{
    public required string Label { get; init; }
    public required bool IsOn { get; init; }
    public required IRelayCommand Pick { get; init; }
}
