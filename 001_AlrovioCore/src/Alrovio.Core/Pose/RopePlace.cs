namespace Alrovio.Core.Pose;

/// <summary>One rope's place: position, its angle in degrees, and its share.</summary>
public readonly record struct RopePlace(double X, double Y, double Z, double Angle,
    double Share = 1);
