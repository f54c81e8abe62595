/*
 * Pairs a label with a key; records compare by both values.
 */
namespace VendettaSettings.ViewModels;

public sealed record SaveSource(string Label, string Key);
