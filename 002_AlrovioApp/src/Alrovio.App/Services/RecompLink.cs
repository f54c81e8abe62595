using System.Diagnostics;
using Alrovio.Core.MoveFormat;

namespace Alrovio.App.Services;

/// <summary>
/// The recomp the tool works with: the folder it was linked to, where its data and the disc's files are,
/// and which version its settings program says it is. The same layout as the settings program's: the
/// data in files/ beside the programs (an installed game), or in the folder itself (a source tree).
/// </summary>
public sealed class RecompLink
{
    /// <summary>The settings program that sits in an installed game's folder.</summary>
    public const string SettingsName = "Def Jam Vendetta Recompiled Settings.exe";

    /// <summary>The disc's program, which only a recomp whose setup has read the disc has.</summary>
    public const string GameFile = "SLUS_206.39";

    /// <summary>The folder that was linked.</summary>
    public string Folder { get; }

    /// <summary>Where the recomp keeps its data: settings.toml, projects, mods, the runner.</summary>
    public string DataDir { get; }

    /// <summary>The disc's files.</summary>
    public string GameDir => Path.Combine(DataDir, "game");

    /// <summary>The recomp's settings program, when it is there.</summary>
    public string? SettingsProgram { get; }

    /// <summary>The version the settings program carries, or null without it.</summary>
    public string? Version { get; }

    private RecompLink(string folder, string dataDir)
    {
        Folder = folder;
        DataDir = dataDir;
        var program = Path.Combine(folder, SettingsName);
        if (File.Exists(program))
        {
            SettingsProgram = program;
            try
            {
                var v = FileVersionInfo.GetVersionInfo(program);
                if (v.FileMajorPart + v.FileMinorPart + v.FileBuildPart > 0)
                    Version = $"{v.FileMajorPart}.{v.FileMinorPart}.{v.FileBuildPart}";
            }
            catch { /* no version to read: said as not found */ }
        }
    }

    /// <summary>The recomp in a folder, or why the folder isn't one.</summary>
    public static (RecompLink? Link, string? Problem) Check(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return (null, "Not linked yet.");
        var full = Path.GetFullPath(folder.Trim());
        if (!Directory.Exists(full))
            return (null, $"{full} isn't there.");
        var installed = Path.Combine(full, "files");
        if (File.Exists(Path.Combine(installed, "game", GameFile)))
            return (new RecompLink(full, installed), null);
        if (File.Exists(Path.Combine(full, "game", GameFile)))
            return (new RecompLink(full, full), null);
        return (null, "It isn't the recomp's folder: there is no files\\game\\SLUS_206.39 in it (pick the folder the recomp is in, after its setup has read the disc).");
    }

    /// <summary>The game, read from the disc's files.</summary>
    public Game OpenGame() => Game.Open(GameDir);
}
