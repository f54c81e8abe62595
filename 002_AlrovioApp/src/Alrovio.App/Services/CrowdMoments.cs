namespace Alrovio.App.Services;

/// <summary>How loud the crowd is during an attires - the four levels its game offers.</summary>
public enum CrowdMoment
{
    Calm,
    HeatingUp,
    Loud,
    Wild
}

/// <summary>Names and values of the distinct crowd moments - what a setting is filed under.</summary>
public static class CrowdMoments
{
    /// <summary>
    /// Indexes 0 to 3 follow the enum's order.
    /// </summary>
    public static readonly CrowdMoment[] All = [CrowdMoment.Calm, CrowdMoment.HeatingUp, CrowdMoment.Loud, CrowdMoment.Wild];

    /// <summary>
    /// A value outside the four, such as a cast integer, falls to the last arm and reads as Wild;
    /// Level does likewise, giving 800.
    /// </summary>
    public static string Name(CrowdMoment m) => m switch
    {
        CrowdMoment.Calm => "Calm",
        CrowdMoment.HeatingUp => "Heating up",
        CrowdMoment.Loud => "Loud",
        _ => "Wild"
    };

    public static int Level(CrowdMoment m) => m switch
    {
        CrowdMoment.Calm => 0,
        CrowdMoment.HeatingUp => 250,
        CrowdMoment.Loud => 450,
        _ => 800
    };
}
