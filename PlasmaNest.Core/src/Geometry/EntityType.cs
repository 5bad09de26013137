/*
 * Tags each geometry entity as a line, arc, circle or polyline.
 */
namespace PlasmaNest.Core.Geometry;

public enum EntityType
{
    Line,
    Arc,
    Circle,
    Polyline
}
