namespace Alrovio.Core.Pose;

public enum SegmentStart
{
    Given,
    Carry
}

public enum Movement
{
    Straight,
    Eased,
    Smooth
}
