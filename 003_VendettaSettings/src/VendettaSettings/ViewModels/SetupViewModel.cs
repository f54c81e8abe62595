using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VendettaSettings.ViewModels;

/// <summary>
/// One step in the first-time setup, shown as a list with a state beside it.
/// A list reads as what it is: done, happening now, and yet to happen - and
/// the finished steps stay visibly finished instead of being replaced.
/// </summary>
public partial class SetupStep : ObservableObject
{
    public SetupStep(string label, double weight, string note)
    {
        Label = label;
        Weight = weight;
        Note = note;
    }

    // Labels are written the way the app speaks elsewhere - "your game", not
    // "the game".
    public string Label { get; }

    /// <summary>
    /// Roughly how much of the whole setup this step is.
    /// </summary>
    public double Weight { get; }

    /// <summary>
    /// Any State other than "done" or "now" gets the empty circle, including values that aren't
    /// "next".
    /// </summary>
    public string Mark => State switch { "done" => "✓", "now" => "●", _ => "○" };

    /// <summary>
    /// The step's own note, kept under the label for the whole run. The note
    /// describes the step it's attached to, not the step the heading has
    /// moved on to.
    /// </summary>
    [ObservableProperty]
    private string? _note;

    [ObservableProperty]
    private string _state = "next";

    /// <summary>
    /// Mark and the Is flags are computed from State and raise no change of their own. Without
    /// these calls a bound view would keep the old mark after State changes.
    /// </summary>
    partial void OnStateChanged(string value)
    {
        OnPropertyChanged(nameof(Mark));
        OnPropertyChanged(nameof(IsDone));
        OnPropertyChanged(nameof(IsNow));
        OnPropertyChanged(nameof(IsNext));
    }

    public bool IsDone => State == "done";
    public bool IsNow => State == "now";
    public bool IsNext => State == "next";
}
