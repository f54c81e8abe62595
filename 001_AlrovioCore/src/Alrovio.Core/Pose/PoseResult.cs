/*
 * Declares two three-member enums, both numbered implicitly from 0 in declaration order.
 */
namespace Alrovio.Core.Pose;

public enum SegmentStart
{
    Fresh,
    Continue
}

public enum Movement
{
    Straight,
    Eased,
    Smooth
}
