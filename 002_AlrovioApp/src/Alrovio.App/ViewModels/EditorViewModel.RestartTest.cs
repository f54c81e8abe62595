using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrovio.App.Services;
using Alrovio.Core;
using Alrovio.Core.Pose;

namespace Alrovio.App.ViewModels;

public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
{
    #region The game
    /// <summary>
    /// Starts the game again once it has closed.
    /// </summary>
    /// <remarks>
    /// The running test is closed and confirmed gone first, and the short
    /// delay after gives it time to let go of the files rather than just the
    /// process.
    /// </remarks>
    private async Task RestartTestAsync()
    {
        // Read before the awaits so the same slot is restarted.
        var slot = _testedSlot;
        if (slot is null)
            return;

        // The tested match is reused with its slot set to this one; without a tested match the
        // game restarts with none.
        var match = _testedMatch is { } tested ? tested with { Slot = slot } : null;

        if (TestGame is { } game)
            await GameTest.CloseAsync(game);
        TestGame = null;

        await Task.Delay(400);
        StartGame(slot, match);
    }
    #endregion
}
