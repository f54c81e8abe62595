using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

/// <summary>A mod as the import offers it: name, version, and what it changes.</summary>
public sealed class ImportModRow
{
    public required ImportMod Item { get; init; }
    public string Name => Item.Mod.Name;
    /// <summary>
    /// An empty version shows nothing rather than a bare "v"; "1.2" shows as "v1.2".
    /// </summary>
    public string Version => Item.Mod.Version.Length > 0 ? "v" + Item.Mod.Version : "";
    public string Line => Item.Mod.Contents;
}
