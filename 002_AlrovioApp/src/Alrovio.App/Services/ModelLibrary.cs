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

    public string BareName => Path.GetFileNameWithoutExtension(File).Equals("model", StringComparison.OrdinalIgnoreCase) ? FolderName : Path.GetFileNameWithoutExtension(File);

    public bool IsGltf => ModelLibrary.IsGltf(File);

    public string Format => IsGltf ? "glTF" : "game format";

    /// <summary>
    /// The textures folder inside the model's own folder.
    /// </summary>
    public string TexturesFolder => Path.Combine(Folder, "textures");

    public DateTime Added => System.IO.File.GetLastWriteTime(File);
}
