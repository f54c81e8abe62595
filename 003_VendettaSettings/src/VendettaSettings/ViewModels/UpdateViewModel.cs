using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

/// <summary>
/// Updating the game without leaving it: what changed (taken from the release
/// notes), the download, rolling back if it cannot finish, and carrying on with
/// a rebuild that was interrupted.
/// </summary>
public partial class UpdateViewModel : ObservableObject
{
    private readonly GameFolder _folder;
    private readonly Func<bool> _checkOnOpen;
    private readonly Action _quit;
    private Release? _release;
    private readonly Stopwatch _clock = new();
    private CancellationTokenSource? _cancel;
    private Process? _rebuild;
    private double _setupProgress;

    /// <summary>
    /// Where the rebuild is through what it is doing, so the arc moves while
    /// the compiler works rather than only at the points the installer marks.
    /// </summary>
    private int _setupStep = -1;
    private readonly Stopwatch _setupClock = new();

    /// <summary>
    /// Relative weight of each installer step within the rebuild's share of the arc.
    /// </summary>
    private static readonly double[] SetupWeights = [0.01, 0.02, 0.04, 0.58, 0.30, 0.03, 0.01, 0.01];

    private static readonly string[] SetupParts =
    [
        "reading your disc",
        "the build tools",
        "the recompiler",
        "turning the game's code into C++ and checking what changed",
        "building the game",
        "preparing graphics for your PC",
        "adding the new arenas, wrestlers and songs",
        "finishing",
    ];

    /// <summary>The update's steps, from the download to finishing.</summary>
    public ObservableCollection<SetupStep> Steps { get; }

    public string CurrentVersion => Updater.CurrentText;
    public bool CanUpdate => _sample || Updater.CanUpdate(_folder);

