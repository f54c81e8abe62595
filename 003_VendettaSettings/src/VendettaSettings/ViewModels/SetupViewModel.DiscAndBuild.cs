/*
 * Runs a two-page setup: the first page picks and checks a disc image, and the second starts an
 * external setup process and follows its output to drive a weighted progress bar and a list of
 * steps. Build checks CanBuild, moves to page 2 and calls Start, which resets the state, opens a
 * run log and launches the process. Three background tasks read standard output, read standard
 * error and wait for exit, and they post every line and the exit back to the UI thread, so state
 * changes happen there. OnLine reacts to tagged lines, OnExit settles success or failure, and
 * _process marks the current run so that a stale exit is ignored.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

/// <summary>
/// Puts the disc in and builds the game: the file, the progress and the
/// finish line.
/// </summary>
public partial class SetupViewModel : ObservableObject
{
    private readonly GameFolder _folder;
    private readonly Action _finished;
    /// <summary>
    /// Times the whole run for the time estimate and the final "Done in" line, while _stepClock is
    /// restarted on each new step.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private readonly Stopwatch _stepClock = new();
    /// <summary>
    /// Null when no run is active; the exit callback compares against it to tell whether its run is
    /// still the current one.
    /// </summary>
    private Process? _process;
    private bool _cancelled;
    /// <summary>
    /// Open only while a run is active; OnExit and Cancel dispose of it and clear it.
    /// </summary>
    private StreamWriter? _log;

    public SetupViewModel(GameFolder folder, Action finished)
    {
        _folder = folder;
        _finished = finished;
        // The weights add up to 1.00, so the bar reaches 100% after the last step. The setup's
        // step numbers are 1-based positions in this list, and UpdatePercent treats index 4 as the
        // long build step, so the order matters.
        Steps = new ObservableCollection<SetupStep>
        {
            new("Reading your disc", 0.06, "about 1 min"),
            new("Getting the build tools", 0.04, "only if they're missing"),
            new("Building the recompiler", 0.11, "about 1 min"),
            new("Turning the game's code into C++", 0.09, "under a minute"),
            new("Building the game", 0.55, "about 10 min"),
            new("Preparing graphics for your PC", 0.12, "about 2 min"),
            new("Adding the new arenas, wrestlers and songs", 0.01, ""),
            new("Finishing", 0.02, ""),
        };
    }

    public ObservableCollection<SetupStep> Steps { get; }

    /// <summary>
    /// Page 1 is the disc page and page 2 is the build page.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDiscPage), nameof(IsBuildPage), nameof(BuildingNow))]
    private int _page = 1;

    public bool IsDiscPage => Page == 1;
    public bool IsBuildPage => Page == 2;
    public bool BuildingNow => IsBuildPage && Building;

    // ---- the disc file ----------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDisc), nameof(CanBuild), nameof(DiscAlreadyRead))]
    private string? _discPath;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanBuild), nameof(ShowDiscOk), nameof(ShowDiscBad))]
    private bool _discOk;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDiscBad))]
    private string _discProblem = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanBuild))]
    private bool _checking;

    /// <summary>
    /// Hides both disc results while a check is running, so an old verdict is not shown next to the
    /// new path.
    /// </summary>
    partial void OnCheckingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowDiscOk));
        OnPropertyChanged(nameof(ShowDiscBad));
    }

    public bool HasDisc => DiscPath != null;
    public bool ShowDiscOk => DiscOk && !Checking;
    public bool ShowDiscBad => DiscProblem.Length > 0 && !Checking;

    /// <summary>
    /// The longest folder path the build accepts.
    /// </summary>
    public const int MaxFolderLength = 100;

    /// <summary>
    /// Building needs either a disc that passed the check, or no disc chosen and a game that is
    /// already in the folder.
    /// </summary>
    public bool CanBuild => !Checking && !FolderTooLong && (DiscOk || (DiscPath == null && _folder.HasGame));
    public bool FolderTooLong => _folder.Root.Length > MaxFolderLength;

    public bool DiscAlreadyRead => DiscPath == null && _folder.HasGame;

    public string FolderPath => _folder.Root;
    public string SpaceText
    {
        get
        {
            double free = _folder.FreeSpaceGb;
            // A negative free-space value leaves the free-space part out of the text.
            return "About 8 GB needed" + (free >= 0 ? " · " + free.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " GB free" : "");
        }
    }

    public string SpaceLine
    {
        get
        {
            double free = _folder.FreeSpaceGb;
            string left = free >= 0 ? " (" + free.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " GB free)" : "";
            return "Needs about 8 GB of free space" + left
                + ". Want it somewhere else? Close this, move the folder, open it again.";
        }
    }

    /// <summary>
    /// Clears the old result before awaiting, so the view shows only "checking" until
    /// CheckDiscAsync answers, where null means the disc is fine.
    /// </summary>
    public async Task SetDiscAsync(string path)
    {
        DiscPath = path;
        DiscOk = false;
        DiscProblem = "";
        Checking = true;
        string? problem = await _folder.CheckDiscAsync(path);
        Checking = false;
        DiscOk = problem == null;
        DiscProblem = problem ?? "";
    }

    // ---- building ---------------------------------------------------------

    [RelayCommand]
    private void Build()
    {
        // The command can still fire when the view has not disabled it, so the rule is checked
        // again here.
        if (!CanBuild)
        {
            return;
        }
        Page = 2;
        Start();
    }

    private void Start()
    {
        // Start also serves TryAgain, so every piece of state from an earlier run is reset first.
        foreach (SetupStep step in Steps)
        {
            step.State = "next";
        }
        Percent = 0;
        Done = false;
        Error = "";
        TimeLine = "Starting…";
        LastLine = "";
        _cancelled = false;
        Directory.CreateDirectory(_folder.LogsPath);
        _log = GameFolder.OpenRunLog(LogPath);
        _details.Clear();
        _clock.Restart();

        try
        {
            // Passes the disc path only when it passed the check, and null otherwise.
            _process = Process.Start(_folder.SetupStart(DiscOk ? DiscPath : null))!;
        }
        catch (Exception e)
        {
            Fail("Couldn't start the setup: " + e.Message);
            return;
        }
        if (_process == null)
        {
            Fail("Couldn't start the setup.");
            return;
        }

        // A local copy lets the reader tasks keep the run they started, even after _process is
        // cleared or replaced.
        Process process = _process;
        _ = Task.Run(async () =>
        {
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync()) != null)
            {
                string text = line;
                // Lines from standard output and standard error reach the UI thread in whatever
                // order they arrive.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => OnLine(text));
            }
        });
        _ = Task.Run(async () =>
        {
            string? line;
            while ((line = await process.StandardError.ReadLineAsync()) != null)
            {
                string text = line;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => OnLine(text));
            }
        });
        _ = Task.Run(async () =>
        {
            await process.WaitForExitAsync();
            await Task.Delay(300);   // the last lines can trail the exit
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (process == _process)   // else cancelled, and a new run may have started since
                {
                    OnExit(process.ExitCode);
                }
            });
        });
    }

    private readonly System.Collections.Generic.List<string> _details = new();

    private void OnLine(string line)
    {
        _log?.WriteLine(line);
        // For "[step] 3 Turning…", parts[1] is "3", so steps 0 and 1 become done, step 2 becomes
        // now and the rest become next, while _step is set to 2 and the step progress restarts at
        // 0.
        if (line.StartsWith("[step] "))
        {
            string[] parts = line.Split(' ', 4);
            if (int.TryParse(parts[1], out int n))
            {
                for (int i = 0; i < Steps.Count; i++)
                {
                    Steps[i].State = i < n - 1 ? "done" : i == n - 1 ? "now" : "next";
                }
                _step = n - 1;
                _stepProgress = 0;
                _stepClock.Restart();
                LastLine = "";
                UpdatePercent();
            }
            return;
        }
        if (line.StartsWith("[progress] "))
        {
            // The text after the 11-character "[progress] " tag is the fraction of the current
            // step, read with invariant culture so that "0.5" parses on every locale.
            if (double.TryParse(line[11..], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double frac))
            {
                _stepProgress = frac;
                UpdatePercent();
            }
            return;
        }
        if (line.StartsWith("[detail] "))
        {
            // Details are kept until an error line arrives, and they are attached to its message.
            _details.Add(line[9..]);
            return;
        }
        if (line.StartsWith("[error] "))
        {
            // Setting Error turns Building off and switches the title, but the process keeps
            // running until it exits.
            Fail(SetupOutput.WithDetails(line[8..], _details));
            return;
        }
        // Untagged lines go through SetupOutput.Friendly, and a null result leaves the last shown
        // line unchanged.
        string? shown = SetupOutput.Friendly(line);
        if (shown != null)
        {
            LastLine = shown;
        }
    }

    private void UpdatePercent()
    {
        // Adds the weights of the finished steps to the weighted part of the current step. For
        // example, with _step 4 at progress 0.5, the result is 0.30 + 0.55 × 0.5 = 0.575.
        double before = 0;
        for (int i = 0; i < _step && i < Steps.Count; i++)
        {
            before += Steps[i].Weight;
        }
        double now = _step >= 0 && _step < Steps.Count ? Steps[_step].Weight * _stepProgress : 0;
        Percent = Math.Clamp(before + now, 0, 1);
        // Once the bar is full, the time line is left as it was.
        if (Percent < 1)
        {
            TimeLine = SetupTime.Line(_clock.Elapsed, building: _step == 4, _stepProgress, _stepClock.Elapsed);
        }
    }

    /// <summary>
    /// Runs on the UI thread, only for the current run.
    /// </summary>
    private void OnExit(int code)
    {
        _log?.Dispose();
        _log = null;
        _process = null;
        if (_cancelled)
        {
            return;
        }
        // A non-zero exit or an earlier "[error]" line both count as failure, and an existing
        // error message is kept rather than replaced by the exit code.
        if (code != 0 || Error.Length > 0)
        {
            if (Error.Length == 0)
            {
                Fail($"The setup stopped (exit code {code}).");
            }
            return;
        }
        foreach (SetupStep step in Steps)
        {
            step.State = "done";
        }
        Percent = 1;
        // A null result from CreateShortcuts leaves ShortcutProblem empty.
        ShortcutProblem = _folder.CreateShortcuts(MakeShortcuts, null) ?? "";
        // Rounds to whole minutes with a floor of 1, so a run of 0.3 minutes shows "Done in 1
        // minutes".
        TimeLine = $"Done in {Math.Max(1, (int)Math.Round(_clock.Elapsed.TotalMinutes))} minutes";
        Done = true;
    }

    /// <summary>
    /// Steps already marked done stay done, and only the current step falls back to next.
    /// </summary>
    private void Fail(string why)
    {
        Error = why;
        TimeLine = "";
        foreach (SetupStep step in Steps.Where(s => s.State == "now"))
        {
            step.State = "next";
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // This is set before the kill, so an exit that is already queued does nothing.
        _cancelled = true;
        try
        {
            // Kills the whole tree, so tools started by the setup stop as well.
            _process?.Kill(entireProcessTree: true);
        }
        catch
        {
            // already gone
        }
        _process = null;
        _log?.Dispose();
        _log = null;
        Error = "";          // no error for a deliberate Cancel; back to the disc page
        Page = 1;
    }

    [RelayCommand]
    private void TryAgain() => Start();

    [RelayCommand]
    private void Back()
    {
        Error = "";
        Page = 1;
    }

    [RelayCommand]
    private void Continue() => _finished();

    // ---- state shown below the bar ---------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasShortcutProblem))]
    private string _shortcutProblem = "";

    [ObservableProperty]
    private bool _makeShortcuts = true;

    // ---- the finish line --------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PercentText), nameof(BarWidth))]
    private double _percent;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Building), nameof(Title), nameof(BuildingNow))]
    private bool _done;

    /// <summary>
    /// This is also true before any run, since Done and Error both start cleared.
    /// </summary>
    public bool Building => !Done && Error.Length == 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Building), nameof(HasError), nameof(BuildingNow), nameof(Title))]
    private string _error = "";

    public bool HasError => Error.Length > 0;
    public bool HasShortcutProblem => ShortcutProblem.Length > 0;

    [ObservableProperty]
    private string _timeLine = "";

    [ObservableProperty]
    private string _lastLine = "";

    /// <summary>
    /// _step starts at -1, so until the first step line arrives no weight is counted.
    /// </summary>
    private double _stepProgress;
    private int _step = -1;

    public string PercentText => $"{Math.Round(Percent * 100)}%";
    /// <summary>
    /// A fraction from 0 to 1 for the bar, not a pixel width.
    /// </summary>
    public double BarWidth => Percent;

    public string Title => Done ? "The game is built" : HasError ? "The setup stopped" : "Building the game from your disc";

    public string LogPath => Path.Combine(_folder.LogsPath, "setup.log");

    [RelayCommand]
    private void OpenLog() => GameFolder.OpenText(LogPath);

    /// <summary>
    /// A failure that stays put, for reviewing the page: the same wording the
    /// real catch builds, with lines like what cmake prints. Shown only, you
    /// can read it, nothing else moves.
    /// </summary>
    public static readonly string[] SampleDetails =
    {
        "FAILED: ps2xRuntime/CMakeFiles/ps2EntryRunner.dir/src/runner/out_00412.cpp.obj",
        "C:\\Games\\Def Jam Vendetta Recompiled\\files\\source\\PS2Recomp\\ps2xRuntime\\src\\runner\\out_00412.cpp(18211): fatal error C1060: compiler is out of heap space",
        "ninja: build stopped: subcommand failed.",
    };

    /// <summary>
    /// Sets a fixed state without any process or log. When done is true, _step is set past the last
    /// index so that every weight counts; otherwise step index 4 is shown as the current one.
    /// </summary>
    public void ShowSample(double percent, bool done)
    {
        DiscPath = @"C:\Games\Discs\Def Jam Vendetta (USA).chd";
        DiscOk = true;
        Page = 2;
        _step = done ? Steps.Count : 4;
        for (int i = 0; i < Steps.Count; i++)
        {
            Steps[i].State = done || i < 4 ? "done" : i == 4 ? "now" : "next";
        }
        Percent = percent;
        Done = done;
        TimeLine = done ? "Done in 17 minutes" : "About 7 minutes left";
        LastLine = done ? "" : "[512/799] Building CXX object ps2xRuntime/…";
    }

    /// <summary>
    /// Builds a failure at 40% with the same wording path that a real error line takes.
    /// </summary>
    public void ShowSampleError()
    {
        ShowSample(0.40, false);
        Fail(SetupOutput.WithDetails(SampleError, SampleDetails));
    }

    /// <summary>The wording shown for a build that ran out of memory.</summary>
    public const string SampleError = "Building the game: cmake.exe failed (exit code 1). Your PC ran out of memory while building. Close other programs (browsers, games) and try again.";
}
