using System;
using System.Linq;
using System.Text.Json;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Installs;

namespace Alrovio.App.ViewModels;

public partial class ProjectsViewModel : ObservableObject
{
    [ObservableProperty] public partial string ThemeVideosTag { get; set; } = "";

    // Project card theme song state
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThemeSong))]
    public partial MusicPreview? ThemeSong { get; set; }
    [ObservableProperty] public partial byte[]? ThemeSongPeaks { get; set; } = [];
    [ObservableProperty] public partial double ThemeSongTotal { get; set; } = 1;
    [ObservableProperty] public partial string ThemeSongTitle { get; set; } = "";
    [ObservableProperty] public partial string ThemeSongLine { get; set; } = "";
    [ObservableProperty] public partial string ThemeSongsTag { get; set; } = "";

    // Project themes properties
    [ObservableProperty] public partial bool ThemesStacked { get; set; }
    [ObservableProperty] public partial double ThemeSectionHeight { get; set; }
    [ObservableProperty] public partial double ThemeListMaxHeight { get; set; }
    [ObservableProperty] public partial ThemeCard? MenuThemeCard { get; set; }
    [ObservableProperty] public partial string ThemesCount { get; set; } = "";
    [ObservableProperty] public partial bool ThemePickerOpen { get; set; }
    [ObservableProperty] public partial string ThemePickerTitle { get; set; } = "";

    partial void OnShowListChanged(bool value) { if (value) StopThemePlayback(); }

    partial void OnSearchChanged(string value) { ShowSlots(); }

    partial void OnPickSearchChanged(string value)
    {
        string q = value.Trim();
        foreach (var r in PickRows)
            r.IsShown = r.IsHeading ? q.Length == 0
                      : r.IsWrestler ? (q.Length == 0 || r.Text.Contains(q, StringComparison.OrdinalIgnoreCase))
                      : r.Parent == null ? (q.Length == 0 || r.Text.Contains(q, StringComparison.OrdinalIgnoreCase))
                      : r.Parent.IsOpen && r.Parent.IsShown;
    }

    // picking another project while an add is open reopens the add on that project
    partial void OnInstallProjectChanged(string? value)
    {
        if (_openingAdd || !InstallOpen || _adding == null || value == null || value == ProjectName) return;
        ReopenAddAsync(value);
    }

    partial void OnInstalledSearchChanged(string value) { ReadInstalled(); }

    // names are kept in upper case
    partial void OnManageNameChanged(string value)
    {
        if (value.ToUpperInvariant() != value)
        {
            ManageName = value.ToUpperInvariant();
            return;
        }
        ManageError = "";
        OnPropertyChanged(nameof(ManageNameProblem));
        OnPropertyChanged(nameof(HasManageNameProblem));
        OnPropertyChanged(nameof(CanManageName));
    }

    partial void OnTabChanged(string value)
    {
        if (value != "THEMES") StopThemePlayback();
        OnPropertyChanged(nameof(IsThemes));
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(IsOrder));
    }

    partial void OnStageSearchChanged(string value) { ShowStageRows(); }

    partial void OnStagePickSearchChanged(string value)
    {
        string q = value.Trim();
        foreach (var r in StagePickRows)
            r.IsShown = q.Length == 0 || (!r.IsHeading && r.Text.Contains(q, StringComparison.OrdinalIgnoreCase));
    }
}
