/*
 * Generate builds a ToolpathDocument from contours, placements, geometries, an operation and
 * options. Three optional dictionaries keyed by Guid can set a start index, a reversal flag or a
 * start point. CalculateStatistics summarizes a document against a sheet, a cut area in square
 * millimetres, and the same options type.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Nesting;
using PlasmaNest.Core.Technology;
using PlasmaNest.Core.Toolpath;

namespace PlasmaNest.Core.Interfaces;

public interface IToolpathGenerator
{
    ToolpathDocument Generate(
        IReadOnlyList<Contour> contours,
        IReadOnlyList<PartPlacement> placements,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries,
        PlasmaOperation operation,
        ToolpathGenerationOptions options,
        IReadOnlyDictionary<Guid, int>? contourStartIndices = null,
        IReadOnlyDictionary<Guid, bool>? contourReversed = null,
        IReadOnlyDictionary<Guid, Point2D>? contourStartPoints = null);

    ToolpathStatistics CalculateStatistics(
        ToolpathDocument document,
        SheetDefinition sheet,
        double cutAreaMm2,
        ToolpathGenerationOptions options);
}
