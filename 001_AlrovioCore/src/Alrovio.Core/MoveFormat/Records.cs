namespace Alrovio.Core.MoveFormat;

/// <summary>
/// A move type's *specification*: which slots it fits (`Slots`), what each one's pair carries
/// (`Roles`), and the switches/fields it reads and the raw values behind them (`Switches`,
/// `Fields`, `F21`, `Sw2000`, `Fill`).
/// </summary>
public sealed record MoveType(
    string Name,
    IReadOnlyList<int> Slots,
    IReadOnlyList<MoveRole> Roles,
    IReadOnlySet<int> Fields,
    OrderedDictionary<uint, string> Switches,
    int? F21,
    bool Sw2000,
    IReadOnlyDictionary<string, int> Fill);

/// <summary>One slot's job — a `Role` and which words (`Carried`, offsets into the slot's unit) the keys for that role read.</summary>
public sealed record MoveRole(string Role, IReadOnlySet<int> Carried);

/// <summary>An anonymous frame-range map's keys: the range `From`..`To` and its (offset → key) `Words`.</summary>
public sealed record FrameKey(int From, int To, IReadOnlyDictionary<int, string> Words);

/// <summary>A named single-value map's keys: the `Field` (offset), its `Key` name and the switch `Words` carrying it.</summary>
public sealed record SingleKey(int Field, string Key, IReadOnlyDictionary<int, string> Words);
