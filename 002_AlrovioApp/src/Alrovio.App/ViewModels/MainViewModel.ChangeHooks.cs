/*
 * Change hooks that react when the view model's generated observable properties change. The author
 * setting is checked and only remembered when the name is valid, the link's game folder is passed
 * to the four standard lists, and the chosen project is written into the home settings. Before a
 * page switch the current page is recorded if it is on the Build side. After a switch, playback
 * and previews stop, and the list for the new page reloads.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrovio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    partial void OnSettingsAuthorChanged(string value)
    {
        // Typing the current author again clears any problem and skips saving.
        if (value.Trim() == Author)
        {
            SettingsAuthorProblem = "";
            return;
        }
        // Blank text keeps the previous author; otherwise NameProblem supplies the message, and an
        // empty message means the name is accepted and remembered.
        SettingsAuthorProblem = value.Trim().Length == 0 ? "A name is needed: the last one stays until a new one is typed." : NameProblem(value);
        if (SettingsAuthorProblem.Length == 0)
        {
            RememberAuthor(value);
        }
    }

    partial void OnLinkChanged(RecompLink value)
    {
        // A null link sets each list's GameDir to null.
        StandardArenas.GameDir = value?.GameDir;
        StandardWrestlers.GameDir = value?.GameDir;
        StandardMoves.GameDir = value?.GameDir;
        StandardSongs.GameDir = value?.GameDir;
    }

    partial void OnProjectChanged(string value)
    {
        // Nothing is saved while _fillingProjects is set, so filling the project list does not
        // overwrite the stored choice; a null project is never saved.
        if (_fillingProjects || value == null)
        {
            return;
        }
        // The whole settings object is loaded and saved back with only "project" changed, so other
        // stored keys are kept.
        JsonObject settings = Home.LoadSettings();
        settings["project"] = value;
        Home.SaveSettings(settings);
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
        // These properties depend on the page index, so bindings are told by name to refresh them.
        foreach (string namePart in new[] { "IsWrestlersKind", "IsArenasKind", "IsMenusKind", "IsVideosKind", "IsMusicKind", "IsBuildList", "IsWrestlersParts", "IsArenasParts", "IsVideosParts", "IsMusicParts", "ShowImportButton" })
        {
            OnPropertyChanged(namePart);
        }
        // Videos pause and music stops on every switch, before the new page reloads.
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
        // Each editor or preview below stops unless the new page is the one it belongs to.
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
            // The facts load is started without being awaited, so the switch does not wait for it.
            Wrestlers.LoadFactsAsync();
        }
        if (value == LinkedPage || value == SettingsPage)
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
        // Sound playback is stopped on any page change, but only when it has an owner.
        if (_soundPlayback?.Owner != null)
        {
            _soundPlayback.Stop();
        }
    }
}
