namespace Alrovio.App.ViewModels;

// A character source to choose from in a picker.
public sealed record SourceChoice(string Key, string Label, bool Ready);
