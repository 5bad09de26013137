/*
 * Derives contours and an analysis from a geometry document; MergeSegments returns a document and
 * takes a tolerance that defaults to 0.01.
 */
using PlasmaNest.Core.Geometry;

namespace PlasmaNest.Core.Interfaces;

public interface IGeometryEngine
{
    IReadOnlyList<Contour> FindContours(GeometryDocument document);
    GeometryAnalysis Analyze(GeometryDocument document);
    GeometryDocument MergeSegments(GeometryDocument document, double tolerance = 0.01);
}
