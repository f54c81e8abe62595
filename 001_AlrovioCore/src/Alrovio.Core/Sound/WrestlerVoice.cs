namespace Alrovio.Core.Sound;

/// <summary>What a fighter binds, from its SpeechTable row: the grunt set and
/// bank, the special bank, the voice type and whether the voice is male.</summary>
public sealed record WrestlerVoice(int Row, int GruntSet, string? GruntBank,
    string? SpecialBank, int VoiceType, bool Male);
