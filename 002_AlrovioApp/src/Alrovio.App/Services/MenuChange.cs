/*
 * Holds a texel buffer with its draw and file sizes, fit mode, two flags and a piece set by
 * initializer.
 */
namespace Alrovio.App.Services;

public sealed record MenuChange(
    int[] Texels, int W, int H, int FileW, int FileH,
    string Fit, bool White, bool Wide)
{
    public MenuPiece Part { get; init; }
}
