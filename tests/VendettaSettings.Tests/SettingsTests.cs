/*
 * Checks that the settings page writes each change straight into the settings file. Only the
 * changed value is edited, so the file's comments and anything the game wrote in between survive.
 * Open clears the synchronization context, so the page is made without a window thread and reads
 * the file again only when asked.
 */
using VendettaSettings.ViewModels;

namespace VendettaSettings.Tests;

public class SettingsTests
{
    // No window: the file isn't watched, it is read again when asked.
    private static SettingsViewModel Open(VendettaSettings.Services.GameFolder folder)
    {
        SynchronizationContext.SetSynchronizationContext(null);
        return new SettingsViewModel(folder, readOnly: false);
    }

    [Fact]
    public void A_change_is_saved_at_once_keeping_the_comments_and_what_the_game_wrote()
    {
        var folder = Stand.Folder(built: true);
        var page = Open(folder);
        // Camera index 1 is written as nomercy; index 2 is wk2, as RereadFile shows below.
        page.CameraIndex = 1;
        var file = File.ReadAllText(folder.SettingsPath);
        Assert.Matches("camera = \"nomercy\" +# the camera in matches", file);

        File.WriteAllText(folder.SettingsPath, file.Replace("camera = \"nomercy\"", "camera = \"wk2\""));   // the game
        page.Volume = 40;
        file = File.ReadAllText(folder.SettingsPath);
        Assert.Contains("camera = \"wk2\"", file);
        Assert.Matches("volume = 40 +# 0-100", file);
        // RereadFile picks up the outside edit, so CameraIndex becomes 2, and Status reports it.
        page.RereadFile();
        Assert.Equal(2, page.CameraIndex);
        Assert.NotEqual("", page.Status);

        // Reset writes the defaults back into the file: camera vendetta and volume 100.
        page.ResetCommand.Execute(null);
        Assert.Contains("camera = \"vendetta\"", File.ReadAllText(folder.SettingsPath));
        Assert.Equal(100, page.Volume);
    }

    [Fact]
    public void A_typed_speed_starts_from_the_preset_is_clamped_and_tidied()
    {
        var page = Open(Stand.Folder(built: true));
        page.MatchSpeedIndex = 1;
        page.CustomSpeed = true;
        // Turning on the custom speed starts it from preset 1, shown with three decimals.
        Assert.Equal("0.860", page.CustomSpeedText);
        page.CustomSpeedText = "3";
        // Typing 3 clamps the value to 1.25, but the text keeps what was typed until TidySpeedText
        // rewrites it as 1.250.
        Assert.Equal(1.25, page.CustomMatchSpeed);
        Assert.Equal("3", page.CustomSpeedText);
        page.TidySpeedText();
        Assert.Equal("1.250", page.CustomSpeedText);
    }

    [Fact]
    public void The_old_fullscreen_is_written_back_as_borderless_on_opening()
    {
        var folder = Stand.Folder(built: true);
        // The file holds the old mode; on opening, only that value is rewritten, and the trailing
        // comment and the screen key stay.
        File.WriteAllText(folder.SettingsPath, "[display]\nmode = \"fullscreen\"  # kept\nscreen = 2\n");
        Assert.Equal(1, Open(folder).ModeIndex);
        Assert.Equal("[display]\nmode = \"borderless\"  # kept\nscreen = 2\n", File.ReadAllText(folder.SettingsPath));
    }
}
