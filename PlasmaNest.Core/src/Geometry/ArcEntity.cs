/*
 * Arc primitive; its base Type is always fixed to EntityType.Arc, never passed in.
 */
namespace PlasmaNest.Core.Geometry;

public sealed record ArcEntity(
    string SourceLayer,
    Point2D Center,
    double Radius,
    double StartAngle,
    double EndAngle,
    bool Clockwise
) : GeometryEntity(SourceLayer, EntityType.Arc);
