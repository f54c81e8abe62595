/*
 * Holds the bindable state of the Projects screen as observable properties. The toolkit's source
 * generator implements each partial property with a backing field and raises PropertyChanged when
 * a set changes its value, so bound views update. Some properties also raise change events for
 * other, dependent property names, so bindings on those are re-read at the same moment.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

/// <summary>The Projects screen.</summary>
public partial class ProjectsViewModel : ObservableObject
{
    /// <summary>
    /// Setting the picture, including to null, also raises a change for HasProjectPicture, so
    /// anything bound to it re-evaluates along with the image.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProjectPicture))]
    public partial Bitmap? ProjectPicture { get; set; }

    /// <summary>
    /// Starts with the same text as SlotTitle and InstallTitle, so all three match until one of
    /// them is assigned.
    /// </summary>
    [ObservableProperty] public partial string SlotName { get; set; } = "fighterMK";

    /// <summary>
    /// One change here raises notifications for HasProject, IsListShown and IsProjectShown as well.
    /// For example, going from "" to a project name notifies all three, so the view parts bound to
    /// them refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProject), nameof(IsListShown), nameof(IsProjectShown))]
    public partial string ProjectName { get; set; } = "";

    [ObservableProperty] public partial bool HasProjects { get; set; }
    [ObservableProperty] public partial string StatusText { get; set; } = "";
    [ObservableProperty] public partial bool StatusBad { get; set; }

    [ObservableProperty] public partial string RosterCount { get; set; } = "";
    [ObservableProperty] public partial string ChangedHeading { get; set; } = "Changed models";
    [ObservableProperty] public partial string NewHeading { get; set; } = "New models";
    [ObservableProperty] public partial string UnchangedHeading { get; set; } = "Unchanged models";
    [ObservableProperty] public partial bool UnchangedOpen { get; set; }

    [ObservableProperty]
    public partial string Search { get; set; } = "";

    /// <summary>
    /// Changing the title also raises a change for HasSlot.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSlot))]
    public partial string SlotTitle { get; set; } = "fighterMK";

    [ObservableProperty] public partial string SlotTag { get; set; } = "";
    [ObservableProperty] public partial string SlotStatus { get; set; } = "";

    [ObservableProperty] public partial bool SlotIsChangedOrNew { get; set; }
    [ObservableProperty] public partial string AttiresTag { get; set; } = "";
    [ObservableProperty] public partial bool SlotIsNew { get; set; }
    [ObservableProperty] public partial bool SlotIsChanged { get; set; }

    [ObservableProperty]
    public partial bool PickerOpen { get; set; }

    [ObservableProperty]
    public partial string PickSearch { get; set; } = "";

    [ObservableProperty]
    public partial bool WholeOpen { get; set; }

    /// <summary>
    /// These start with fixed default texts for the title and confirm button, which show until
    /// other values are assigned.
    /// </summary>
    [ObservableProperty] public partial string WholeTitle { get; set; } = "Checkpoints";
    [ObservableProperty] public partial string WholeAfterTitle { get; set; } = "";
    [ObservableProperty] public partial string WholeConfirm { get; set; } = "Pin";
    [ObservableProperty] public partial string WholeName { get; set; } = "";

    [ObservableProperty]
    public partial string Error { get; set; }

    [ObservableProperty]
    public partial bool NewProjectOpen { get; set; }

    [ObservableProperty]
    public partial string NewProjectName { get; set; }

    [ObservableProperty]
    public partial string NewProjectError { get; set; }

    [ObservableProperty]
    public partial bool InstallOpen { get; set; }

    [ObservableProperty] public partial string InstallTitle { get; set; } = "fighterMK";
    [ObservableProperty] public partial string InstallIn { get; set; } = "";
    [ObservableProperty] public partial string InstallWarn { get; set; } = "";
}
