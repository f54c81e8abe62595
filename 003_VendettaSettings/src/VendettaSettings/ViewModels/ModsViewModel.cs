using System.Diagnostics;
using System.IO;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

/// <summary>
/// What the recomp needs for mods: the mod kit.
/// </summary>
public sealed class ModsViewModel
{
    /// <summary>Where the shipped mod kit lives, relative to the game folder's root.</summary>
    public const string ShippedModKit = @"Mod kit\alrovio.exe";

    private readonly GameFolder _folder;
    private readonly Action<string> _say;

    public ModsViewModel(GameFolder folder, Action<string> say)
    {
        _folder = folder;
        _say = say;
    }

    /// <summary>The mod kit ships with the recomp; a previously picked one still works.</summary>
    internal string? ModKit
    {
        get
        {
            // Any I/O failure here yields null, so HasModKit reads false instead of throwing.
            try
            {
                // The shipped kit wins over a path stored in mod-kit.txt.
                string shipped = Path.Combine(_folder.Root, ShippedModKit);
                if (File.Exists(shipped)) return shipped;
                string custom = Path.Combine(_folder.Data, "mod-kit.txt");
                // Trimmed so a trailing newline in the file doesn't spoil the path; a missing or
                // blank file counts as no pick.
                string path = File.Exists(custom) ? File.ReadAllText(custom).Trim() : "";
                return path.Length > 0 && File.Exists(path) ? path : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Checks the disk again on every read.
    /// </summary>
    public bool HasModKit => ModKit is not null;

    /// <summary>Open the mod kit on that project.</summary>
    public void OpenModKitOn(string project)
    {
        // Read once so the check and the launch use the same path.
        string? kit = ModKit;
        if (kit is null)
        {
            _say("The mod kit wasn't found: open the mod kit once and link it to this recomp (Linked games).");
            return;
        }

        try
        {
            ProcessStartInfo start = new()
            {
                FileName = kit,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(kit)
            };
            // ArgumentList passes each entry as one argument, so a project path with spaces stays
            // whole.
            start.ArgumentList.Add("--project");
            start.ArgumentList.Add(project);
            Process.Start(start);
        }
        catch (Exception ex)
        {
            _say("The mod kit couldn't be started: " + ex.Message);
        }
    }
}
