using System.Diagnostics;
using System.Text;

namespace VendettaSettings.Services;

/// <summary>
/// The game's folder: where this program sits, the files/ folder the game's data lives in, its
/// settings, saves, projects and logs, the game program once it is built, and starting it.
/// </summary>
public sealed class GameFolder
{
    /// <summary>The game's own process names: the released program and the runner a build makes.</summary>
    private static readonly string[] GameProcessNames = ["Def Jam Vendetta Recompiled", "ps2EntryRunner"];

    private static readonly string Exe = OperatingSystem.IsWindows() ? ".exe" : "";

    private GameFolder(string root)
    {
        Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string files = Path.Combine(Root, "files");
        Data = Directory.Exists(files) ? files : Root;
    }

    /// <summary>The folder this program is in, or the one VENDETTA_ROOT names (read on each call).</summary>
    public static GameFolder Find() =>
        new(Environment.GetEnvironmentVariable("VENDETTA_ROOT") is { Length: > 0 } root ? root : AppContext.BaseDirectory);

    /// <summary>The game folder, where this program is.</summary>
    public string Root { get; }

    /// <summary>Root/files in an installed game; the root itself in a source tree.</summary>
    public string Data { get; }

    /// <summary>Where the licence and the notices are.</summary>
    public string SourceRoot => Data == Root ? Root : Path.Combine(Data, "source");

    public string LogsPath => Path.Combine(Data, "logs");
    public string SettingsPath => Path.Combine(Data, "settings.toml");

    /// <summary>The original game's memory card.</summary>
    public string SavesPath => Path.Combine(Data, "game", "mc0");
    public bool HasSave => Directory.Exists(Path.Combine(SavesPath, "BASLUS-20639GAMEDATA"));

    /// <summary>The disc was read: its program is in game/.</summary>
    public bool HasGame => File.Exists(ElfPath);
    private string ElfPath => Path.Combine(Data, "game", "SLUS_206.39");

    /// <summary>The game program, the most recently built one if there are several; null before it is built.</summary>
    public string? GameExe
    {
        get
        {
            string[] candidates =
            [
                Path.Combine(Data, "Def Jam Vendetta Recompiled" + Exe),
                Path.Combine(Data, "PS2Recomp", "out", "fast", "ps2xRuntime", "ps2EntryRunner" + Exe),
                Path.Combine(Data, "PS2Recomp", "out", "runtime", "ps2xRuntime", "ps2EntryRunner" + Exe),
            ];
            return candidates.Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }
    }

    public bool NeedsSetup => !HasGame || GameExe == null;

