using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

// The whole window: which page is up, the global status bar and bottom row, plus the
// game and folder actions. A set-up page or the update replaces the tabs and bottom row
// entirely: one page shows at a time.
public partial class MainViewModel : ObservableObject
{
    // The maker's X page and GitHub.
    public const string XUrl = "https://x.com/sample-author";
    public const string GitHubUrl = "https://github.com/sample-author";

    public GameFolder Folder { get; }
    public SettingsViewModel Settings { get; }
    public SetupViewModel Setup { get; }
    public UpdateViewModel Updates { get; }
    public ProjectsViewModel Projects { get; }
    public ModsViewModel Mods { get; }
    // Read-only mode (--screenshot): no polling for the game and no update check.
    private readonly bool _readOnly;

    // A message that wins the status bar until the next action (a notice or a failure).
    [ObservableProperty]
    private string _message = "";

    public MainViewModel(GameFolder folder, bool readOnly)
    {
        Folder = folder;
        _readOnly = readOnly;
        Settings = new SettingsViewModel(folder, readOnly);
        Setup = new SetupViewModel(folder, FinishSetup);
        // A lambda, so the setting is read when the check runs and later toggles count.
        Updates = new UpdateViewModel(folder,
            () => Settings.CheckUpdates, // whether to check for updates
            Exit);                       // closing the program
        // Set before Projects exists. This is harmless here: the change handlers only raise
        // notifications, and nothing outside can be listening yet.
        InSetup = folder.NeedsSetup;

        Projects = new ProjectsViewModel(folder, readOnly,
            () => GameRunning,
            text => Message = text);
        // The picked project's problems decide whether Play is enabled and what the
        // status bar says.
        Projects.PickedChanged += () =>
        {
            OnPropertyChanged(nameof(CanPlay));
            OnStatusChanged();
        };
        Mods = new ModsViewModel(folder, text => Message = text);

        // The update page takes over while checking or applying.
        Updates.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(UpdateViewModel.Mode) or nameof(UpdateViewModel.ShowNotice))
            {
                OnPropertyChanged(nameof(InUpdate));
                OnPropertyChanged(nameof(NormalPages));
                OnPropertyChanged(nameof(CanPlay));
                OnStatusChanged();
                // Once the update page closes, refresh every binding.
                if (e.PropertyName == nameof(UpdateViewModel.Mode) && !Updates.Active)
                    OnPropertyChanged(string.Empty);
            }
        };

        // A tab switch or a settings status change updates the page flags and status bar.
        Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.TabIndex)) OnPageChanged();
            if (e.PropertyName == nameof(SettingsViewModel.Status)) OnStatusChanged();
        };
        // The setup's progress changes the status bar, Play and the step flags.
        Setup.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(SetupViewModel.Page) or nameof(SetupViewModel.Done)
                or nameof(SetupViewModel.Error) or nameof(SetupViewModel.Building))
            {
                OnStatusChanged();
                OnPropertyChanged(nameof(CanPlay));
                OnPropertyChanged(nameof(SetupStep1Now));
                OnPropertyChanged(nameof(SetupStep2Now));
                OnPropertyChanged(nameof(SetupStep2Done));
                OnPropertyChanged(nameof(SetupStep2Next));
            }
        };

        if (!readOnly)
        {
            // Read once now, so the first second doesn't show a stale state. DispatcherTimer ticks
            // on the UI thread, so the setter's notifications reach bindings there.
            GameRunning = GameFolder.IsGameRunning();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) => GameRunning = GameFolder.IsGameRunning();
            timer.Start();
        }
    }

    // Which page shows: Play, or a settings tab.
    [ObservableProperty]
    private int _pageIndex; // 0 Play · 1 Settings · 2 About

    partial void OnPageIndexChanged(int value) => OnPageChanged();

    private void OnPageChanged()
    {
        // Every property derived from PageIndex or the settings tab must be listed here, or its
        // binding goes stale on a page switch.
        foreach (var name in new[] { nameof(IsPlay), nameof(IsSettings), nameof(IsAbout),
                                     nameof(IsDisplay), nameof(IsGraphics), nameof(IsSound),
                                     nameof(IsControls), nameof(IsGameplay), nameof(ShowOpenFolder) })
        {
            OnPropertyChanged(name);
        }

        OnStatusChanged();
    }

    // True on the first launch: the tabs and bottom row give way to the setup pages.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotInSetup))]
    private bool _inSetup;

    partial void OnInSetupChanged(bool value)
    {
        OnStatusChanged();
        OnPropertyChanged(nameof(CanPlay));
    }

    partial void OnMessageChanged(string value) => OnStatusChanged();

    public bool NotInSetup => !InSetup;

    // True while the update page is showing.
    public bool InUpdate => Updates.Active;

    // The tabs and bottom row show only on the normal pages.
    public bool NormalPages => !InSetup && !InUpdate;

    private void FinishSetup()
    {
        InSetup = false;
        // Everything read from the folder may differ after setup, so every binding refreshes
        // before the Display tab opens.
        OnPropertyChanged(string.Empty);
        ShowPage("display");
    }

    public bool IsPlay => PageIndex == 0;
    public bool IsSettings => PageIndex == 1;
    public bool IsAbout => PageIndex == 2;
    public bool IsDisplay => IsSettings && Settings.TabIndex == 0;
    public bool IsGraphics => IsSettings && Settings.TabIndex == 1;
    public bool IsSound => IsSettings && Settings.TabIndex == 2;
    public bool IsControls => IsSettings && Settings.TabIndex == 3;
    public bool IsGameplay => IsSettings && Settings.TabIndex == 4;

    // Open folder shows everywhere but the settings tabs.
    public bool ShowOpenFolder => !IsSettings;

    // Which setup step shows: 1 its disc step | 2 its build step.
    public bool SetupStep1Now => Setup.IsDiscPage;
    /// <summary>
    /// Once Done, step 2's slot shows "Ready to play" instead of the build step.
    /// </summary>
    public bool SetupStep2Now => Setup.IsBuildPage && !Setup.Done;
    // "Ready to play" stays in step 2's place once it lands.
    public bool SetupStep2Done => Setup.Done;
    // On the disc step, step 2 waits next.
    public bool SetupStep2Next => Setup.IsDiscPage;

    // --- The global status bar ---

    // What the status bar says: the update's news, the game running, a warning, or a
    // neutral ready line.
    public string Status
    {
        // The order is the priority: setup, then update, message, running game, update notice,
        // project problems, settings, and last the ready line. Two problems give "2 problems · "
        // followed by the picked name.
        get
        {
            if (InSetup)
            {
                if (Setup.HasError) return "The setup stopped";
                if (Setup.Done) return "Ready to play";
                return Setup.IsBuildPage ? "Building…" : "First launch: set up from your disc";
            }
            if (InUpdate) return Updates.Status;
            if (Message.Length > 0) return Message;
            if (GameRunning) return "The game is running";
            if (Updates.ShowNotice && IsPlay) return "Update available";
            // A project with a problem wins off the settings tabs, its name last.
            if (Projects.HasProblems && !IsSettings)
                return (Projects.ProblemCount == 1 ? "1 problem · " : $"{Projects.ProblemCount} problems · ") + Projects.SelectedName;
            if (IsSettings) return Settings.Status.Length > 0 ? Settings.Status : "Saved as you change them";
            return !CanPlay ? "The game isn't built yet" : "Ready to play · " + Projects.SelectedName;
        }
    }

    public bool StatusGood => !StatusWarn && !StatusBad;

    public bool StatusWarn
    {
        get
        {
            if (InSetup) return !Setup.Done && !Setup.HasError;
            if (InUpdate) return Updates.IsWorking;
            // && binds tighter than ||, so the update notice warns only on the Play page.
            return Message.Length > 0 || GameRunning || Updates.ShowNotice && IsPlay
                   || (Projects.HasProblems && !IsSettings);
        }
    }

    // The update failed, setup could not finish, or the game can't be played.
    public bool StatusBad => InSetup ? Setup.HasError
        : InUpdate ? Updates.IsFailed
        : !CanPlay && !GameRunning && Message.Length == 0 && !IsSettings && !Projects.HasProblems;

    /// <summary>
    /// The four status properties derive from the same state and are always raised together. Any
    /// new input to Status needs a call here.
    /// </summary>
    private void OnStatusChanged()
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusGood));
        OnPropertyChanged(nameof(StatusWarn));
        OnPropertyChanged(nameof(StatusBad));
    }

    // --- The About page's text ---

    public string Version => "v" + Updater.CurrentText;

    public bool HasGame => Folder.HasGame;

    public string DiscTitle => !Folder.HasGame ? "Not set up yet" : "Def Jam Vendetta · PS2 · USA";

    /// <summary>
    /// During setup, project problems are ignored and only a finished setup allows Play. Outside
    /// setup, any project problem blocks it. Every input here needs a CanPlay notification where it
    /// changes.
    /// </summary>
    public bool CanPlay => Folder.HasGame && Folder.GameExe != null && !GameRunning
        && (!InSetup || Setup.Done) && !Updates.IsWorking && (InSetup || !Projects.HasProblems);

    public string GameExeName => Folder.GameExe is { } exe ? Path.GetFileName(exe) : "not built yet";
    public string FolderPath => Folder.Root;

    // --- Commands ---

    [RelayCommand] private void ShowPlay() => PageIndex = 0;

    // True while the game's process is running; polled once a second.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPlay))]
    private bool _gameRunning;

    partial void OnGameRunningChanged(bool value)
    {
        // Only this exact refusal text is cleared when the game stops, and it must match the text
        // the refusal uses. Other messages stay until the next action.
        if (!value && Message == "The game is already running.")
            Message = "";
        // The picked project is reloaded from disk once the game stops.
        if (!value)
            Projects.Reload(Projects.Key);
        OnStatusChanged();
    }

    [RelayCommand] private void OpenKit() => Mods.OpenModKitOn(Projects.Key);
    public bool HasModKit => Mods.HasModKit;

    [RelayCommand] private void ShowDisplay() => ShowSettingsTab(0);
    [RelayCommand] private void ShowGraphics() => ShowSettingsTab(1);
    [RelayCommand] private void ShowSound() => ShowSettingsTab(2);
    [RelayCommand] private void ShowControls() => ShowSettingsTab(3);
    [RelayCommand] private void ShowGameplay() => ShowSettingsTab(4);
    [RelayCommand] private void ShowAbout() => PageIndex = 2;

    private void ShowSettingsTab(int tab)
    {
        Settings.TabIndex = tab;
        PageIndex = 1;
        // Called directly because the generated PageIndex setter raises nothing when the value is
        // already 1, as it is when moving between settings tabs.
        OnPageChanged();
    }

    [RelayCommand]
    private async Task Play()
    {
        // A non-null return is the reason the game won't start and goes to the status bar; only on
        // null is the process used.
        var refusal = Folder.Play(Projects.Key, out Process game);
        if (refusal != null)
        {
            Message = refusal;
            return;
        }
        Message = "Starting the game…";
        // Set at once rather than on the next one-second poll, so Play turns off before a second
        // click can land.
        GameRunning = true;
        // A game that fails to start closes within seconds: watch for that, so it reads
        // as a message rather than a silent green "Play".
        var closed = game.WaitForExitAsync();
        // Waits at most six seconds. A game that exits with code 1 after two seconds leaves the
        // error message. One still running at six seconds, or one that exited with code 0, clears
        // "Starting the game…".
        await Task.WhenAny(closed, Task.Delay(TimeSpan.FromSeconds(6)));
        // ExitCode is read only once the process has exited; reading it on a running process
        // throws, so the IsCompleted check must stay first.
        Message = closed.IsCompleted && game.ExitCode != 0
            ? "The game closed while starting: see logs\\game.log.err"
            : "";
    }

    [RelayCommand] private void OpenFolder() => GameFolder.Open(Folder.Root);

    // The picked project's saves.
    [RelayCommand] private void OpenSaves() => GameFolder.Open(Projects.SavesPath);

    // The maker's X page.
    [RelayCommand] private void OpenX() => GameFolder.Open(XUrl);
    [RelayCommand] private void OpenGitHub() => GameFolder.Open(GitHubUrl);
    [RelayCommand] private void OpenLicence() => GameFolder.OpenText(Path.Combine(Folder.SourceRoot, "LICENSE"));
    [RelayCommand] private void OpenNotices() => GameFolder.OpenText(Path.Combine(Folder.SourceRoot, "THIRD-PARTY-NOTICES.txt"));
    /// <summary>
    /// Shuts down only under the classic desktop lifetime; under any other lifetime this does
    /// nothing.
    /// </summary>
    [RelayCommand] private void Exit() => (Avalonia.Application.Current?.ApplicationLifetime
        as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);

    // Called once the window is showing: the launch update check, skipped in read-only mode.
    public Task OnOpenedAsync() => _readOnly ? Task.CompletedTask : Updates.StartAsync(InSetup);

    // The startup screenshot pages (--screenshot <name>): preview any page with no disc
    // and no network.
    public void ShowPage(string page)
    {
        // Unknown names fall back to the Play page. The update cases leave PageIndex alone because
        // the update page replaces the tabs.
        switch (page)
        {
            case "setup1": InSetup = true; break;               // step 1, the disc to use
            case "setup2":                                      // step 2, building (mid-build)
                InSetup = true;
                Setup.ShowSample(0.62, false);
                break;
            case "setupdone":                                   // step 2, ready to play
                InSetup = true;
                Setup.ShowSample(1, true);
                break;
            case "update-notice":                               // the slim "update available" strip
                PageIndex = 0;
                Updates.ShowSample("notice");
                break;
            case "rebuild-notice":                              // the strip with the rebuild note under it
                PageIndex = 0;
                Updates.ShowRebuildSample("0.3.0");
                break;
            case "rebuild-notice-old":                          // the same note with no stored version
                PageIndex = 0;
                Updates.ShowRebuildSample(null);
                break;
            case "update-notes":                                // the full update page, notes shown
                Updates.ShowSample("notes");
                break;
            case "update-working":                              // the bar, mid-download
                Updates.ShowSample("working");
                break;
            case "update-done":                                 // the update finished
                Updates.ShowSample("done");
                break;
            case "update-failed":                               // the failure page
                Updates.ShowSample("failed");
                break;
            case "update-buildfailed":                          // the same page when the rebuild stopped
                Updates.ShowSample("buildfailed");
                break;
            case "setupfailed":                                 // setup stopped
                InSetup = true;
                Setup.ShowSampleError();
                break;
            case "play-new":                                    // New game
                PageIndex = 0;
                Projects.ShowSample("new");
                break;
            case "play-copy":                                   // Copy from
                PageIndex = 0;
                Projects.ShowSample("copy");
                break;
            case "play-rename":                                 // Rename
                PageIndex = 0;
                Projects.ShowSample("rename");
                break;
            case "play-delete":                                 // Delete
                PageIndex = 0;
                Projects.ShowSample("delete");
                break;
            case "play-project":                                // the picked project
                PageIndex = 0;
                Projects.ShowSample("project");
                break;
            case "play-export":                                 // Export
                PageIndex = 0;
                Projects.ShowSample("export");
                break;
            case "play-import":                                 // Import
                PageIndex = 0;
                Projects.ShowSample("import");
                break;
            case "about": PageIndex = 2; break;
            case "display": ShowSettingsTab(0); break;
            case "graphics": ShowSettingsTab(1); break;
            case "sound": ShowSettingsTab(2); break;
            case "controls": ShowSettingsTab(3); break;
            case "gameplay": ShowSettingsTab(4); break;
            default: PageIndex = 0; break;
        }
    }
}
