namespace Alrovio.App.Services;

/// <summary>The kinds of picture the tool keeps: a wrestler's three, then an arena's three (IsStage is
/// kind >= StagePicture, so the order counts).</summary>
public enum PictureKind { Render, Icon, Logo, StagePicture, StageThumbnail, StageName }

/// <summary>One picture in the tool's pictures folder: its kind, by the folder it is in, and its file.</summary>
public sealed class PictureItem
{
    public required PictureKind Kind { get; init; }
    public required string File { get; init; }

    /// <summary>How an attire or an arena names it: its kind's folder and its file, "renders/BIG.png".</summary>
    public string Key => Path.GetFileName(Path.GetDirectoryName(File)) + "/" + Path.GetFileName(File);

    public string Name => Path.GetFileName(File);

    public string BareName => Path.GetFileNameWithoutExtension(File);
}
