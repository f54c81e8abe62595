namespace Alrovio.Core.Pose;

/// <summary>A span of time in which a rope contact of the given type holds.</summary>
public readonly record struct RopeWindow(double From, double To, int Type);
