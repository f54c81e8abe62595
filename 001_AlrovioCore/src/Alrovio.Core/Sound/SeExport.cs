/*
 * Declares an enum numbered from 1, so Concrete is 2 and Dirt 3, and its default value 0 matches
 * no named member.
 */
using System.Buffers.Binary;
using Alrovio.Core.Model;

namespace Alrovio.Core.Sound;

public enum Floor { Mat = 1, Concrete, Dirt }
