/*
 * Immutable axis-aligned rectangle that grows by folding in points or other boxes through Expand,
 * usually starting from Empty.
 */
namespace PlasmaNest.Core.Geometry;

public readonly record struct BoundingBox(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    public Point2D Center => new((MinX + MaxX) / 2, (MinY + MaxY) / 2);

    /// <summary>
    /// The bounds are inverted (min at double.MaxValue, max at double.MinValue), so the first
    /// Expand takes the point's coordinates outright. For example, Empty expanded by (3,4) gives
    /// (3,4,3,4). Until then IsValid is false and Width and Height are negative.
    /// </summary>
    public static BoundingBox Empty => new(double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);

    public BoundingBox Expand(Point2D point) => new(
        Math.Min(MinX, point.X), Math.Min(MinY, point.Y),
        Math.Max(MaxX, point.X), Math.Max(MaxY, point.Y));

    public BoundingBox Expand(BoundingBox other) => new(
        Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
        Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));

    public bool IsValid => MinX <= MaxX && MinY <= MaxY;
}
