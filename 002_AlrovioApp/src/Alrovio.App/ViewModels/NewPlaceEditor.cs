/*
 * Defines an immutable value-equal record carrying a place number, name, note and IsThis flag.
 */
namespace Alrovio.App.ViewModels;

public sealed record NewPlaceRow(int Number, string Name, string Note, bool IsThis);
