/*
 * Full circle primitive; the constructor always fixes the base Type to EntityType.Circle.
 */
namespace PlasmaNest.Core.Geometry;

public sealed record CircleEntity(
    string SourceLayer,
    Point2D Center,
    double Radius
) : GeometryEntity(SourceLayer, EntityType.Circle);
