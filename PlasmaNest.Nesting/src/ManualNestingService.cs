using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Nesting;

namespace PlasmaNest.Nesting;

public sealed class ManualNestingService : IManualNestingService
{
    public PartPlacement MovePart(PartPlacement placement, double dx, double dy)
    {
        // Offsets are relative to the current position, and no bounds or overlap check is made.
        placement.X += dx;
        placement.Y += dy;
        return placement;
    }

    public PartPlacement RotatePart(PartPlacement placement, double angleDegrees)
    {
        // Adds to the current rotation, so repeated calls accumulate before wrapping into [0,
        // 360).
        placement.Rotation = NormalizeAngle(placement.Rotation + angleDegrees);
        return placement;
    }

    public PartPlacement SetRotation(PartPlacement placement, double angleDegrees)
    {
        placement.Rotation = NormalizeAngle(angleDegrees);
        return placement;
    }

    public PartPlacement MirrorPart(PartPlacement placement, bool mirrorX, bool mirrorY)
    {
        // Each true flag toggles its axis, so mirroring the same axis twice restores the original
        // state.
        if (mirrorX)
        {
            placement.MirroredX = !placement.MirroredX;
        }

        if (mirrorY)
        {
            placement.MirroredY = !placement.MirroredY;
        }

        return placement;
    }

    public PartPlacement SnapToGrid(PartPlacement placement, double gridSize)
    {
        // A zero or negative grid leaves the placement unchanged, which also avoids dividing by
        // zero below.
        if (gridSize <= 0) return placement;

        // Rounds each coordinate to the nearest multiple of gridSize using Math.Round's default
        // round-half-to-even rule. For example, with grid 5, X 12.4 gives 10, and X 12.5 also
        // gives 10 because 2.5 rounds to 2.
        placement.X = Math.Round(placement.X / gridSize) * gridSize;
        placement.Y = Math.Round(placement.Y / gridSize) * gridSize;
        return placement;
    }

    public IReadOnlyList<PartPlacement> CreateRectangularArray(
        PartPlacement source, int rows, int cols, double spacingX, double spacingY)
    {
        var result = new List<PartPlacement>();

        // Counts below 1 become 1, so a 1x1 or invalid request returns an empty list.
        rows = Math.Max(1, rows);
        cols = Math.Max(1, cols);

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                if (r == 0 && c == 0) continue; // Skip the source

                // The source holds slot 0, so a 2x3 grid yields five copies with InstanceIndex 1
                // to 5 in row-major order. Every copy is unlocked whatever the source's lock
                // state.
                result.Add(new PartPlacement
                {
                    PartDefinitionId = source.PartDefinitionId,
                    X = source.X + c * spacingX,
                    Y = source.Y + r * spacingY,
                    Rotation = source.Rotation,
                    MirroredX = source.MirroredX,
                    MirroredY = source.MirroredY,
                    IsLocked = false,
                    InstanceIndex = r * cols + c
                });
            }
        }

        return result;
    }

    private static double NormalizeAngle(double angle)
    {
        // C# remainder keeps the dividend's sign, so -90 stays -90 here and becomes 270 below,
        // while 450 becomes 90.
        angle %= 360.0;
        if (angle < 0) angle += 360.0;
        return angle;
    }
}