    /// <summary>Free space on the drive the folder is on, in GB; -1 when it can't be told.</summary>
    public double FreeSpaceGb
    {
        get
        {
            try
            {
                var drive = DriveInfo.GetDrives()
                    .Where(d => d.IsReady && Root.StartsWith(d.RootDirectory.FullName, OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    .MaxBy(d => d.RootDirectory.FullName.Length);
                return drive is null ? -1 : drive.AvailableFreeSpace / 1e9;
            }
            catch { return -1; }
        }
    }

    // ---- the disc ---------------------------------------------------------------------------

    /// <summary>
    /// Null when the file is the USA disc (SLUS-20639), else why it isn't. An .iso is read: its
    /// SYSTEM.CNF names the disc's program. A .chd is compressed, so only its header is checked
    /// here and the setup reads the rest.
    /// </summary>
    public Task<string?> CheckDiscAsync(string path) => Task.Run(() =>
    {
        try
        {
            if (!File.Exists(path)) return "That file isn't there.";
            using var file = File.OpenRead(path);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".chd")
            {
                var magic = new byte[8];
                return file.Read(magic) == 8 && Encoding.ASCII.GetString(magic) == "MComprHD"
                    ? null : "That isn't a .chd disc image: the file doesn't start like one.";
            }
            if (ext != ".iso") return "Choose the disc as an .iso or .chd file.";

            byte[] Sector(long lba, int length)
            {
                var bytes = new byte[length];
                file.Position = lba * 2048;
                file.ReadExactly(bytes);
                return bytes;
            }
            var volume = Sector(16, 2048);
            if (volume[0] != 1 || Encoding.ASCII.GetString(volume, 1, 5) != "CD001")
                return "That isn't a disc image this can read: it has no ISO 9660 volume.";
            var root = Sector(BitConverter.ToUInt32(volume, 156 + 2), (int)BitConverter.ToUInt32(volume, 156 + 10));
            for (int at = 0; at < root.Length;)
            {
                int length = root[at];
                if (length == 0) { at = (at / 2048 + 1) * 2048; continue; }
                string name = Encoding.ASCII.GetString(root, at + 33, root[at + 32]).Split(';')[0];
                if (name.Equals("SYSTEM.CNF", StringComparison.OrdinalIgnoreCase))
                {
                    var cnf = Encoding.ASCII.GetString(Sector(BitConverter.ToUInt32(root, at + 2),
                        (int)Math.Min(4096, BitConverter.ToUInt32(root, at + 10))));
                    string boot = cnf.Split('\n').Select(l => l.Trim())
                        .FirstOrDefault(l => l.StartsWith("BOOT2", StringComparison.OrdinalIgnoreCase)) ?? "";
                    string program = boot.Split('\\').Last().Split(';')[0].Trim();
                    if (program.Equals("SLUS_206.39", StringComparison.OrdinalIgnoreCase)) return null;
                    return program.Length == 0
                        ? "That isn't a PlayStation 2 game disc."
                        : $"That's another disc ({program.Replace('_', '-').Replace(".", "")}): this needs Def Jam Vendetta for the USA, SLUS-20639.";
                }
                at += length;
            }
            return "That isn't a PlayStation 2 game disc: it has no SYSTEM.CNF.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "The file couldn't be read: " + e.Message;
        }
    });

    // ---- the recomp's setup -----------------------------------------------------------------

    /// <summary>The recomp's setup program, shipped in files/.</summary>
    private string SetupProgram => Path.Combine(Data, "setup" + Exe);

    /// <summary>
    /// The setup: with a disc it reads it first; without, it goes on from the disc read before
    /// (a retry, or the rebuild after an update). Its output is the protocol SetupViewModel reads.
    /// </summary>
    public ProcessStartInfo SetupStart(string? disc = null)
    {
        var start = Setup();
        if (disc != null)
        {
            start.ArgumentList.Add("--disc");
            start.ArgumentList.Add(disc);
        }
        return start;
    }

    /// <summary>The setup rebuilding the game from files that were copied in by hand.</summary>
    public ProcessStartInfo RebuildAfterCopyStart()
    {
        var start = Setup();
        start.ArgumentList.Add("--rebuild");
        return start;
    }

    private ProcessStartInfo Setup() => new(SetupProgram)
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        WorkingDirectory = Data,
    };

    // ---- playing ----------------------------------------------------------------------------

    /// <summary>What the game is started with: the disc's program, and the project ("" the original game).</summary>
    public string PlayArguments(string project) => $"\"{ElfPath}\" --project \"{project}\"";

