/*
 * Hooks the generated property-change callbacks: arena and camera-through changes refresh through
 * Update, text changes re-raise derived flag properties, and roll changes go to SetRoll when
 * guards allow.
 */
using System.Collections.Generic;
using Alrovio.Core.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels
{
    public partial class EditorViewModel : ObservableObject, ICameraEditor, IPoser
    {
        partial void OnArenaChanged(ArenaRing value)
        {
            ShownArena = value;
            Update();
        }

        partial void OnArenaNoteChanged(string value)
        {
            OnPropertyChanged("HasArenaNote");
        }

        partial void OnCameraThroughChanged(bool value)
        {
            if (IsCameraTab)
            {
                // Outside the camera tab, View is left alone, but Update still runs.
                View = value ? "Fight" : "Free";
            }
            Update();
        }

        partial void OnCameraWarningChanged(string value)
        {
            OnPropertyChanged("HasCameraWarning");
            // Raised here so bindings re-read it whenever the warning text changes.
            OnPropertyChanged("CanLastKeyToEnd");
        }

        partial void OnCameraRollChanged(double value)
        {
            // Skipped while _rollShowing is true or another tab is active, so the new roll is
            // stored but not applied.
            if (!_rollShowing && IsCameraTab)
            {
                SetRoll(value);
            }
        }
    }
}
