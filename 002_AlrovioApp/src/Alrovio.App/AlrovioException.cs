namespace Alrovio.App;

/// <summary>A failure the tool says to the user as it is.</summary>
public class AlrovioException(string message) : Exception(message);
