namespace Alrovio.App.Services;

/// <summary>One finding of the editor's checks: whether it must be fixed, what it says, its id (for "I meant it"), and
/// where it is: the part, the tab, the role and the frame.</summary>
public sealed record CheckItem(bool ToFix, string Text, string Detail, string Id, int Part, string Tab, int Role = 0, int? Frame = null);
