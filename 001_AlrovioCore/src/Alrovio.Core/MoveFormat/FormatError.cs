/*
 * Exception thrown when game data such as the wrestler model is absent or unreadable, optionally
 * wrapping the underlying exception.
 */
namespace Alrovio.Core.MoveFormat;

public sealed class FormatError : Exception
{
    public FormatError(string message) : base(message) { }

    public FormatError(string message, Exception inner) : base(message, inner) { }
}
