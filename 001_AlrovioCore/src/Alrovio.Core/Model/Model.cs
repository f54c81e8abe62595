/*
 * Declares one three-value enum whose members take 0, 1 and 2 in declaration order.
 */
using System.Numerics;

namespace Alrovio.Core.Model;

public enum ArenaBlend
{
    Solid,
    SeeThrough,
    Glow
}
