namespace Alrovio.App.ViewModels;

/// <summary>
/// Read-only row in the "add a new slot" preview, showing the slot's number,
/// name, attires, and note.
/// </summary>
public sealed record NewSlotRow(
    int Number,
    string Name,
    string AttiresText,
    string Note,
    bool IsThis
);
