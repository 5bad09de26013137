/*
 * Straight segment from Start to End; Type is always fixed to EntityType.Line.
 */
namespace PlasmaNest.Core.Geometry;

public sealed record LineEntity(string SourceLayer, Point2D Start, Point2D End)
    : GeometryEntity(SourceLayer, EntityType.Line);
