/*
 * Forwards the waveform control's drag, mark, seek, scrub and pan events to the song view model
 * set as DataContext.
 */
using Avalonia.Controls;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class MusicSongView : UserControl
{
    public MusicSongView()
    {
        InitializeComponent();
        // This lookup must follow InitializeComponent, which builds the control named "Wave".
        var wave = this.FindControl<MusicWave>("Wave");
        // DataContext is read when each event fires, so a later swap is honored and any other
        // context ignores the event.
        wave.DragStarted += () => (DataContext as MusicSongViewModel)?.DragStarted();
        wave.DragEnded += () => (DataContext as MusicSongViewModel)?.DragEnded();
        wave.MarkMoved += (which, s) => (DataContext as MusicSongViewModel)?.MarkMoved(which, s);
        wave.Seeked += s => (DataContext as MusicSongViewModel)?.SeekTo(s);
        wave.ScrubStarted += () => (DataContext as MusicSongViewModel)?.ScrubStarted();
        wave.ScrubEnded += () => (DataContext as MusicSongViewModel)?.ScrubEnded();
        wave.Panned += s => (DataContext as MusicSongViewModel)?.Pan(s);
    }
}
