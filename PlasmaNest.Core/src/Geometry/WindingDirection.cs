/*
 * Direction a path winds, with Unknown as a third value for when neither direction applies.
 */
namespace PlasmaNest.Core.Geometry;

public enum WindingDirection
{
    Clockwise,
    CounterClockwise,
    Unknown
}
