namespace Alrovio.Core.Sound;

/// <summary>Decoded PCM samples and their sample rate.</summary>
public sealed record SoundSample(short[] Pcm, int Rate);
