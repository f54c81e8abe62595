using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;

/// <summary>One character in the list on the edit page.</summary>
public sealed class InstalledRow
{
    public required InstalledCopy Copy { get; init; }
    /// <summary>
    /// Upper-cased only for display; Copy.Name keeps its own spelling.
    /// </summary>
    public string Name => Copy.Name.ToUpperInvariant();
    public required string Kind { get; init; }
    public required string Source { get; init; }
    public bool IsCustom { get; init; }
    public required string Line { get; init; }
    public bool IsOn { get; init; }

    /// <summary>What is wrong with it.
    /// Empty for a copy nothing complained about, so the list says nothing
    /// about the ones that need no attention.</summary>
    public string Warn { get; init; } = "";
    public bool HasWarn => Warn.Length > 0;
    public bool NoWarn => Warn.Length == 0;   // "nothing wrong" beside the light

    public InstalledCopy? FixCopy { get; init; }
    /// <summary>
    /// Empty when there is no copy to turn on, and HasFix is then false, so the view can hide the
    /// button rather than show blank text.
    /// </summary>
    public string FixText => FixCopy is null ? "" : $"Turn on {FixCopy.Name.ToUpperInvariant()}";
    public bool HasFix => FixCopy is not null;
    public bool HasUpdate { get; init; }
}
