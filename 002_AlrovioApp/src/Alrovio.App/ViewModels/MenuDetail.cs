namespace Alrovio.App.ViewModels;

/// <summary>
/// One detail of a piece: a key and its value.
/// </summary>
public sealed record MenuDetail(string Key, string Value);
