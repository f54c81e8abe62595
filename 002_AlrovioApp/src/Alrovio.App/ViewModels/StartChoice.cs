/*
 * Immutable record holding two integers and two strings, compared by value.
 */
namespace Alrovio.App.ViewModels
{
    public sealed record StartChoice(
        int Record,
        string Label,
        string Name,
        int Attire);
}
