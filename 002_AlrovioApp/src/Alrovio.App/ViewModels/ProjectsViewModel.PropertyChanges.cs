/*
 * reacts to changes of observable properties by refiltering row lists, stopping theme playback,
 * keeping names upper case and raising notifications for dependent properties. Each partial method
 * runs after its property's value has changed.
 */
using System;
using System.Linq;
using System.Text.Json;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class ProjectsViewModel : ObservableObject
{

    partial void OnShowListChanged(bool value) { if (value) StopThemePlayback(); }

    partial void OnSearchChanged(string value) { ShowSlots(); }

    partial void OnPickSearchChanged(string value)
    {
        string q = value.Trim();
        // headings show only with an empty query, wrestler and top-level rows match by text, and
        // child rows follow whether their parent is open and shown, so a parent must come before
        // its children in PickRows.
        foreach (var r in PickRows)
            r.IsShown = r.IsHeading ? q.Length == 0
                      : r.IsWrestler ? (q.Length == 0 || r.Text.Contains(q, StringComparison.OrdinalIgnoreCase))
                      : r.Parent == null ? (q.Length == 0 || r.Text.Contains(q, StringComparison.OrdinalIgnoreCase))
                      : r.Parent.IsOpen && r.Parent.IsShown;
    }

    // picking another project while an add is open reopens the add on that project
    partial void OnInstallProjectChanged(string? value)
    {
        // skips while an add is being opened, when none is open, on a cleared pick or on the
        // current project.
        if (_openingAdd || !InstallOpen || _adding == null || value == null || value == ProjectName) return;
        ReopenAddAsync(value);
    }

    partial void OnInstalledSearchChanged(string value) { ReadInstalled(); }

    // names are kept in upper case
    partial void OnManageNameChanged(string value)
    {
        if (value.ToUpperInvariant() != value)
        {
            // setting "abc" stores "ABC", which re-runs this handler to do the rest once.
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
