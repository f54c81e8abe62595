namespace Alrovio.App.Services;

/// <summary>
/// Девушка галереи: ключ, отображаемое имя, чанк и вид.
/// </summary>
public sealed record MenuGalleryGirl(string Key, string Name, int Chunk, string View);
