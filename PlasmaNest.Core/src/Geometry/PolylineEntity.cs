namespace PlasmaNest.Core.Geometry;

/// <summary>
/// Type is always Polyline, and it serializes under the "polyline" tag; IsClosed joins the last
/// point back to the first.
/// </summary>
public sealed record PolylineEntity(string SourceLayer, IReadOnlyList<Point2D> Points, bool IsClosed)
    : GeometryEntity(SourceLayer, EntityType.Polyline);
