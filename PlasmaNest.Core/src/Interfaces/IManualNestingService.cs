/*
 * Edits part placements one at a time: each method takes a PartPlacement and returns a
 * PartPlacement, so the edit comes back as the result. CreateRectangularArray expands one source
 * into a list from row and column counts and X and Y spacing.
 */
using PlasmaNest.Core.Nesting;

namespace PlasmaNest.Core.Interfaces;

public interface IManualNestingService
{
    PartPlacement MovePart(PartPlacement placement, double dx, double dy);
    PartPlacement RotatePart(PartPlacement placement, double angleDegrees);
    PartPlacement SetRotation(PartPlacement placement, double angleDegrees);
    PartPlacement MirrorPart(PartPlacement placement, bool mirrorX, bool mirrorY);
    PartPlacement SnapToGrid(PartPlacement placement, double gridSize);
    IReadOnlyList<PartPlacement> CreateRectangularArray(
        PartPlacement source,
        int rows,
        int cols,
        double spacingX,
        double spacingY);
}
