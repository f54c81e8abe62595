/*
 * Record types describing move slots, each with its input and situation, grouped under titled
 * sets.
 */
namespace Alrovio.Core.Wrestlers;

public sealed record MoveSlot(int Slot, IReadOnlyList<string> Input, string Situation);

public sealed record SlotGroup(string Title, IReadOnlyList<string> Input, string Note, IReadOnlyList<MoveSlot> Slots);
