using System.IO;
using System.Text.Json;

namespace Alrovio.App.Services;

/// <summary>
/// A model in the per-user character model library: its folder and
/// its model file.
/// </summary>
public sealed class ModelItem
{
    /// <summary>
    /// The model's own folder.
    /// </summary>
    public required string Folder { get; init; }

    /// <summary>
    /// The model's file.
    /// </summary>
    public required string File { get; init; }

    /// <summary>
    /// The folder's own name.
    /// </summary>
    public string FolderName => Path.GetFileName(Folder);

    /// <summary>
    /// What the model is called: the model file's own name, or the
    /// folder's where the file is just called model, with the file's
    /// extension.
    /// </summary>
    public string Name => BareName + Path.GetExtension(File);

    /// <summary>
    /// The comparison ignores case. For example, "model.wrs" in folder "Ace" gives the bare name
    /// "Ace" and the Name "Ace.wrs".
    /// </summary>
    public string BareName => Path.GetFileNameWithoutExtension(File).Equals("model", StringComparison.OrdinalIgnoreCase) ? FolderName : Path.GetFileNameWithoutExtension(File);

    public bool IsGltf => ModelLibrary.IsGltf(File);

    public string Format => IsGltf ? "glTF" : "game format";

    /// <summary>
    /// The textures folder inside the model's own folder.
    /// </summary>
    public string TexturesFolder => Path.Combine(Folder, "textures");

    public DateTime Added => System.IO.File.GetLastWriteTime(File);
}

/// <summary>
/// The character models the tool has (models, in the tool's home): a folder each, holding the model file,
/// a glTF's own buffers and pictures, and the textures that came beside it. A wrestler's attire points
/// at the folder by its name.
/// </summary>
public static class ModelLibrary
{
    /// <summary>What a character model can come as: the game's format, or glTF.</summary>
    public static readonly IReadOnlyList<string> Extensions = [".wrs", ".gltf", ".glb"];

    public static bool IsGltf(string file)
        => Path.GetExtension(file).ToLowerInvariant() is ".gltf" or ".glb";

