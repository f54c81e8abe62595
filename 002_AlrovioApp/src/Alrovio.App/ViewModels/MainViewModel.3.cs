using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using Alrovio.Core.Projects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnimations), nameof(IsLinkedGames), nameof(IsSettings), nameof(IsEditor), nameof(IsAnimationsNav),
        nameof(IsWrestlers), nameof(IsWrestlerEditor), nameof(IsWrestlersNav), nameof(IsRoster), nameof(IsRosterEditor), nameof(IsRosterNav),
        nameof(IsModels), nameof(IsPictures), nameof(IsArenas), nameof(IsArenaEditor), nameof(IsArenasNav), nameof(IsStagePictures),
        nameof(IsFlyIns), nameof(IsFlyInEditor), nameof(IsFlyInsNav), nameof(IsSounds), nameof(IsSoundSetEditor), nameof(IsSoundsNav),
        nameof(IsArenaModels), nameof(IsBlenderPlugin), nameof(IsMenus), nameof(IsMenuTheme), nameof(IsMenusNav), nameof(IsVideos),
        nameof(IsVideoTheme), nameof(IsVideosNav), nameof(IsVideoFiles), nameof(IsMusic), nameof(IsMusicTheme), nameof(IsMusicNav),
        nameof(IsMusicFiles), nameof(IsMusicSong), nameof(IsMusicFilesPage), nameof(IsProjectsSide), nameof(IsBuildSide))]
    public partial int PageIndex { get; set; } = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWide), nameof(ShowImportButton))]
    public partial bool IsNarrow { get; set; }

    [ObservableProperty] public partial MenuThemeViewModel MenuTheme { get; set; }
    [ObservableProperty] public partial VideoThemeViewModel VideoTheme { get; set; }
    [ObservableProperty] public partial MusicThemeViewModel MusicTheme { get; set; }
    [ObservableProperty] public partial MusicSongViewModel MusicSong { get; set; }
    [ObservableProperty] public partial ArenaEditorViewModel ArenaEditor { get; set; }
    [ObservableProperty] public partial SoundSetEditorViewModel SoundSetEditor { get; set; }
    [ObservableProperty] public partial FlyInEditorViewModel FlyInEditor { get; set; }
    [ObservableProperty] public partial RosterEditorViewModel RosterEditor { get; set; }
    [ObservableProperty] public partial WrestlerEditorViewModel WrestlerEditor { get; set; }
    [ObservableProperty] public partial EditorViewModel Editor { get; set; }
    /// <summary>
    /// Holds a message for the user, if there is one.
    /// </summary>
    [ObservableProperty] public partial string Message { get; set; }
    [ObservableProperty] public partial IReadOnlyList<AttireChoice> AttireList { get; set; }
    [RelayCommand(CanExecute = nameof(AuthorOk))]
    private void ConfirmAuthor()
    {
        OnSettingsAuthorChanged(SettingsAuthorName);
        ShowProjectsSide();
    }

    partial void OnSettingsAuthorChanged(string value)
    {
        if (value.Trim() == Author)
        {
            SettingsAuthorProblem = "";
            return;
        }
        SettingsAuthorProblem = value.Trim().Length == 0 ? "A name is needed: the last one stays until a new one is typed." : NameProblem(value);
        if (SettingsAuthorProblem.Length == 0)
        {
            RememberAuthor(value);
        }
    }

    partial void OnLinkChanged(RecompLink value)
    {
        StandardArenas.GameDir = value?.GameDir;
        StandardWrestlers.GameDir = value?.GameDir;
        StandardMoves.GameDir = value?.GameDir;
        StandardSongs.GameDir = value?.GameDir;
    }

    partial void OnProjectChanged(string value)
    {
        if (_fillingProjects || value == null)
        {
            return;
        }
        JsonObject settings = Home.LoadSettings();
        settings["project"] = value;
        Home.SaveSettings(settings);
    }


    /// <summary>
    /// The two sides of the window take turns: reaching for one puts the other away.
    /// </summary>
    [RelayCommand]
    private void ShowBuildSide()
    {
        ProjectsSide = false;
    }

    partial void OnPageIndexChanging(int value)
    {
        if (IsBuildSide)
        {
            _buildPage = PageIndex;  // So the Build button can come back to it
        }
    }

    partial void OnPageIndexChanged(int value)
    {
        foreach (string namePart in new[] { "IsWrestlersKind", "IsArenasKind", "IsMenusKind", "IsVideosKind", "IsMusicKind", "IsBuildList", "IsWrestlersParts", "IsArenasParts", "IsVideosParts", "IsMusicParts", "ShowImportButton" })
        {
            OnPropertyChanged(namePart);
        }
        VideoPlayback.PauseAll();
        MusicPlayback.StopAll();
        if (value == MusicPage)
        {
            Music.Reload(null);
        }
        if (value == MusicFilesPage)
        {
            MusicFiles.Reload(null);
        }
        if (value == VideosPage)
        {
            Videos.Reload(null);
        }
        if (value == VideoFilesPage)
        {
            VideoFiles.Reload(null);
        }
        if (value != 6)
        {
            WrestlerEditor?.StopPreview();
        }
        if (value != 4)
        {
            Editor?.StopPlaying();
        }
        if (value != 0)
        {
            Animations.StopPreview();
        }
        if (value == 0)
        {
            Animations.Reload(null);
        }
        if (value == 5)
        {
            Wrestlers.Reload(null);
            Wrestlers.LoadFactsAsync();
        }
        if (value == 2)
        {
            LoadAttireListAsync();
        }
        if (value == 7)
        {
            Roster.Reload(null);
        }
        if (value == 9)
        {
            Models.Reload(null);
        }
        if (value == 10)
        {
            Pictures.Reload(null);
        }
        if (value == ArenasPage)
        {
            Arenas.Reload(null);
        }
        if (value == StagePicturesPage)
        {
            StagePictures.Reload(null);
        }
        if (value == FlyInsPage)
        {
            FlyIns.Reload(null);
        }
        if (value != FlyInEditorPage)
        {
            FlyInEditor?.Stop();
        }
        if (value != FlyInsPage)
        {
            FlyIns.StopPlaying();
        }
        if (value == SoundsPage)
        {
            Sounds.Reload(null);
        }
        if (value == ArenaModelsPage)
        {
            ArenaModels.Reload(null);
        }
        if (value == MenusPage)
        {
            Menus.Reload(null);
        }
        if (_soundPlayback?.Owner != null)
        {
            _soundPlayback.Stop();
        }
    }

    [RelayCommand]
    private async Task ShowProjectsSide()
    {
        ProjectsSide = true;
        await LoadProjectsAsync();
    }
}
