/*
 * Holds the observable state for installing, listing, filtering, managing, updating and ordering
 * projects, with every field marked so the MVVM toolkit generates a public property that raises
 * change notifications. Fields that also carry NotifyPropertyChangedFor raise notifications for
 * the listed derived property names, so bindings on those names re-read them.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Alrovio.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class ProjectsViewModel : ObservableObject
{
    /// <summary>
    /// Text fields start as empty strings rather than null, so bindings read text from the start.
    /// </summary>
    [ObservableProperty] private string _installConfirm = "";
    [ObservableProperty] private bool _installHasRows;
    [ObservableProperty] private bool _installCanConfirm;
    [ObservableProperty] private bool _notAModOpen;
    [ObservableProperty] private string _notAModText = "";
    [ObservableProperty] private string _installedCount = "";
    [ObservableProperty] private string _installedHeading = "INSTALLED PROJECTS";
    [ObservableProperty] private string _installedSearch = "";
    /// <summary>
    /// Any change to the filter also notifies the five Filter* names. The filter starts at "ALL".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilterAll))]
    [NotifyPropertyChangedFor(nameof(FilterWrestlers))]
    [NotifyPropertyChangedFor(nameof(FilterArenas))]
    [NotifyPropertyChangedFor(nameof(FilterThemes))]
    [NotifyPropertyChangedFor(nameof(FilterMoves))]
    private string _installedFilter = "ALL";
    /// <summary>
    /// Unlike the text fields, this one is nullable and starts as null.
    /// </summary>
    [ObservableProperty] private string? _installProject;
    [ObservableProperty] private bool _installPicksProject;
    [ObservableProperty] private bool _removeOpen;
    [ObservableProperty] private string _removeTitle = "";
    [ObservableProperty] private bool _updateAskOpen;
    [ObservableProperty] private string _updateAskTitle = "";
    [ObservableProperty] private string _updatesText = "";
    [ObservableProperty] private bool _hasUpdates;
    /// <summary>
    /// Copying and renaming notify the same six names, including the naming ones, so either flag
    /// flipping refreshes the name editor's bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ManageOpen))]
    [NotifyPropertyChangedFor(nameof(ManageNaming))]
    [NotifyPropertyChangedFor(nameof(ManageTitle))]
    [NotifyPropertyChangedFor(nameof(ManageNameProblem))]
    [NotifyPropertyChangedFor(nameof(HasManageNameProblem))]
    [NotifyPropertyChangedFor(nameof(CanManageName))]
    private bool _copyingProject;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ManageOpen))]
    [NotifyPropertyChangedFor(nameof(ManageNaming))]
    [NotifyPropertyChangedFor(nameof(ManageTitle))]
    [NotifyPropertyChangedFor(nameof(ManageNameProblem))]
    [NotifyPropertyChangedFor(nameof(HasManageNameProblem))]
    [NotifyPropertyChangedFor(nameof(CanManageName))]
    private bool _renamingProject;
    /// <summary>
    /// Deleting notifies only ManageOpen and ManageTitle, so a delete alone does not re-raise the
    /// naming-related names.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ManageOpen))]
    [NotifyPropertyChangedFor(nameof(ManageTitle))]
    private bool _deletingProject;
    [ObservableProperty] private string _manageName = "";
    [ObservableProperty] private string _manageError = "";
    [ObservableProperty] private string _orderCount = "";
    [ObservableProperty] private bool _fighterOrderChanged;
    [ObservableProperty] private bool _stageOrderChanged;
    /// <summary>
    /// Card layout starts at a height of 108 in one column.
    /// </summary>
    [ObservableProperty] private double _cardHeight = 108;
    [ObservableProperty] private int _cardColumns = 1;
    /// <summary>
    /// Setting or clearing the pick also notifies HasPickSelected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPickSelected))]
    private AttirePickRow? _pickSelected;
    [ObservableProperty] private string _stageNumber = "";
}