    /// <summary>Starts the game on a project; null, or why it didn't start.</summary>
    public string? Play(string project, out Process game)
    {
        game = null!;
        if (IsGameRunning()) return "The game is already running.";
        if (GameExe is not { } exe) return "The game isn't built yet: run the setup first.";
        try
        {
            Directory.CreateDirectory(LogsPath);
            game = Process.Start(new ProcessStartInfo(exe, PlayArguments(project))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                WorkingDirectory = Data,
            })!;
            var err = OpenRunLog(Path.Combine(LogsPath, "game.log.err"));
            var started = game;
            _ = Task.Run(async () =>
            {
                using (err)
                {
                    string? line;
                    while ((line = await started.StandardError.ReadLineAsync()) != null) err.WriteLine(line);
                }
            });
            return null;
        }
        catch (Exception e)
        {
            return "The game couldn't be started: " + e.Message;
        }
    }

    public static bool IsGameRunning()
    {
        foreach (var name in GameProcessNames)
        {
            var found = Process.GetProcessesByName(name);
            foreach (var p in found) p.Dispose();
            if (found.Length > 0) return true;
        }
        return false;
    }

    // ---- shortcuts --------------------------------------------------------------------------

    /// <summary>
    /// The game's shortcut in this folder, and with <paramref name="desktop"/> the game's and this
    /// program's on the desktop (<paramref name="where"/> stands in for it). Null, or what went wrong.
    /// </summary>
    public string? CreateShortcuts(bool desktop, string? where)
    {
        if (GameExe is not { } exe) return "The shortcuts weren't made: the game isn't built.";
        try
        {
            Shortcut(Path.Combine(Root, "Def Jam Vendetta Recompiled"), exe, PlayArguments(""));
            if (!desktop) return null;
            string folder = where ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (folder.Length == 0 || !Directory.Exists(folder)) return "The desktop shortcuts weren't made: there is no desktop folder.";
            Shortcut(Path.Combine(folder, "Def Jam Vendetta Recompiled"), exe, PlayArguments(""));
            Shortcut(Path.Combine(folder, "Def Jam Vendetta Recompiled Settings"), SettingsProgram, "");
            return null;
        }
        catch (Exception e)
        {
            return "The shortcuts weren't made: " + e.Message;
        }
    }

    /// <summary>A desktop shortcut that plays one project; null, or what went wrong.</summary>
    public string? CreateProjectShortcut(string project)
    {
        if (GameExe is not { } exe) return "The game isn't built yet.";
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (desktop.Length == 0 || !Directory.Exists(desktop)) return "There is no desktop folder to put it on.";
        try
        {
            Shortcut(Path.Combine(desktop, "Def Jam Vendetta Recompiled - " + (project.Length > 0 ? project : "Original game")),
                exe, PlayArguments(project));
            return null;
        }
        catch (Exception e)
        {
            return "The shortcut couldn't be made: " + e.Message;
        }
    }

    /// <summary>This program: the one in the folder, else the one running.</summary>
    private string SettingsProgram =>
        File.Exists(Path.Combine(Root, Updater.ProgramName)) ? Path.Combine(Root, Updater.ProgramName)
            : Environment.ProcessPath ?? Path.Combine(Root, Updater.ProgramName);

    /// <summary>A .lnk on Windows, a .desktop launcher elsewhere.</summary>
    private void Shortcut(string path, string target, string arguments)
    {
        if (OperatingSystem.IsWindows())
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic link = shell.CreateShortcut(path + ".lnk");
            link.TargetPath = target;
            link.Arguments = arguments;
            link.WorkingDirectory = Data;
            link.Save();
            return;
        }
        File.WriteAllText(path + ".desktop",
            "[Desktop Entry]\nType=Application\nName=" + Path.GetFileName(path) +
            "\nExec=\"" + target + "\" " + arguments + "\nPath=" + Data + "\nTerminal=false\n");
        File.SetUnixFileMode(path + ".desktop", File.GetUnixFileMode(path + ".desktop") | UnixFileMode.UserExecute);
    }

    // ---- opening ----------------------------------------------------------------------------

    /// <summary>Opens a folder, file or web page the way the system does.</summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch { /* nothing to open it with */ }
    }

    /// <summary>Opens a text file, which may have no extension (LICENSE).</summary>
    public static void OpenText(string path)
    {
        if (!OperatingSystem.IsWindows()) { Open(path); return; }
        try { Process.Start(new ProcessStartInfo("notepad.exe", $"\"{path}\""))?.Dispose(); }
        catch { }
    }

    /// <summary>A fresh log for one run, written as it goes.</summary>
    public static StreamWriter OpenRunLog(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return new StreamWriter(path, append: false) { AutoFlush = true };
    }
}
