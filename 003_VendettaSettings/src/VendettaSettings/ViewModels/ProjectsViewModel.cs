/*
 * Backs the play card's project chooser and its single dialog box. Reload builds Choices from the
 * game folder and selects a row. Changing Selected refreshes the card's dependent properties,
 * writes the key to the settings file unless read-only, and raises PickedChanged. Each box command
 * (New, Copy, Rename, Delete, Export, PickImport) fills its fields and then sets Dialog. Confirm
 * dispatches on Dialog to a Projects or ProjectShare call: a returned message stays open as
 * DialogError; success closes the box and, except for Export, reloads onto the resulting project.
 * An import plan is held until it is confirmed or cancelled, then passed to ProjectShare.Discard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

// The play card's project chooser, plus the little box for making, copying, renaming, deleting,
// exporting or importing one. The pick is written to the game's settings as soon as it changes.
public partial class ProjectsViewModel : ObservableObject
{
    /// <summary>
    /// None means no box is shown. Every other value decides which Is* flags, title, confirm text
    /// and width the view sees.
    /// </summary>
    public enum DialogKind { None, New, Copy, Rename, Delete, Export, Import }

    /// <summary>
    /// Reload fills this list and always puts the original game (empty Key) at index 0, so the
    /// Choices[0] fallbacks have a row to land on.
    /// </summary>
    public ObservableCollection<PlayChoice> Choices { get; } = [];

    /// <summary>
    /// Setting this runs OnSelectedChanged, which is where the saved choice is written.
    /// </summary>
    [ObservableProperty] private PlayChoice? _selected;
    /// <summary>
    /// Every property computed from Dialog has to appear in this list, or the view keeps its stale
    /// value when the box kind changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogOpen),
        nameof(IsNameDialog), nameof(IsNew), nameof(IsCopy), nameof(IsRename), nameof(IsDelete),
        nameof(IsExport), nameof(IsImport), nameof(ShowConfirm), nameof(ShowFolderHint),
        nameof(DialogWidth), nameof(DialogTitle), nameof(ConfirmText))]
    private DialogKind _dialog = DialogKind.None;
    /// <summary>
    /// Changes go through OnDialogNameChanged, which clears the error and refreshes the import
    /// hints.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FolderHint))] private string _dialogName = "";
    [ObservableProperty] private string _dialogError = "";
    /// <summary>
    /// When true, New passes SaveSource's key to Projects.Create; when false it passes null.
    /// EmptyCard exposes the same flag inverted.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EmptyCard))] private bool _copySave;
    [ObservableProperty] private SaveSource? _saveSource;
    /// <summary>
    /// Stays null unless the picture actually decoded (see SetNewPicture), so HasNewPicture also
    /// means NewPicture holds a bitmap.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNewPicture), nameof(NoNewPicture))]
    private string? _newPicturePath;
    [ObservableProperty] private Bitmap? _newPicture;

    // Exporting one project, and importing one.
    public ObservableCollection<SaveSource> SaveSources { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ExportPathExists))] private string _exportPath = "";
    /// <summary>
    /// This field isn't observable, so Export raises the Export* properties by hand after replacing
    /// the plan.
    /// </summary>
    private ExportPlan? _export;
    [ObservableProperty] private bool _exportSaves;

    public ObservableCollection<ImportModRow> ImportMods { get; } = [];
    [ObservableProperty] private bool _importUseSaves = true;
    /// <summary>
    /// Filled by PickImport and released through DropImport on cancel or on a successful import.
    /// </summary>
    private ImportPlan? _import;

    private readonly GameFolder _folder;
    private readonly bool _readOnly;
    /// <summary>
    /// Polled by Busy before any change to projects on disk.
    /// </summary>
    private readonly Func<bool> _gameRunning;
    private readonly Action<string> _say;
    /// <summary>
    /// While set, OnSelectedChanged returns early. Rebuilding the list therefore neither rewrites
    /// the settings file nor raises PickedChanged.
    /// </summary>
    private bool _reloading;

    public ProjectsViewModel(GameFolder folder, bool readOnly, Func<bool> gameRunning, Action<string> say)
    {
        _folder = folder;
        _readOnly = readOnly;
        _gameRunning = gameRunning;
        _say = say;
        // Starts on the project key that is already saved in the game's settings.
        Reload(GameSettings.LoadProject(folder.SettingsPath));
    }

    // The first row is always the original game; the rest are whatever Projects.List finds.
    // A saved choice that no longer exists lands on the original game.
    public void Reload(string pick)
    {
        // This flag has to be raised before Clear, because clearing and refilling the list can
        // move the selection.
        _reloading = true;
        Choices.Clear();
        Choices.Add(new PlayChoice
        {
            Key = "",
            Name = "Original game",
            Line = "As it came on the disc · no mods · " + (_folder.HasSave ? "saved" : "no save yet"),
            Mods = [],
            SaveLine = _folder.HasSave ? "Saved · game\\mc0" : "No save yet",
            SavesPath = _folder.SavesPath,
            Folder = _folder.Data,
        });
        // Each project's mods are looked up against the installed list, so a mod that is switched
        // on but not installed can be flagged by name.
        foreach (var p in Projects.List(_folder))
        {
            var installed = ProjectMods.List(_folder, p.Name);
            // Pending faults first: what the launcher said the last time this project was played.
            var problems = KitStatus(p.Folder)
                ?? [.. ProjectCheck.Problems(_folder, p.Name).Select(x => x.Text)];
            // Mods whose names start with "original." are left out of both the count and the
            // numbered list.
            var withoutOriginal = p.Mods.Where(m => !m.StartsWith("original.", StringComparison.OrdinalIgnoreCase)).ToList();
            // Three mods give "3 mods · saved" or "3 mods · no save yet"; zero mods gives "no mods
            // on".
            var count = withoutOriginal.Count switch { 0 => "no mods on", 1 => "1 mod", _ => $"{withoutOriginal.Count} mods" };
            // Mods become lines such as "1.  Name". A mod with no installed match keeps its raw id
            // plus "  (not installed)".
            Choices.Add(new PlayChoice
            {
                Key = p.Name,
                Name = p.Name,
                Line = count + " · " + (p.HasSave ? "saved" : "no save yet"),
                Picture = LoadPicture(p.Picture),
                Mods = [.. withoutOriginal
                    .Select((m, i) => $"{i + 1}.  " + (installed.FirstOrDefault(x => x.Is(m))?.Name ?? m + "  (not installed)"))],
                SaveLine = p.HasSave ? "Saved · projects\\" + p.Name + "\\saves" : "No save yet (an empty memory card)",
                SavesPath = p.SavesPath,
                Folder = p.Folder,
                Problems = problems,
            });
        }
        _reloading = false;
        // The match ignores case, and an empty pick matches the original row. A name that is no
        // longer listed falls back to Choices[0].
        Selected = Choices.FirstOrDefault(c => c.Key.Equals(pick, StringComparison.OrdinalIgnoreCase)) ?? Choices[0];
    }

    // Decoded 128 wide. A picture that's gone or can't be read gives null.
    private static Bitmap? LoadPicture(string? path)
    {
        // A project with no picture is handled here, before any file access.
        if (path is null) return null;
        // Any failure to open or decode the file is swallowed and gives null, so a broken picture
        // only leaves the card without one.
        try { using var f = File.OpenRead(path); return Bitmap.DecodeToWidth(f, 128, BitmapInterpolationMode.HighQuality); }
        catch { return null; }
    }

    // Raised when another row is picked; not while Reload fills the list.
    public event Action? PickedChanged;

    /// <summary>
    /// Raises the card's derived properties by name, because they read Selected and have no fields
    /// of their own.
    /// </summary>
    partial void OnSelectedChanged(PlayChoice? value)
    {
        if (_reloading || value is null) return;
        foreach (var n in new[]
        {
            nameof(SelectedName), nameof(Heading), nameof(IsOriginal), nameof(IsProject),
            nameof(SelectedMods), nameof(HasMods), nameof(NoMods), nameof(SaveLine),
            nameof(HasProblems), nameof(ProblemCount), nameof(ModsCountLine),
            nameof(ProblemsHeading), nameof(ProblemsLine),
        })
            OnPropertyChanged(n);
        // Read-only mode skips the write but still raises PickedChanged. The key is only written
        // when it differs from what is stored.
        if (!_readOnly && GameSettings.LoadProject(_folder.SettingsPath) != value.Key)
        {
            // A failed write is reported through _say, and the new selection stays in place.
            try { GameSettings.SaveProject(_folder.SettingsPath, value.Key); }
            catch (Exception e) { _say("Couldn't save the choice: " + e.Message); }
        }
        // Fires only for real user changes, because the reload guard above returns first during
        // Reload.
        PickedChanged?.Invoke();
    }

    // ---- what the card says ------------------------------------------------------------------

    public string Key => Selected?.Key ?? "";
    public string SelectedName => Selected?.Name ?? "Original game";
    /// <summary>
    /// The original game and a missing selection share one heading; a project is shown as "PROJECT
    /// · " plus its name in upper case.
    /// </summary>
    public string Heading => Selected is null || Selected.IsOriginal
        ? "THE ORIGINAL GAME" : "PROJECT · " + Selected.Name.ToUpperInvariant();
    public bool IsOriginal => Selected?.IsOriginal ?? true;
    public bool IsProject => !IsOriginal;

    public IReadOnlyList<string> SelectedMods => Selected?.Mods ?? [];
    public bool HasMods => IsProject && SelectedMods.Count > 0;
    public bool NoMods => IsProject && SelectedMods.Count == 0;
    public string SaveLine => Selected?.SaveLine ?? "";

    public bool HasProblems => Selected?.HasProblems ?? false;

    // What the little line under the project's name says it holds.
    public string ModsCountLine => Selected?.Mods.Count switch
    {
        null or 0 => "No mods", 1 => "1 mod", var n => $"{n} mods",
    };

    // What the project's own kit said the last time it was launched. null when there's nothing
    // there yet, or what's there can't be read; the caller falls back to checking the mods itself.
    private static List<string>? KitStatus(string projectFolder)
    {
        // Any read, parse or type error is caught below and turned into null, which sends Reload
        // to ProjectCheck instead.
        try
        {
            var p = Path.Combine(projectFolder, "kit-status.json");
            // With no status file yet, null makes Reload run its own mod check.
            if (!File.Exists(p)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(p));
            // A file with no "problems" array yields an empty list, not null, so the project
            // counts as having no problems and ProjectCheck is skipped. Empty strings and JSON
            // nulls are dropped. A non-string entry makes GetString throw, which gives null.
            return doc.RootElement.TryGetProperty("problems", out var ps) && ps.ValueKind == System.Text.Json.JsonValueKind.Array
                ? [.. ps.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0)]
                : [];
        }
        catch { return null; }
    }

    /// <summary>
    /// Nine problems read "9 problems to fix before playing"; one reads "1 problem…".
    /// </summary>
    public int ProblemCount => Selected?.Problems.Count ?? 0;
    public string ProblemsHeading => ProblemCount == 1
        ? "1 problem to fix before playing" : $"{ProblemCount} problems to fix before playing";
    public string ProblemsLine => string.Join(" · ", Selected?.Problems ?? []);

    // The save it would play: the project's own, or the original game's.
    public string SavesPath => Selected?.SavesPath ?? _folder.SavesPath;

    // The game must be closed first.
    private bool Busy()
    {
        // When the game is closed this returns false and says nothing; otherwise it tells the user
        // and returns true so the caller stops.
        if (!_gameRunning()) return false;
        _say("Close the game first.");
        return true;
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (Selected is not null) GameFolder.Open(Selected.Folder);
    }

    [RelayCommand]
    private void MakeShortcut()
    {
        if (Selected is null) return;
        // A non-null return from CreateProjectShortcut is shown as is; null is treated as success.
        _say(_folder.CreateProjectShortcut(Selected.Key) ?? $"A shortcut for {Selected.Name} is on the desktop.");
    }

    // ---- the little box: new / copy / rename / delete ------------------------------------------

    public bool DialogOpen => Dialog != DialogKind.None;
    /// <summary>
    /// Import is a name dialog because the imported project can be renamed before it is created.
    /// </summary>
    public bool IsNameDialog => Dialog is DialogKind.New or DialogKind.Copy or DialogKind.Rename or DialogKind.Import;
    public bool IsExport => Dialog == DialogKind.Export;
    public bool IsImport => Dialog == DialogKind.Import;

    // Delete's button says which project, so it keeps its own.
    public bool ShowConfirm => Dialog is not DialogKind.None and not DialogKind.Delete;

    // The folder the project gets is built from the name the user types.
    public bool ShowFolderHint => Dialog is DialogKind.New or DialogKind.Copy or DialogKind.Rename;

    // Export and Import carry more, so they get 600 wide; the others 520.
    public double DialogWidth => Dialog is DialogKind.Export or DialogKind.Import ? 600 : 520;

    public bool IsNew => Dialog == DialogKind.New;
    public bool IsCopy => Dialog == DialogKind.Copy;
    public bool IsRename => Dialog == DialogKind.Rename;
    public bool IsDelete => Dialog == DialogKind.Delete;

    public string DialogTitle => Dialog switch
    {
        DialogKind.New => "New project",
        DialogKind.Copy => "Copy " + SelectedName,
        DialogKind.Rename => "Rename " + SelectedName,
        DialogKind.Delete => "Delete " + SelectedName + "?",
        DialogKind.Export => "Export " + SelectedName,
        DialogKind.Import => _import is not null ? "Import " + _import.Name + "?" : "Import",
        _ => "",
    };
    public string ConfirmText => Dialog switch
    {
        DialogKind.New => "Create",
        DialogKind.Copy => "Copy",
        DialogKind.Rename => "Rename",
        DialogKind.Delete => "Delete " + SelectedName,
        DialogKind.Export => "Export",
        DialogKind.Import => "Import",
        _ => "",
    };
    /// <summary>
    /// The typed name is trimmed here, but Confirm passes DialogName untrimmed to the Projects
    /// calls.
    /// </summary>
    public string FolderHint => "Its folder: projects\\" + DialogName.Trim();

    /// <summary>
    /// Any edit clears the previous error, so a refused name stops showing once the user changes
    /// it.
    /// </summary>
    partial void OnDialogNameChanged(string value)
    {
        DialogError = "";
        OnPropertyChanged(nameof(ImportNameHint));
        OnPropertyChanged(nameof(ImportNote));
    }

    // The other side of CopySave: whether the new project starts on an empty memory card.
    public bool EmptyCard { get => !CopySave; set => CopySave = !value; }
    public bool HasNewPicture => NewPicturePath is not null;
    public bool NoNewPicture => NewPicturePath is null;

    public void SetNewPicture(string path)
    {
        // The file type is checked first, and the current picture is kept if this check fails.
        if (!Projects.IsPicture(path)) { DialogError = "A picture is a .png or .jpg file."; return; }
        NewPicture = LoadPicture(path);
        // On a decode failure both the path and the bitmap end up null, which clears any earlier
        // pick.
        NewPicturePath = NewPicture is null ? null : path;
        DialogError = NewPicture is null ? "That picture couldn't be read." : "";
    }

    [RelayCommand] private void RemovePicture() { NewPicturePath = null; NewPicture = null; }

    [RelayCommand]
    private void New()
    {
        if (Busy()) return;
        SaveSources.Clear();
        // The save sources mirror the current Choices, including the original game with key "".
        foreach (var c in Choices) SaveSources.Add(new SaveSource(c.Name, c.Key));
        // Starts on the save of the selected row, or on the first source if there is no selection.
        SaveSource = SaveSources.FirstOrDefault(s => s.Key == Key) ?? SaveSources.FirstOrDefault();
        CopySave = false; RemovePicture();
        // Proposes the first free name, such as "New project 2" when "New project" is taken.
        DialogName = FreeName("New project");
        Dialog = DialogKind.New;
    }

    [RelayCommand]
    private void Copy()
    {
        // The original game can't be copied, renamed or deleted, so these commands do nothing on
        // it.
        if (IsOriginal || Busy()) return;
        DialogName = FreeName(SelectedName + " copy");
        Dialog = DialogKind.Copy;
    }

    [RelayCommand]
    private void Rename()
    {
        if (IsOriginal || Busy()) return;
        DialogName = SelectedName;
        Dialog = DialogKind.Rename;
    }

    [RelayCommand]
    private void Delete()
    {
        if (IsOriginal || Busy()) return;
        Dialog = DialogKind.Delete;
    }

    [RelayCommand]
    private void Cancel()
    {
        Dialog = DialogKind.None;
        DialogError = "";
        // Cancelling drops any pending import plan, so its mod rows are cleared as well.
        DropImport();
    }

    [RelayCommand]
    private void Confirm()
    {
        // Read-only mode makes every confirm a no-op, including export.
        if (_readOnly || Busy()) return;
        var name = DialogName;
        string? made;
        string pick;
        switch (Dialog)
        {
            default: return;
            // With CopySave on but no SaveSource chosen, the key falls back to "", which is the
            // original game's key.
            case DialogKind.New: made = Projects.Create(_folder, name, CopySave ? SaveSource?.Key ?? "" : null, NewPicturePath); pick = name; break;
            case DialogKind.Copy: made = Projects.Copy(_folder, Key, name); pick = name; break;
            case DialogKind.Rename: made = Projects.Rename(_folder, Key, name); pick = name; break;
            // After a delete, the reload lands on the original game.
            case DialogKind.Delete: made = Projects.Delete(_folder, Key); pick = ""; break;
            case DialogKind.Export: ConfirmExport(); return;
            case DialogKind.Import:
                // The saves are taken only if the user left them on and the package actually
                // contains some.
                made = _import is null ? "Nothing to import." : ProjectShare.Import(_folder, _import, name, ImportUseSaves && ImportHasSaves);
                pick = name;
                break;
        }
        // Every Projects and ProjectShare call returns null on success or a message on failure. A
        // message keeps the box open with that text.
        if (made is not null) { DialogError = made; return; }
        var kind = Dialog;
        // SelectedName still names the old project here, because Reload runs afterwards. The copy
        // and delete messages therefore name the source and the deleted project.
        var done = kind switch
        {
            DialogKind.New => $"{name} is made.",
            DialogKind.Copy => $"{name} is made, a copy of {SelectedName}.",
            DialogKind.Rename => $"Renamed to {name}.",
            DialogKind.Import => ImportDone(name),
            _ => $"{SelectedName} is deleted.",
        };
        // ImportDone has already read _import's mod count above, so dropping the plan only now is
        // what keeps that count right. ModsChanged tells listeners that imported mods may have
        // arrived.
        if (Dialog == DialogKind.Import) { DropImport(); ModsChanged?.Invoke(); }
        Dialog = DialogKind.None;
        // Reload selects the new or renamed project, which in turn saves it as the current choice.
        Reload(pick);
        _say(done);
    }

    public event Action? ModsChanged;

    // ---- export one project --------------------------------------------------------------------

    // "Its 5 mods · 23 MB"
    public string ExportModsTitle => _export is { } e
        ? (e.Mods.Count switch { 0 => "No mods", 1 => "Its mod", var n => $"Its {n} mods" }) : "";

    /// <summary>
    /// Empty when there are no mods, so no size is shown after "No mods".
    /// </summary>
    public string ExportModsSize => _export is { Mods.Count: > 0 } e
        ? " · " + ProjectShare.Size(e.ModBytes) : "";

    /// <summary>
    /// A mod with an empty version string is listed by name alone; others read "Name v1.2".
    /// </summary>
    public string ExportModsList => _export is not { } e ? ""
        : e.Mods.Count > 0
            ? string.Join(" · ", e.Mods.Select(m => m.Version.Length > 0 ? m.Name + " v" + m.Version : m.Name))
            : "It has no mods: whoever imports it plays the original game with its own save.";

    /// <summary>
    /// Saves can be offered only if the project has a save; with no plan this is false.
    /// </summary>
    public bool ExportCanSaves => _export?.Project.HasSave ?? false;
    public bool ExportNoSaves => !ExportCanSaves;
    public string ExportSavesHint => "Your profile and what you’ve unlocked in " + SelectedName
        + ". Off: they start with an empty memory card.";

    public bool ExportHasMissing => _export?.Missing is { Count: > 0 };
    /// <summary>
    /// One missing mod reads "X is on but isn’t installed…"; several are joined with commas and use
    /// the plural wording.
    /// </summary>
    public string ExportMissingText => _export?.Missing is not { Count: > 0 } m ? ""
        : string.Join(", ", m) + (m.Count == 1
            ? " is on but isn’t installed in " + SelectedName + ", so it can’t go in."
            : " are on but aren’t installed in " + SelectedName + ", so they can’t go in.");

    // Whether the chosen file is there already.
    public bool ExportPathExists => ExportPath.Length > 0 && File.Exists(ExportPath);

    /// <summary>
    /// Editing the path clears any earlier export error.
    /// </summary>
    partial void OnExportPathChanged(string value) => DialogError = "";

    // The path starts on the desktop. Typing straight into it and leaving a name without ".zip" are
    // allowed; the extension is added when the zip is written.
    [RelayCommand]
    private void Export()
    {
        if (IsOriginal || Selected is null) return;
        // The project is looked up fresh from disk by an exact, case-sensitive name match, so the
        // plan reflects its current mods.
        var p = Projects.List(_folder).FirstOrDefault(p => p.Name == Key);
        if (p is null) return;
        _export = ProjectShare.PlanExport(_folder, p);
        // Saves are left out by default on every export.
        ExportSaves = false;
        ExportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            ProjectShare.DefaultFileName(p.Name));
        // These properties read _export, which raises no change notifications of its own.
        foreach (var n in new[]
        {
            nameof(ExportModsTitle), nameof(ExportModsSize), nameof(ExportModsList),
            nameof(ExportCanSaves), nameof(ExportNoSaves), nameof(ExportSavesHint),
            nameof(ExportHasMissing), nameof(ExportMissingText), nameof(ExportPathExists),
        })
            OnPropertyChanged(n);
        DialogError = "";
        Dialog = DialogKind.Export;
    }

    // The path the view hands back may have no extension, so one is added.
    public void SetExportPath(string path) =>
        ExportPath = path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? path : path + ".zip";

    private void ConfirmExport()
    {
        if (_export is null) return;
        // Typed paths are trimmed, and relative ones are rejected before any file work.
        var target = ExportPath.Trim();
        if (target.Length == 0 || !Path.IsPathFullyQualified(target))
        { DialogError = "Choose where to save it."; return; }
        // A target of D:\share\WK3 becomes D:\share\WK3.zip.
        if (!target.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) target += ".zip";
        var folder = Path.GetDirectoryName(target);
        if (folder is null || !Directory.Exists(folder))
        { DialogError = "That folder isn't there."; return; }
        // Saves go in only if the box asked for them and the project has some.
        var made = ProjectShare.Export(_export, ExportSaves && ExportCanSaves, target);
        if (made is not null) { DialogError = made; return; }
        var name = SelectedName;
        Dialog = DialogKind.None;
        // Clearing the plan after success means a later confirm can't reuse it.
        _export = null;
        _say(name + " is exported: " + target);
    }

    // ---- import one project --------------------------------------------------------------------

    // What the import box shows.
    public string ImportFrom => _import?.Source ?? "";
    public string ImportModsHeading => _import is { } i
        ? (i.Mods.Count switch { 0 => "NO MODS", 1 => "ITS MOD", var n => $"ITS {n} MODS" }) : "";
    /// <summary>
    /// Is false when no plan is held, because a null count doesn't match 0.
    /// </summary>
    public bool ImportNoMods => _import?.Mods.Count is 0;
    public bool ImportHasSaves => _import?.HasSaves ?? false;
    public bool ImportNoSaves => !ImportHasSaves;
    public bool ImportHasMissing => _import?.Missing is { Count: > 0 };
    public string ImportMissingText => _import?.Missing is not { Count: > 0 } m ? ""
        : string.Join(", ", m) + " didn’t come with it. It can’t be played until "
          + (m.Count == 1 ? "that’s" : "they’re") + " installed.";

    /// <summary>
    /// The check uses the package's own name, not what is typed. The rename warning appears
    /// whenever that name is taken, and the folder hint otherwise.
    /// </summary>
    public string ImportNameHint => _import is not null
        && Projects.CheckName(_folder, _import.Name, null) is null
            ? "Its folder: projects\\" + DialogName.Trim()
            : _import is null ? ""
            : "You have a project called " + _import.Name + " already, so this one gets a new name.";

    // The import box's note; empty, so it stays collapsed.
    public string ImportNote => "";
    public bool ImportHasNote => false;

    public void PickImport(string path)
    {
        if (Busy()) return;
        // Any previous plan is released before a new file is opened.
        DropImport();
        var (plan, fault) = ProjectShare.OpenImport(_folder, path);
        // A file that can't be opened closes nothing and opens no box; it only reports the fault.
        if (plan is null) { _say(fault ?? "That isn't a shared project."); return; }
        _import = plan;
        foreach (var m in plan.Mods) ImportMods.Add(new ImportModRow { Item = m });
        // Saves are switched on by default whenever the package has them.
        ImportUseSaves = plan.HasSaves;
        // A taken name gets a number added, as in New.
        DialogName = FreeName(plan.Name);
        // These properties read _import, so they are raised by hand after the new plan is stored.
        foreach (var n in new[]
        {
            nameof(ImportFrom), nameof(ImportModsHeading), nameof(ImportNoMods), nameof(ImportHasSaves),
            nameof(ImportNoSaves), nameof(ImportHasMissing), nameof(ImportMissingText),
            nameof(ImportNameHint), nameof(ImportNote), nameof(ImportHasNote), nameof(DialogTitle),
        })
            OnPropertyChanged(n);
        DialogError = "";
        Dialog = DialogKind.Import;
    }

    private string ImportDone(string name)
    {
        var n = _import?.Mods.Count ?? 0;
        // With two mods this gives "WK3 is imported with its 2 mods."; with none it ends in a
        // plain full stop.
        return name + " is imported" + (n switch { 0 => ".", 1 => " with its mod.", _ => $" with its {n} mods." });
    }

    private void DropImport()
    {
        // The plan is handed back even when it is null, and the mod rows are emptied along with
        // it.
        ProjectShare.Discard(_import);
        _import = null;
        ImportMods.Clear();
    }

    private string FreeName(string start)
    {
        var name = start;
        // Tries the start name, then "start 2" up to "start 99". CheckName returning null means
        // the name is free. If every one is taken, "start 99" is returned anyway and Confirm shows
        // whatever Projects reports.
        for (var i = 2; Projects.CheckName(_folder, name, null) is not null && i < 100; i++)
            name = $"{start} {i}";
        return name;
    }

    // ---- stills for screenshots --------------------------------------------------------------
    // Opens one of the boxes on the project the environment names, or else the first project.
    public void ShowSample(string which)
    {
        // Boxes other than New and Import need a project, so one is selected first when any exist.
        if (which is not ("new" or "import") && Choices.Count > 1)
            Selected = Choices.FirstOrDefault(c => c.Key == Environment.GetEnvironmentVariable("VENDETTA_SHOT_PROJECT")) ?? Choices[1];
        switch (which)
        {
            case "export": Export(); break;
            // Import opens only when VENDETTA_SHOT_SHARE names a file; otherwise nothing opens.
            case "import" when Environment.GetEnvironmentVariable("VENDETTA_SHOT_SHARE") is { Length: > 0 } share:
                PickImport(share);
                break;
            // The name is set after New, overwriting the free name it proposed.
            case "new": New(); DialogName = "WK3"; break;
            case "copy": Copy(); break;
            case "rename": Rename(); break;
            case "delete": Delete(); break;
        }
    }
}
