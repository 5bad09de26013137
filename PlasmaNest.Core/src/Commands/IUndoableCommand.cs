/*
 * Contract for a reversible action: Execute applies it, Undo reverts it, and Description labels
 * it.
 */
namespace PlasmaNest.Core.Commands;

public interface IUndoableCommand
{
    string Description { get; }
    void Execute();
    void Undo();
}
