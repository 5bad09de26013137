/*
 * Classifies a contour as open, closed, or as the outer or an inner boundary.
 */
namespace PlasmaNest.Core.Geometry;

public enum ContourKind
{
    Open,
    Closed,
    Outer,
    Inner
}
