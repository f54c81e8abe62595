namespace Alrovio.App.Services;

/// <summary>The kinds of light in an arena's light set, by the code the game's file gives each.</summary>
public enum LightKind : uint { Directional = 0, Point = 1, Camera = 2, Ambient = 3 }
