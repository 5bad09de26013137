/*
 * Stores a placement's full position, rotation and mirror flags before and after an edit as two
 * snapshots, and undoes or redoes the edit by writing one whole snapshot back onto the same
 * placement.
 */
using PlasmaNest.Core.Commands;
using PlasmaNest.Core.Nesting;

namespace PlasmaNest.Project;

public readonly record struct PlacementSnapshot(
    double X,
    double Y,
    double Rotation,
    bool MirroredX,
    bool MirroredY);

public sealed class PlacementTransformCommand : IUndoableCommand
{
    private readonly PartPlacement _placement;
    private readonly PlacementSnapshot _before;
    private readonly PlacementSnapshot _after;

    public PlacementTransformCommand(PartPlacement placement, PlacementSnapshot before, PlacementSnapshot after)
    {
        _placement = placement;
        _before = before;
        _after = after;
    }

    public string Description => "Transform part";

    public void Execute() => Apply(_after);

    public void Undo() => Apply(_before);

    /// <summary>
    /// Every field is assigned absolutely rather than adjusted, so repeated Execute or Undo calls
    /// leave the same result and fields that did not change keep their value.
    /// </summary>
    private void Apply(PlacementSnapshot snapshot)
    {
        _placement.X = snapshot.X;
        _placement.Y = snapshot.Y;
        _placement.Rotation = snapshot.Rotation;
        _placement.MirroredX = snapshot.MirroredX;
        _placement.MirroredY = snapshot.MirroredY;
    }
}
