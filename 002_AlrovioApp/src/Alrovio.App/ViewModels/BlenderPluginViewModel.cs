using Alrovio.App.Services;
using System.Globalization;

namespace Alrovio.App.ViewModels;

/// <summary>
/// The Blender plugin panel: its version, its release date, what Blender it needs,
/// and the one button that puts it on disk.
/// </summary>
public sealed class BlenderPluginViewModel
{
    private readonly MainViewModel _main;

    public BlenderPluginViewModel(MainViewModel main) => _main = main;

    /// <summary>The plugin's own name.</summary>
    public string Name => BlenderPlugin.Name;

    public string VersionLine => $"Version v{BlenderPlugin.Version}";
    /// <summary>
    /// A fixed culture keeps the date in day, short month, four-digit year form whatever the user's
    /// settings.
    /// </summary>
    public string ReleasedLine => $"Released {BlenderPlugin.Released.ToString("d MMM yyyy", CultureInfo.GetCultureInfo("en-GB"))}";
    public string BlenderLine => $"Blender {BlenderPlugin.BlenderMin} and newer";
    public string ZipName => BlenderPlugin.ZipName;

    /// <summary>
    /// Writes the plugin, whole, to the chosen place: linked to the recomp, the original folder goes with it;
    /// not linked, the plugin asks for it afterwards.
    /// </summary>
    public void Save(string path)
    {
        try
        {
            // With no link the folder is null and the zip is written without it.
            BlenderPlugin.WriteZip(path, _main.Link?.Folder);
            _main.Message = _main.Link != null
                ? $"{Path.GetFileName(path)} saved. In Blender: Edit, Preferences, Get Extensions, Install from Disk."
                : $"{Path.GetFileName(path)} saved, without the original folder (the recomp isn't linked): the plugin asks for it.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file and access errors become a message; any other exception leaves Save.
            _main.Message = "The plugin couldn't be saved: " + ex.Message;
        }
    }
}
