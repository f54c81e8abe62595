using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alrovio.App.Services;

/// The Blender add-on, carried inside the program as resources, so it can be written out as an
/// installable archive without a repository or a build. Its name and version are read from the manifest.
public static class BlenderPlugin
{
    static readonly System.Reflection.Assembly Me = typeof(BlenderPlugin).Assembly;
    const string Prefix = "plugin/";

    static string Text(string resource)
    {
        // A missing resource throws rather than giving empty text.
        using var data = Me.GetManifestResourceStream(resource) ?? throw new InvalidOperationException(resource + " isn't in the program");
        using var read = new StreamReader(data, Encoding.UTF8);
        return read.ReadToEnd();
    }

    /// A single "key = "value"" line, the way the manifest and only the manifest is written; pulling in a TOML library for two of its key names is more machinery than two keys need.
    static string Manifest(string key) =>
        Regex.Match(Text(Prefix + "blender_manifest.toml"), "^" + key + "\\s*=\\s*\"([^\"]+)\"", RegexOptions.Multiline) is { Success: true } m ? m.Groups[1].Value : "";

    public static string Name => Manifest("name");
    /// <summary>
    /// Each of these reads the manifest again. A key it doesn't hold gives "".
    /// </summary>
    public static string Version => Manifest("version");
    /// "4.2.0" as the manifest writes it; only "4.2" is shown and matched.
    public static string BlenderMin
    {
        get
        {
            var parts = Manifest("blender_version_min").Split('.');
            // "4.2.0" becomes "4.2". A value with fewer than two parts comes back as it was.
            return parts.Length >= 2 ? parts[0] + "." + parts[1] : string.Join('.', parts);
        }
    }

    /// When the files below were last written, read from plugin-released.txt each time it is asked for.
    public static DateOnly Released =>
        DateOnly.ParseExact(Text("plugin-released.txt").Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public static string ZipName => "djv-recompiled-plugin-v" + Version + ".zip";

    /// Every file of the add-on, named as it is inside the archive, in ordinal order.
    public static IEnumerable<string> Files =>
        Me.GetManifestResourceNames()
            .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal))
            .Select(n => n[Prefix.Length..])
            .Order(StringComparer.Ordinal);

    /// Writes the add-on's archive, every file under djv_recompiled/ with \ turned into /.
    /// With recompFolder, a kit.json holding its full path is added beside the add-on's files.
    /// The archive is written completely to a temporary file first and then moved into place.
    public static void WriteZip(string path, string? recompFolder)
    {
        // The path is left as it was until the complete archive is moved over it.
        var part = path + ".tmp";
        using (var z = new ZipArchive(File.Create(part), ZipArchiveMode.Create))
        {
            foreach (var name in Files)
            {
                // Entry names always use /, whatever separator the resource name holds.
                using var to = z.CreateEntry("djv_recompiled/" + name.Replace('\\', '/'), CompressionLevel.Optimal).Open();
                using var from = Me.GetManifestResourceStream(Prefix + name)!;
                from.CopyTo(to);
            }
            if (!string.IsNullOrEmpty(recompFolder))
            {
                // Written as UTF-8 without a byte-order mark.
                using var kit = new StreamWriter(z.CreateEntry("djv_recompiled/kit.json", CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
                kit.Write(JsonSerializer.Serialize(new Dictionary<string, string> { ["recomp"] = Path.GetFullPath(recompFolder) }, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
        File.Move(part, path, overwrite: true);
    }
}
