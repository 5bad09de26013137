/*
 * Names the kinds of geometry problem that can be reported, such as open or self-intersecting
 * contours.
 */
namespace PlasmaNest.Core.Geometry;

public enum IssueType
{
    OpenContour,
    DuplicateEntity,
    SelfIntersection,
    UnclosedContour,
    InvalidGeometry
}
