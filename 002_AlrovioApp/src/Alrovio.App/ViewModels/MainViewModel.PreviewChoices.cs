using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrovio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public static IReadOnlyList<string> PreviewAsChoices { get; } = ["Wrestlers", "Stick figures"];

    public static IReadOnlyList<string> RingChoices { get; } = ["Lines", "An arena"];

    /// <summary>An environment variable's value, or null when it is unset or empty.</summary>
    internal static string? EnvironmentValue(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // An empty value is treated as unset, so callers can rely on a single null check.
        if (value == null || value.Length <= 0) return null;
        return value;
    }
}