    public ObservableCollection<NoteLine> NoteLines { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNotice), nameof(ShowRebuildNotice),
        nameof(NewVersion), nameof(NoticeTitle), nameof(NoticePoints), nameof(NoticeMore),
        nameof(NoticeSize), nameof(NavTitle), nameof(NotesTitle))]
    private Release? _available;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNotice), nameof(ShowRebuildNotice))]
    private bool _later;

    /// <summary>
    /// Which of the panel's pages is showing: "none" (the arc or the notice),
    /// "notes", "working" (downloading or rebuilding), "done" or "failed".
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Active), nameof(IsNotes), nameof(IsWorking),
        nameof(IsDone), nameof(IsFailed), nameof(ShowNotice), nameof(ShowRebuildNotice),
        nameof(NavDownloadNow), nameof(NavDownloadDone), nameof(NavRebuildNow), nameof(NavRebuildDone),
        nameof(NavRebuildNext), nameof(NavDoneNow), nameof(NavDoneNext), nameof(Status))]
    private string _mode = "none";

    public bool Active => Mode != "none";
    public bool IsNotes => Mode == "notes";
    public bool IsWorking => Mode == "working";
    public bool IsDone => Mode == "done";
    public bool IsFailed => Mode == "failed";

    /// <summary>Set when the program is opened to rebuild the game straight away.</summary>
    public static bool OpenOnRebuild { get; set; }

    /// <summary>
    /// The version the files are from when the game was not built from them,
    /// so a rebuild is offered.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowRebuildNotice), nameof(RebuildTitle),
        nameof(RebuildText))]
    private string? _staleVersion;

    private string? _staleBuilt;

    /// <summary>
    /// The update notice takes the place of the rebuild notice while both apply.
    /// </summary>
    public bool ShowRebuildNotice => StaleVersion != null && !Active && !ShowNotice;

    public string RebuildTitle => "The game needs rebuilding";

    public string RebuildText =>
        $"Your files are version {StaleVersion}, but the game was built from " +
        $"{(_staleBuilt != null ? "version " + _staleBuilt : "an older version")}: " +
        "the new files were copied in without rebuilding it, so you are still playing the old one. " +
        $"Rebuild it once to play version {StaleVersion} " +
        $"({(_staleBuilt != null ? "a few minutes" : "about 10 to 15 minutes, as everything is built afresh")}). " +
        "Your saves and settings stay as they are.";

    /// <summary>Shown on the Play page until it is put off for later.</summary>
    public bool ShowNotice => Available != null && !Later && !Active && CanUpdate;
    /// <summary>
    /// Falls back to the version being installed when no release is held, as after resuming from a
    /// journal.
    /// </summary>
    public string NewVersion => Available?.Version.ToString(3) ?? _toVersion;
    public string NoticeTitle => "Version " + NewVersion + " is available";

    public string NoticeSize
    {
        get
        {
            var release = Available;
            if (release is null || release.ZipSize <= 0)
            {
                return "A download, then the game is rebuilt on your PC. Your saves and settings stay as they are.";
            }
            // Decimal megabytes, rounded. For example, 88,300,000 bytes reads "About 88 MB".
            return "About " + Math.Round(release.ZipSize / 1e6).ToString(CultureInfo.InvariantCulture) +
                   " MB to download, then the game is rebuilt on your PC. Your saves and settings stay as they are.";
        }
    }

    /// <summary>
    /// The first three things the release notes list, one sentence each.
    /// Taken from the release notes themselves, so this never goes stale.
    /// </summary>
    public IReadOnlyList<string> NoticePoints
        => NewsPoints()
            .Take(3)
            .Select(FirstSentence)
            .ToList();

    /// <summary>
    /// What is left out of that list, rather than a raw number: "and 4 more
    /// under What's new" while there are some, nothing once they are all
    /// shown, and "See what's new." when the notes hold no bullets at all.
    /// </summary>
    public string NoticeMore
    {
        get
        {
            if (Available is null)
            {
                return "";
            }
            // For example, five bullets give "and 2 more under What's new", and exactly three give
            // "". Notes whose only bullets are under "Good to know" give "See what's new.".
            int more = NewsPoints().Count() - 3;
            if (more > 0)
            {
                return "and " + more + " more under What's new";
            }
            return NoticePoints.Count > 0 ? "" : "See what's new.";
        }
    }

    /// <summary>
    /// Every bullet of the notes, skipping the "Good to know" blocks, which
    /// explain how the update works rather than what the player gets.
    /// </summary>
    private IEnumerable<string> NewsPoints()
    {
        // Each heading starts a new section. Bullets before any heading count as news.
        string section = "";
        foreach (var line in ParseNotes(Available?.Notes ?? ""))
        {
            if (line.IsHeading)
            {
                section = line.Text;
                continue;
            }
            if (line.IsBullet && !section.Equals("Good to know", StringComparison.OrdinalIgnoreCase))
            {
                yield return line.Text;
            }
        }
    }

    /// <summary>A bullet's opening sentence, as bullets are written: each ends at its first full stop.</summary>
    private static string FirstSentence(string text)
    {
        // A stop needs a following space, so a bullet that ends at its only full stop stays whole.
        // stop > 0 ignores a ". " at the very start. For example, "Fixed A. Also B." gives "Fixed
        // A.".
        int stop = text.IndexOf(". ", StringComparison.Ordinal);
        return stop > 0 ? text[..(stop + 1)] : text;
    }

    public string NavTitle => "UPDATE TO " + NewVersion;
    public string NotesTitle => "What's new in " + NewVersion;

    public bool NavDownloadNow => IsWorking && Stage == 0;
    public bool NavDownloadDone => Stage > 0;
    public bool NavRebuildNow => IsWorking && Stage == 1;
    public bool NavRebuildDone => Stage > 1;
    public bool NavRebuildNext => Stage < 1;
    public bool NavDoneNow => IsDone;
    public bool NavDoneNext => !IsDone;

    /// <summary>Which stage the update is on: 0 downloading, 1 rebuilding, 2 done.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NavDownloadNow), nameof(NavDownloadDone),
        nameof(NavRebuildNow), nameof(NavRebuildDone), nameof(NavRebuildNext),
        nameof(NavDoneNow), nameof(NavDoneNext))]
    private int _stage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PercentText))]
    private double _percent;

    public string PercentText => $"{Math.Round(Percent * 100)}%";

    public string Status => Mode switch
    {
        "working" => "Updating…",
        "done" => "Ready to play",
        "failed" => "The update didn't finish",
        _ => "",
    };

    [ObservableProperty]
    private string _timeLine = "";

    [ObservableProperty]
    private string _lastLine = "";

    [ObservableProperty]
    private string _workingTitle = "";

    [ObservableProperty]
    private string _failTitle = "";

    [ObservableProperty]
    private string _failReason = "";

    [ObservableProperty]
    private string _failAdvice = "";

    [ObservableProperty]
    private string _keptVersion = "";

    [ObservableProperty]
    private string _doneTitle = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CheckButton), nameof(CanCheck))]
    private bool _checking;

    [ObservableProperty]
    private string _checkText = "";

    public string CheckButton => Checking ? "Checking…" : "Check for updates";
    public bool CanCheck => !Checking && !Active && CanUpdate;

    public static bool OpenOnUpdate { get; set; }

    public UpdateViewModel(GameFolder folder, Func<bool> checkOnOpen, Action quit)
    {
        _folder = folder;
        _checkOnOpen = checkOnOpen;
        _quit = quit;
        // The weights add up to 1.00, and StepProgress indexes them by step. Index 3 is the
        // rebuild, which RebuildProgress fills and StartRebuild and Resume rely on.
        Steps =
        [
            new SetupStep("Downloading the new version", 0.12, ""),
            new SetupStep("Checking the download", 0.02, ""),
            new SetupStep("Putting the new files in place", 0.04, "the old ones kept until it works"),
            new SetupStep("Rebuilding the game", 0.80, "a few minutes"),
            new SetupStep("Finishing", 0.02, ""),
        ];
    }

    public async Task StartAsync(bool inSetup)
    {
        Updater.CleanUp(_folder);
        CheckText = CanUpdate ? "Version " + CurrentVersion : "This copy is updated with git (a developer's copy).";

        // A pending update is taken up before anything else. It skips the stale-build check and
        // the check online.
        var journal = Updater.LoadJournal(_folder);
        if (journal != null)
        {
            Resume(journal);
            return;
        }

        // In setup, neither the rebuild notice nor a check for updates is offered.
        if (!inSetup)
        {
            var stale = Updater.StaleGame(_folder);
            if (stale != null)
            {
                _staleBuilt = stale.Value.BuiltFrom;
                StaleVersion = stale.Value.FilesAre;
                Updater.Log(_folder, $"the game was built from {stale.Value.BuiltFrom ?? "an older version"}, its files are {stale.Value.FilesAre}: a rebuild is offered");
                if (OpenOnRebuild)
                {
                    RebuildNow();
                    return;
                }
            }
        }

        if (!inSetup && CanUpdate && OpenOnUpdate)
        {
            await CheckAsync(quiet: false);
            // The notes page only opens for a version newer than this one.
            if (Available != null && Available.Version > Updater.Current)
            {
                ShowNotes();
            }
        }
        else if (!inSetup && CanUpdate && _checkOnOpen())
        {
            await CheckAsync(quiet: true);
        }
    }

    private async Task CheckAsync(bool quiet)
    {
        // A second check while one is running is ignored.
        if (Checking)
        {
            return;
        }
        Checking = true;
        CheckText = "Checking…";
        try
        {
            var found = await Updater.CheckAsync();
            if (found != null && found.Version > Updater.Current)
            {
                Available = found;
                Later = false;
                CheckText = "Version " + NewVersion + " is available. See the Play page.";
            }
            else
            {
                CheckText = $"Up to date (version {CurrentVersion}). Checked today at {DateTime.Now:HH:mm}.";
            }
        }
        catch (Exception error)
        {
            Updater.Log(_folder, "checking for an update failed: " + error.Message);
            // A quiet check at start-up that fails still shows only the version, with no error.
            CheckText = quiet ? "Version " + CurrentVersion : "Couldn't check: no connection to GitHub. Try again later.";
        }
        finally
        {
            Checking = false;
        }
    }

    [RelayCommand] private Task CheckNow() => CheckAsync(quiet: false);
    [RelayCommand] private void LaterOn() => Later = true;

    [RelayCommand]
    private void ShowNotes()
    {
        FillNotes(Available?.Notes ?? "");
        Mode = "notes";
    }

    [RelayCommand] private void Back() => Mode = "none";

    [RelayCommand]
    private void OpenLog() => GameFolder.OpenText(Updater.LogPath(_folder));

    [RelayCommand]
    private void OpenThisVersion()
        => GameFolder.Open("https://github.com/calnelio/def-jam-vendetta-recomp/releases/tag/v" + CurrentVersion);

    [RelayCommand]
    private void OpenAllVersions() => GameFolder.Open("https://github.com/calnelio/def-jam-vendetta-recomp/releases");

    [RelayCommand]
    private void Finished()
    {
        Mode = "none";
        Stage = 0;
    }

    [RelayCommand]
    private async Task UpdateNow()
    {
        var release = Available;
        if (release is null)
        {
            return;
        }
        // Marks this as a download update, which TryAgain, ShowFailed and FinishUpdate go by.
        _afterCopy = false;
        _release = release;
        _toVersion = release.Version.ToString(3);
        FillNotes(release.Notes);
        foreach (var step in Steps)
        {
            step.State = "next";
        }
        Percent = 0;
        TimeLine = "";
        LastLine = "";
        Stage = 0;
        WorkingTitle = "Updating to version " + _toVersion;
        Mode = "working";
        _clock.Restart();
        Updater.Log(_folder, $"update to {_toVersion} started ({release.ZipUrl})");

        try
        {
            if (GameFolder.IsGameRunning())
            {
                throw new UpdateException("busy", "The game is open. Close it, then press Update again.");
            }
            // An unknown or negative free-space reading skips this check rather than blocking the
            // update.
            if (_folder.FreeSpaceGb is { } free && free >= 0 && free < 1.5)
            {
                throw new UpdateException("other", "Not enough free space: the update needs about 1.5 GB while it runs.");
            }

            SetStep(0);
            var zip = Updater.ZipPath(_folder);
            _cancel = new CancellationTokenSource();
            // Progress comes from the download's thread and is posted to the UI. With no known
            // total, only the megabytes so far are shown and the arc stays at the start of the
            // step.
            await Updater.DownloadAsync(release, zip, (done, total) => Dispatcher.UIThread.Post(() =>
            {
                StepProgress(total > 0 ? (double)done / total : 0);
                LastLine = total > 0
                    ? $"{done / 1e6:0.0} of {total / 1e6:0.0} MB"
                    : $"{done / 1e6:0.0} MB";
            }), _cancel.Token);

            SetStep(1);
            LastLine = "Checked: the download is complete.";

            SetStep(2);
            // Runs off the UI thread. The result is true when the new files replace this settings
            // program itself.
            bool setupItself = await Task.Run(() => Updater.Apply(
                _folder, zip, release, p => Dispatcher.UIThread.Post(() => StepProgress(p))));
            Updater.Log(_folder, "the new files are in place" + (setupItself ? "; starting the new settings program" : ""));

            // The running copy cannot carry on as the new version, so the new copy is started. It
            // finds the journal and goes on to the rebuild.
            if (setupItself)
            {
                // Start the new copy, which reads the journal and carries on
                // from the rebuild.
                LastLine = "Starting the new version of this program…";
                await Task.Delay(400);
                Updater.Restart(_folder);
                _quit();
            }
            else
            {
                StartRebuild();
            }
        }
        catch (Exception error)
        {
            // Any other exception becomes kind "other" with its own message, which picks the
            // general advice.
            Fail(error as UpdateException ?? new UpdateException("other", error.Message));
        }
    }

    /// <summary>
    /// Finish an update that was cut off (this program ran, then restarted as
    /// the new version): carry on from where the journal says it got to.
    /// </summary>
    private void Resume(UpdateJournal journal)
    {
        _toVersion = journal.To;
        FillNotes(journal.Notes);

        // A journal means this copy started partway through an update. Its state decides whether
        // to carry on, undo, or only report.
        switch (journal.State)
        {
            case "rebuild":
                Updater.Log(_folder, "carrying on: the rebuild for " + journal.To);
                // Download, check and putting files in place were finished by the copy that wrote
                // the journal.
                foreach (var step in Steps.Take(3))
                {
                    step.State = "done";
                }
                WorkingTitle = "Updating to version " + journal.To;
                Mode = "working";
                _clock.Restart();
                StartRebuild();
                break;

            case "applying":
                // The update was cut off while the new files were being put in
                // place: undo it, so the game still works.
                Updater.Log(_folder, "an update was cut off while its files were put in place: undoing it");
                bool undone = Updater.RollBack(_folder, journal);
                journal.State = "failed";
                journal.FailKind = "interrupted";
                journal.FailReason =
                    "The update was cut off before it finished (the program closed or the PC turned off).";
                // As in FailRebuild, the saved failure is shown by the restarted copy.
                if (undone)
                {
                    Updater.SaveJournal(_folder, journal);
                    Updater.Restart(_folder);
                    _quit();
                }
                else
                {
                    Updater.DeleteJournal(_folder);
                    ShowFailed(journal.FailKind, journal.FailReason, journal.From);
                }
                break;

            default:
                Updater.DeleteJournal(_folder);
                ShowFailed(journal.FailKind, journal.FailReason, journal.From);
                break;
        }
    }

    [RelayCommand]
    private void RebuildNow()
    {
        var version = StaleVersion;
        if (version is null)
        {
            return;
        }
        _afterCopy = true;
        _toVersion = version;
        foreach (var step in Steps)
        {
            step.State = "next";
        }
        Percent = 0;
        TimeLine = "";
        LastLine = "";
        WorkingTitle = "Rebuilding the game for version " + version;
        Mode = "working";
        _clock.Restart();
        Updater.Log(_folder, "rebuild for " + version + " started (the files were copied in by hand)");
        StartRebuild();
    }

    /// <summary>Rebuild from the current files (the installer's setup mode, not fetching).</summary>
    private void StartRebuild()
    {
        SetStep(3);
        Stage = 1;
        // Reset so the markers and progress of an earlier rebuild do not carry into this one.
        _setupStep = -1;
        _setupProgress = 0;
        Steps[3].Note = "a few minutes";
        LastLine = "Rebuilding the game with the new version…";

        // Checked again here because a resumed rebuild reaches this without going through
        // UpdateNow.
        if (GameFolder.IsGameRunning())
        {
            FailRebuild("The game is open. Close it, then open this program again to finish the update.");
            return;
        }

        try
        {
            // A rebuild after files were copied in by hand uses its own start. An update uses the
            // installer's setup mode.
            _rebuild = Process.Start(_afterCopy ? _folder.RebuildAfterCopyStart() : _folder.SetupStart());
        }
        catch (Exception startError)
        {
            FailRebuild("Couldn't start the rebuild: " + startError.Message);
            return;
        }
        if (_rebuild is null)
        {
            FailRebuild("Couldn't start the rebuild.");
            return;
        }

        var process = _rebuild;
        var log = GameFolder.OpenRunLog(Path.Combine(_folder.LogsPath, "update-build.log"));
        string? error = null;
        var details = new List<string>();
        // Lines from both output streams come through here and are posted to the UI thread. The
        // log, details, error and the arc are therefore only touched from that one thread.
        void Handle(string line) => Dispatcher.UIThread.Post(() =>
        {
            log.WriteLine(line);
            // A failure's context, held back so the error can say why.
            if (line.StartsWith("[detail] "))
            {
                // Strips the 9-character "[detail] " prefix. Details gathered so far are attached
                // to the next error line.
                details.Add(line[9..]);
            }
            else if (line.StartsWith("[error] "))
            {
                // Strips the 8-character "[error] " prefix. A later error line replaces an earlier
                // one.
                error = SetupOutput.WithDetails(line[8..], details);
            }
            else
            {
                OnSetupLine(line);
            }
        });
        _ = Task.Run(async () =>
        {
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync()) != null)
            {
                Handle(line);
            }
        });
        _ = Task.Run(async () =>
        {
            string? line;
            while ((line = await process.StandardError.ReadLineAsync()) != null)
            {
                Handle(line);
            }
        });
        _ = Task.Run(async () =>
        {
            await process.WaitForExitAsync();
            // The installer's last lines may still be on their way: give them
            // a moment before finishing.
            await Task.Delay(300);
            Dispatcher.UIThread.Post(() =>
            {
                log.Dispose();
                _rebuild = null;
                // Success needs both a zero exit code and no error line. An error line turns even
                // a clean exit into a failure.
                if (process.ExitCode == 0 && error == null)
                {
                    FinishUpdate();
                }
                else
                {
                    FailRebuild(error ?? $"The rebuild stopped (exit code {process.ExitCode}).");
                }
            });
        });
    }

    /// <summary>
    /// What the installer is doing, for the arc and the note: its step markers
    /// move the arc from step to step, and its progress lines move it inside
    /// the step.
    /// </summary>
    private void OnSetupLine(string line)
    {
        if (line.StartsWith("[step] "))
        {
            var parts = line.Split(' ', 4);
            if (int.TryParse(parts[1], out int number))
            {
                // The installer numbers its steps from 1, and the tables are indexed from 0. A
                // marker with no number after it fails to parse and changes nothing.
                _setupStep = number - 1;
                _setupProgress = 0;
                _setupClock.Restart();
                LastLine = "";
                // Names the part it is doing, so a long wait still says what
                // is taking the time.
                if (_setupStep is >= 0 and < 8)
                {
                    Steps[3].Note = $"{number} of {SetupParts.Length}: {SetupParts[_setupStep]}";
                }
                RebuildProgress();
            }
            return;
        }
        if (line.StartsWith("[progress] "))
        {
            if (double.TryParse(line[11..], NumberStyles.Float, CultureInfo.InvariantCulture, out double p))
            {
                _setupProgress = p;
                RebuildProgress();
            }
            return;
        }
        var shown = SetupOutput.Friendly(line);
        if (shown != null)
        {
            LastLine = shown;
        }
    }

    /// <summary>The update's arc: the weights of the installer's steps, with the current one part-way.</summary>
    private void RebuildProgress()
    {
        double total = 0;
        // The installer's own weights add up to 1, so this total is how far the rebuild is through
        // on its own. For example, "[step] 5" at progress 0.5 gives 0.01 + 0.02 + 0.04 + 0.58 +
        // 0.30 × 0.5 = 0.80, which StepProgress then turns into 0.18 + 0.80 × 0.80 = 0.82 of the
        // whole arc.
        for (int i = 0; i < _setupStep && i < SetupWeights.Length; i++)
        {
            total += SetupWeights[i];
        }
        // Only a step number the tables know adds a part-way share. A number past the end counts
        // every weight before it and is clamped to 1 below.
        if (_setupStep is >= 0 and < 8)
        {
            total += SetupWeights[_setupStep] * _setupProgress;
        }
        StepProgress(Math.Clamp(total, 0, 1));
    }

    /// <summary>
    /// The install finished: every step done, the new version run, the notice gone.
    /// </summary>
    private void FinishUpdate()
    {
        // Moves the arc onto the last step before every step is marked done.
        SetStep(4);
        Updater.Finish(_folder);
        Updater.Log(_folder, "updated to " + _toVersion);
        foreach (var step in Steps)
        {
            step.State = "done";
        }
        Percent = 1;
        Stage = 2;
        // Clearing these hides both the update notice and the rebuild notice.
        Available = null;
        StaleVersion = null;
        DoneTitle = _afterCopy
            ? "The game is rebuilt: version " + _toVersion
            : "Updated to version " + _toVersion;
        CheckText = "Up to date (version " + _toVersion + ").";
        Mode = "done";
    }

    /// <summary>
    /// The rebuild failed: put the previous version back and run it, so the
    /// game works exactly as it did.
    /// </summary>
    private void FailRebuild(string reason)
    {
        Updater.Log(_folder, "the rebuild failed: " + reason);
        // Without a journal there is no record to roll back from, so the failure is shown as it
        // stands.
        var journal = Updater.LoadJournal(_folder);
        if (journal is null)
        {
            Fail(new UpdateException("build", reason));
            return;
        }
        bool undone = Updater.RollBack(_folder, journal);
        journal.State = "failed";
        journal.FailKind = "build";
        journal.FailReason = reason;
        // The failed state is saved before restarting. The restarted copy then reaches the default
        // case of Resume and shows the failure.
        if (undone)
        {
            Updater.SaveJournal(_folder, journal);
            Updater.Restart(_folder);
            _quit();
        }
        else
        {
            // Nothing could be put back: say so plainly, rather than leave a
            // broken game to relaunch into on the next start.
            Updater.DeleteJournal(_folder);
            Fail(new UpdateException("build", reason), journal);
        }
    }

    /// <summary>Stop the update: say what went wrong and that nothing else changed.</summary>
    private void Fail(UpdateException error, UpdateJournal? journal = null)
    {
        Updater.Log(_folder, "the update stopped (" + error.Kind + "): " + error.Message);
        try
        {
            // Any exception from cancelling is swallowed so the failure page still shows. _cancel
            // is null when the update stopped before the download began.
            _cancel?.Cancel();
        }
        catch
        {
        }
        ShowFailed(error.Kind, error.Message, journal?.From ?? CurrentVersion);
    }

    private void ShowFailed(string kind, string reason, string kept)
    {
        // After a hand copy there is no earlier version to name, only the older build.
        KeptVersion = _afterCopy
            ? "Your game is as it was (the older build): Play still starts it, and your saves and settings work as before."
            : "You still have version " + kept + ", exactly as it was. Your game, saves and settings work as before.";
        FailTitle = kind == "busy" ? "The update can't start yet" : "The update couldn't finish";
        FailReason = reason;
        FailAdvice = kind switch
        {
            "download" => "Check your internet connection and try again.",
            "damaged" => "Try again: it downloads afresh.",
            "build" => "Try again. If it keeps failing, open the update's log and send it to @belbebex on X.",
            "busy" => "",
            "interrupted" => "Try again when you're ready.",
            _ => "Try again. If it keeps failing, open the update's log and send it to @belbebex on X.",
        };
        // Whatever step was running goes back to "next", so no step still looks in progress on the
        // failure page.
        foreach (var step in Steps.Where(s => s.State == "now"))
        {
            step.State = "next";
        }
        Mode = "failed";
    }

    [RelayCommand]
    private async Task TryAgain()
    {
        // A failed hand-copy rebuild is simply run again. A download update checks again first if
        // the release is no longer known.
        if (_afterCopy)
        {
            RebuildNow();
            return;
        }
        if (Available is null)
        {
            Mode = "none";
            await CheckAsync(quiet: false);
            if (Available != null)
            {
                await UpdateNow();
            }
            return;
        }
        await UpdateNow();
    }

    private bool _afterCopy;
    private string _toVersion = "";

    private void SetStep(int index)
    {
        for (int i = 0; i < Steps.Count; i++)
        {
            Steps[i].State = i < index ? "done" : i == index ? "now" : "next";
        }
        // StepProgress sums the weights of steps before this index, so it must be set before that
        // call.
        _current = index;
        StepProgress(0);
    }

    private int _current;

    private void StepProgress(double within)
    {
        double total = 0;
        for (int i = 0; i < _current && i < Steps.Count; i++)
        {
            total += Steps[i].Weight;
        }
        // The arc is the weights of the finished steps plus the current step's weight times how
        // far it is through. For example, halfway through the rebuild gives 0.12 + 0.02 + 0.04 +
        // 0.80 × 0.5 = 0.58. _current is clamped so a stray index cannot go out of range.
        Percent = Math.Clamp(total + Steps[Math.Clamp(_current, 0, Steps.Count - 1)].Weight * Math.Clamp(within, 0, 1), 0, 1);
        if (Percent < 1)
        {
            // The clock line is only refreshed below 100%, so the finished page keeps the last one
            // shown. It is also told when the installer is on its "building the game" step,
            // together with that step's progress and clock.
            TimeLine = SetupTime.Line(_clock.Elapsed, _current == 3 && _setupStep == 4,
                _setupProgress, _setupClock.Elapsed);
        }
    }

    private void FillNotes(string notes)
    {
        NoteLines.Clear();
        foreach (var line in ParseNotes(notes))
        {
            NoteLines.Add(line);
        }
        if (NoteLines.Count == 0)
        {
            // The notes page is never empty, even when the notes are blank or hold only skipped
            // lines.
            NoteLines.Add(new NoteLine("No notes came with this version.", false, false));
        }
    }

    /// <summary>
    /// The release notes' markdown as lines to show: headings and bullets,
    /// with the bold and code marks taken out. Other text is left alone, so
    /// notes written differently still read well.
    /// </summary>
    public static List<NoteLine> ParseNotes(string notes)
    {
        var lines = new List<NoteLine>();
        foreach (var raw in notes.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // Blank lines, rules and HTML comments never show.
            if (line.Length == 0 || line.StartsWith("---") || line.StartsWith("<!--"))
            {
                continue;
            }
            if (line.StartsWith('#'))
            {
                string heading = Clean(line.TrimStart('#'));
                // The "## x.y.z" line names the version the notes are for,
                // which is shown already in the page's title.
                if (raw.TrimStart().StartsWith("## ") && heading.Length > 0 && char.IsDigit(heading[0]))
                {
                    continue;
                }
                lines.Add(new NoteLine(heading, true, false));
                continue;
            }
            if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                lines.Add(new NoteLine(Clean(line[2..]), false, true));
                continue;
            }
            // A wrapped bullet continues on its own line: keep it with its bullet.
            if (raw.StartsWith("  ") && lines.Count > 0 && lines[^1].IsBullet)
            {
                lines[^1] = lines[^1] with { Text = lines[^1].Text + " " + Clean(line) };
                continue;
            }
            lines.Add(new NoteLine(Clean(line), false, false));
        }
        return lines;
    }

    /// <summary>
    /// Removes every "**" and backtick anywhere in the text. Single asterisks stay.
    /// </summary>
    private static string Clean(string text) => text.Replace("**", "").Replace("`", "").Trim();

    /// <summary>
    /// Play the installer's output through the rebuild's arc, line by line.
    /// Yields what is shown each time it changes: percent, note, last line
    /// and clock line.
    /// </summary>
    public IEnumerable<string> ReplayRebuild(IEnumerable<string> lines)
    {
        // As an iterator, none of this runs until the result is enumerated, including the clock
        // restart and the change of page.
        _clock.Restart();
        Mode = "working";
        SetStep(3);
        Stage = 1;
        _setupStep = -1;
        Steps[3].Note = "a few minutes";
        string last = "";
        foreach (var line in lines)
        {
            OnSetupLine(line);
            string snapshot = $"{Math.Round(Percent * 100),3}% | {Steps[3].Note} | {LastLine} | {TimeLine}";
            // Only changed snapshots are yielded, so repeated identical states show once.
            if (snapshot != last)
            {
                last = snapshot;
                yield return snapshot;
            }
        }
    }

    /// <summary>Show the rebuild notice against made-up data.</summary>
    public void ShowRebuildSample(string? built)
    {
        // This makes CanUpdate true whatever the folder is, so the notices can show.
        _sample = true;
        _staleBuilt = built;
        StaleVersion = "0.3.1";
    }

    /// <summary>
    /// Show the screens against made-up data, so the good state is reachable
    /// without the internet: "notes", "working", "done", "failed" and
    /// "buildfailed".
    /// </summary>
    public void ShowSample(string page)
    {
        _sample = true;
        var release = new Release(new Version(0, 1, 1), "v0.1.1",
            "## 0.1.1\n\n### Fixed\n- [Example] The fullscreen start goes straight to black.\n- [Example] The hit sounds play as on the PS2.\n\n### Good to know\n- [Example] The update rebuilds the game on your PC in a few minutes.",
            "https://github.com/calnelio/def-jam-vendetta-recomp/releases", "", 88_300_000, null);
        // An override for checking the parser against a real notes file
        // (`VENDETTA_SAMPLE_NOTES=/path/to.md`), and for how a long one renders.
        string? notesFile = Environment.GetEnvironmentVariable("VENDETTA_SAMPLE_NOTES");
        if (notesFile is { Length: > 0 } && File.Exists(notesFile))
        {
            string notes = File.ReadAllText(notesFile);
            // The first "## x.y.z" line in the file gives the version, and otherwise the sample's
            // own version is kept.
            var match = Regex.Match(notes, @"^## (\d+\.\d+\.\d+)", RegexOptions.Multiline);
            release = release with { Notes = notes, Version = match.Success ? Version.Parse(match.Groups[1].Value) : release.Version };
        }
        Available = release;
        _toVersion = release.Version.ToString(3);
        FillNotes(release.Notes);

        switch (page)
        {
            case "notes":
                Mode = "notes";
                break;
            case "working":
                WorkingTitle = "Updating to version 0.1.1";
                Mode = "working";
                Stage = 1;
                for (int i = 0; i < Steps.Count; i++)
                {
                    Steps[i].State = i < 3 ? "done" : i == 3 ? "now" : "next";
                }
                _current = 3;
                Percent = 0.55;
                TimeLine = "About 3 minutes left";
                LastLine = "[212/799] Building CXX object ps2xRuntime/…";
                break;
            case "done":
                DoneTitle = "Updated to version 0.1.1";
                Stage = 2;
                foreach (var step in Steps)
                {
                    step.State = "done";
                }
                Percent = 1;
                Mode = "done";
                break;
            case "buildfailed":
                ShowFailed("build",
                    SetupOutput.WithDetails(
                        "Building the game: cmake.exe failed (exit code 1). Your PC ran out of memory while building. Close other programs (browsers, games) and try again.",
                        SetupViewModel.SampleDetails),
                    CurrentVersion);
                break;
            case "failed":
                ShowFailed("download", "The download stopped: no connection to the internet.", CurrentVersion);
                break;
        }
    }

    private bool _sample;
}
