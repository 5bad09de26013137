using PlasmaNest.Core.Geometry;

namespace PlasmaNest.Tests;

/// <summary>
/// Contours and documents the tests build by hand.
/// </summary>
public static class Shapes
{
    public static Contour Rectangle(double x, double y, double width, double height, ContourKind kind = ContourKind.Outer, Guid? part = null) => new()
    {
        Points = [new(x, y), new(x + width, y), new(x + width, y + height), new(x, y + height)],
        Kind = kind,
        PartInstanceId = part
    };

    public static Contour Circle(double cx, double cy, double diameter, Guid? part = null) => new()
    {
        Points = Enumerable.Range(0, 32).Select(i => new Point2D(
            cx + diameter / 2 * Math.Cos(i * Math.PI / 16), cy + diameter / 2 * Math.Sin(i * Math.PI / 16))).ToList(),
        Kind = ContourKind.Inner,
        HoleDiameter = diameter,
        PartInstanceId = part
    };

    /// <summary>
    /// A square plate at the origin with a round hole in its middle.
    /// </summary>
    public static GeometryDocument Plate(double size, double holeDiameter) => new()
    {
        Contours = { Rectangle(0, 0, size, size), Circle(size / 2, size / 2, holeDiameter) }
    };
}
