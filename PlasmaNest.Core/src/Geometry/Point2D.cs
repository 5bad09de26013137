namespace PlasmaNest.Core.Geometry;

/// <summary>
/// A point in drawing units; a value type, so default is the origin.
/// </summary>
public readonly record struct Point2D(double X, double Y)
{
    public static Point2D Origin => new(0, 0);

    public double DistanceTo(Point2D other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
}
