namespace Alrovio.Core.Sound;

/// <summary>One sample play: a bank's sample by its number, with its pitch,
/// volume and pan.</summary>
public readonly record struct SoundPlay(SoundBank Bank, int Sample, int Pitch, int Volume, int Pan);
