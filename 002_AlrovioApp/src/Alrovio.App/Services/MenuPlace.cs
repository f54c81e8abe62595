namespace Alrovio.App.Services;

/// <summary>
/// One menu text run on a screen: its piece, whether it is shown, its corners, draw order,
/// colours, scale, character count, texture and font chunk, and its spacing.
/// </summary>
public sealed record MenuPlace(
    string Screen,
    string Piece,
    bool Shown,
    int N,
    double X0, double Y0, double X1, double Y1,
    int Order,
    (double, double, double, double)[] Colours,
    double ScaleX, double ScaleY,
    int Chars,
    ulong Tex0,
    int FontChunk,
    uint Space, uint Gap)
{
    /// <summary>
    /// True for a word-stream place, one that carries a horizontal scale.
    /// </summary>
    public bool IsWord => ScaleX > 0;

    /// <summary>
    /// The text after the build's substitution passes.
    /// </summary>
    public string Built { get; init; }

    /// <summary>
    /// The place's grid cell is known, so where on screen it lands is the preview's choice.
    /// </summary>
    public bool Placed { get; init; }

    /// <summary>
    /// This run is scenery rather than a word the command set.
    /// </summary>
    public bool Scenery { get; init; }

    /// <summary>
    /// The point the run centres on instead of starting there.
    /// </summary>
    public double CentreOn { get; init; }

    /// <summary>
    /// See <see cref="CentreOn"/> - the point the run aligns its right edge on.
    /// </summary>
    public double RightOn { get; init; }

    /// <summary>
    /// A sample text for a word run that is written from a separate table.
    /// </summary>
    public string SampleText { get; init; }

    /// <summary>
    /// The run's font atlas rectangle in pixels, or null when the atlas gives none.
    /// </summary>
    public (int U, int V, int W, int H)? Uv { get; init; }

    /// <summary>
    /// A photo reference the stamp draws, if any.
    /// </summary>
    public string? Photo { get; init; }
}
