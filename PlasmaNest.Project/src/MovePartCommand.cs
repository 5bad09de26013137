/*
 * Moves one part placement by a fixed offset and back again as an undoable step, remembering the
 * offset it applied. For example, X = 10 with dx = 5 gives 15 on Execute and 10 again on Undo.
 */
using PlasmaNest.Core.Commands;
using PlasmaNest.Core.Nesting;

namespace PlasmaNest.Project;

public sealed class MovePartCommand : IUndoableCommand
{
    private readonly PartPlacement _placement;
    private readonly double _dx;
    private readonly double _dy;
    private double _undoneDx;
    private double _undoneDy;

    public MovePartCommand(PartPlacement placement, double dx, double dy)
    {
        _placement = placement;
        _dx = dx;
        _dy = dy;
    }

    public string Description => "Move part";

    public void Execute()
    {
        // The applied offset is stored so Undo subtracts exactly it; before any Execute both are
        // 0, so Undo leaves the placement unchanged.
        _undoneDx = _dx;
        _undoneDy = _dy;
        _placement.X += _dx;
        _placement.Y += _dy;
    }

    public void Undo()
    {
        _placement.X -= _undoneDx;
        _placement.Y -= _undoneDy;
    }
}