    /// <summary>The files a .gltf names beside itself (its buffers and pictures), as paths relative to it.</summary>
    public static IEnumerable<string> GltfFiles(string file)
    {
        var found = new List<string>();
        // Only a .gltf is read. Any other model file yields an empty list.
        if (!Path.GetExtension(file).Equals(".gltf", StringComparison.OrdinalIgnoreCase)) return found;
        try
        {
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(file));
            foreach (var list in new[] { "buffers", "images" })
                if (doc.RootElement.TryGetProperty(list, out var items) && items.ValueKind == JsonValueKind.Array)
                    foreach (var item in items.EnumerateArray())
                        if (item.TryGetProperty("uri", out var uri) && uri.GetString() is { Length: > 0 } u
                            && !u.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && !u.Contains("://"))
                        {
                            // Escapes are undone and forward slashes become the platform
                            // separator. For example, "img/skin%20a.png" becomes "img" + separator
                            // + "skin a.png".
                            var relative = Uri.UnescapeDataString(u).Replace('/', Path.DirectorySeparatorChar);
                            // Only what lies within its own folder travels with it.
                            if (!Path.IsPathRooted(relative) && !relative.Split(Path.DirectorySeparatorChar).Contains(".."))
                                found.Add(relative);
                        }
        }
        catch (JsonException) { }
        catch (IOException) { }
        // When parsing or reading fails partway, whatever was found before that is still returned.
        // A file named twice appears once.
        return found.Distinct().ToList();
    }

    /// <summary>Every model, in name order.</summary>
    public static List<ModelItem> List(ToolHome home)
    {
        var items = new List<ModelItem>();
        // A models folder that doesn't exist yet gives an empty list, not an error.
        if (!Directory.Exists(home.Models)) return items;
        foreach (var dir in Directory.GetDirectories(home.Models))
            if (Read(dir) is { } item) items.Add(item);
        // Sorted by Name including its extension, ignoring case under the current culture.
        items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return items;
    }

    /// <summary>The model an attire names by its folder, or null (also for one of the game's attires).</summary>
    public static ModelItem? Find(ToolHome home, string? key)
        => !string.IsNullOrEmpty(key) && !GamePick.IsPick(key) && !key.Contains('/') && !key.Contains('\\') && !key.StartsWith('.')
            ? Read(Path.Combine(home.Models, key))
            : null;

    private static ModelItem? Read(string dir)
    {
        // Dot-named folders, such as the .adding and .copying scratch folders, are never taken as
        // models.
        if (!Directory.Exists(dir) || Path.GetFileName(dir).StartsWith('.')) return null;
        // Takes the first file whose extension, in any case, is a model extension, in whatever
        // order GetFiles returns.
        var file = Directory.GetFiles(dir).FirstOrDefault(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        return file is null ? null : new ModelItem { Folder = dir, File = file };
    }

    private static void CheckFile(string file)
    {
        if (!System.IO.File.Exists(file)) throw new InvalidOperationException("That file isn't there.");
        if (!Extensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
            throw new InvalidOperationException("A model is a " + string.Join(", ", Extensions) + " file.");
    }

    // The file, what a glTF names beside it, and a textures folder beside it, into a folder being put together.
    private static void CopyIn(string file, string dir)
    {
        System.IO.File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        // The files a glTF names are resolved against the source file's own folder.
        var from = Path.GetDirectoryName(Path.GetFullPath(file))!;
        foreach (var part in GltfFiles(file))
            if (System.IO.File.Exists(Path.Combine(from, part)))
            {
                // Subfolders in a named path are recreated. For example, "img/skin.png" lands in
                // dir/img.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, part))!);
                System.IO.File.Copy(Path.Combine(from, part), Path.Combine(dir, part), overwrite: true);
            }
        // Only a game-format model brings along a textures folder found beside it.
        if (ArenaModelLibrary.TexturesBeside(file) is { } textures && !IsGltf(file))
            WorkLibrary.CopyDir(textures, Path.Combine(dir, "textures"));
    }

    private static string FreeFolder(ToolHome home, string name)
    {
        // An empty name falls back to "model".
        var folder = ModExport.SafeName(name.Length > 0 ? name : "model");
        var dir = Path.Combine(home.Models, folder);
        // When "Ace" is taken, the folder becomes "Ace 2", then "Ace 3", and so on.
        for (var n = 2; Directory.Exists(dir); n++) dir = Path.Combine(home.Models, $"{folder} {n}");
        return dir;
    }

    /// <summary>Brings a model in, into a folder of its own named after it (or after name).</summary>
    public static ModelItem Add(ToolHome home, string file, string? name = null)
    {
        CheckFile(file);
        var dir = FreeFolder(home, (name ?? Path.GetFileNameWithoutExtension(file)).Trim());
        // Nothing is left in place when it can't be brought all the way in.
        var scratch = Path.Combine(home.Models, ".adding");
        if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        Directory.CreateDirectory(scratch);
        CopyIn(file, scratch);
        Directory.Move(scratch, dir);
        return Read(dir) ?? throw new InvalidOperationException("The model couldn't be read back.");
    }

    /// <summary>Another file in its place: the folder, so the name the attires know it by, stays.</summary>
    public static ModelItem Replace(ModelItem item, string file)
    {
        CheckFile(file);
        // The old folder is deleted only after the new copy is complete. Its name stays the same,
        // so the attires that point at it still find it.
        var scratch = item.Folder + ".replacing";
        if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        Directory.CreateDirectory(scratch);
        CopyIn(file, scratch);
        Directory.Delete(item.Folder, true);
        Directory.Move(scratch, item.Folder);
        return Read(item.Folder) ?? throw new InvalidOperationException("The model couldn't be read back.");
    }

    /// <summary>Null when the name (with the file's ending ext) can be taken, else why not.</summary>
    public static string? CheckName(ToolHome home, string name, string ext, ModelItem? renaming = null)
    {
        name = name.Trim();
        if (name.Length == 0) return "A name is needed.";
        // Both the platform's invalid characters and this fixed set are refused, so the rule is
        // the same on every platform.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            return "A name can't have any of these: \\ / : * ? \" < > |";
        // The check compares Name including its extension, so "Ace.wrs" and "Ace.gltf" can both
        // exist. The model being renamed never clashes with itself.
        if (List(home).Any(m => m.Folder != renaming?.Folder && m.Name.Equals(name + ext, StringComparison.OrdinalIgnoreCase)))
            return "Another model in the tool is called " + name + ext + ": type another name.";
        return null;
    }

    /// <summary>Another name like the model's that isn't taken, for its copy.</summary>
    public static string FreeName(ToolHome home, ModelItem item)
    {
        var ext = Path.GetExtension(item.File);
        var root = item.BareName.Trim();
        var at = root.LastIndexOf(' ');
        var n = 2;
        // A trailing positive number is continued. "Ace 3" leads to a try of "Ace 4", while "Ace"
        // or "Ace 0" starts at 2, giving "Ace 2" or "Ace 0 2".
        if (at > 0 && int.TryParse(root[(at + 1)..], out var done) && done > 0) { n = done + 1; root = root[..at]; }
        // After 1000 taken tries, the root is returned as it is.
        for (var i = n; i < n + 1000; i++) if (CheckName(home, root + " " + i, ext) is null) return root + " " + i;
        return root;
    }

    /// <summary>A copy under another name, with all that came with the model.</summary>
    public static ModelItem Duplicate(ToolHome home, ModelItem item, string name)
    {
        name = name.Trim();
        var dir = FreeFolder(home, name);
        var scratch = Path.Combine(home.Models, ".copying");
        if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        WorkLibrary.CopyDir(item.Folder, scratch);
        // The copied model file takes the new name, so Name follows it even when the original file
        // was called model. The folder may still get a suffix, such as "Ace 2".
        System.IO.File.Move(Path.Combine(scratch, Path.GetFileName(item.File)), Path.Combine(scratch, name + Path.GetExtension(item.File)));
        Directory.Move(scratch, dir);
        return Read(dir) ?? throw new InvalidOperationException("The copy couldn't be read back.");
    }

    /// <summary>The model renamed, its file and folder too; the attires that use it follow.</summary>
    public static ModelItem Rename(ToolHome home, ModelItem item, string name)
    {
        name = name.Trim();
        var file = Path.Combine(item.Folder, name + Path.GetExtension(item.File));
        // The comparison is ordinal, so a change of case alone still moves the file.
        if (!file.Equals(item.File, StringComparison.Ordinal)) System.IO.File.Move(item.File, file);
        var folder = FolderNames.Follow(item.Folder, name);
        // Attires are updated only when the folder name actually changed.
        if (folder != item.Folder) RosterLibrary.ModelMoved(home, item.FolderName, Path.GetFileName(folder));
        return Read(folder) ?? throw new InvalidOperationException("The model couldn't be read back.");
    }

    /// <summary>The model's folder and all in it.</summary>
    public static void Delete(ModelItem item) => Directory.Delete(item.Folder, true);
}
