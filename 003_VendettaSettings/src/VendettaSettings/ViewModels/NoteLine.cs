/*
 * Immutable record holding one note line's text and formatting flags.
 */
using System;

namespace VendettaSettings.ViewModels;

public sealed record NoteLine(String Text, Boolean IsHeading, Boolean IsBullet)
{
    /// <summary>
    /// Plain text only when neither the heading nor the bullet flag is set.
    /// </summary>
    public Boolean IsText => !IsHeading && !IsBullet;
}
