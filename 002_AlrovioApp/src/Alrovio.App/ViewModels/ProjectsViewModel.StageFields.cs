/*
 * Holds bindable state for a stages tab, its file editor and picker, and a theme preview, as one
 * part of a partial view model. Every field here is a CommunityToolkit observable property, so the
 * generator adds a public property that raises change notification when the value changes. The
 * NotifyPropertyChangedFor attributes also re-raise the dependent flags when their source changes,
 * which keeps visibility bindings in step with the values they depend on.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrovio.App.Services;

namespace Alrovio.App.ViewModels;


public partial class ProjectsViewModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRoster))]
    [NotifyPropertyChangedFor(nameof(IsStages))]
    private string _tab = P.Get("ui.tab", "roster");
    /// <summary>
    /// Any tab value other than "stages" counts as roster, so an unexpected value such as
    /// "settings" shows the roster rather than neither view, and the two flags are always opposite.
    /// </summary>
    public bool IsRoster => Tab != "stages";
    public bool IsStages => Tab == "stages";

    [ObservableProperty]
    private string _stagesCount = "0 staged";

    [ObservableProperty]
    private string _stageChangedHeading = "View Changed";

    [ObservableProperty]
    private string _stageNewHeading = "Created New";

    [ObservableProperty]
    private string _stageUnchangedHeading = "Unchanged From Source";

    [ObservableProperty]
    private bool _stageUnchangedOpen = true;

    [ObservableProperty]
    private string _stageSearch = "";

    /// <summary>
    /// Changing the title also raises change notification for HasStage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStage))]
    private string _stageTitle = "Click a file to edit";

    [ObservableProperty]
    private string _stageName = "";

    [ObservableProperty]
    private string _stageLine = "";

    [ObservableProperty]
    private string _stageSource = "";

    [ObservableProperty]
    private bool _stageIsCustom = false;

    [ObservableProperty]
    private string _stageTag = "";

    [ObservableProperty]
    private string _stageStatus = "";

    [ObservableProperty]
    private bool _stageIsChangedOrNew = false;

    [ObservableProperty]
    private bool _stageIsNew = false;

    [ObservableProperty]
    private bool _stageIsChanged = false;

    [ObservableProperty]
    private Bitmap? _stagePicture = null;

    [ObservableProperty]
    private bool _stagePickerOpen = false;

    [ObservableProperty]
    private string _stagePickSearch = "";

    [ObservableProperty]
    private Bitmap? _stageThumbPicture = null;

    [ObservableProperty]
    private Bitmap? _stageNamePicture = null;

    [ObservableProperty]
    private string _stageFrom = "";

    [ObservableProperty]
    private string _stageCaption = "";

    [ObservableProperty]
    private string _stagePickCaption = "";

    [ObservableProperty]
    private double _stageViewHeight = 96;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStagePickSelected))]
    private StagePickRow? _stagePickSelected = null;

    [ObservableProperty]
    private ThemeCard? _videoThemeCard;

    [ObservableProperty]
    private ThemeCard? _musicThemeCard;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThemeScreenPicture))]
    private Bitmap? _themeScreenPicture;

    [ObservableProperty]
    private string _themeScreenName = "";

    [ObservableProperty]
    private string _themeScreenPlace = "";

    /// <summary>
    /// Setting or clearing the playback re-raises both HasThemeVideo and NoThemeVideo, so bindings
    /// on either flag update together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThemeVideo))]
    [NotifyPropertyChangedFor(nameof(NoThemeVideo))]
    private VideoPlayback? _themeVideo;
}
