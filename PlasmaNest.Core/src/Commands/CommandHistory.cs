namespace PlasmaNest.Core.Commands;

/// <summary>
/// Undo and redo stacks for one tab; past the capacity the oldest undo entry drops.
/// </summary>
public sealed class CommandHistory
{
    private readonly int _capacity;
    private readonly LinkedList<IUndoableCommand> _undo = new();
    private readonly Stack<IUndoableCommand> _redo = new();

    public CommandHistory(int capacity)
    {
        _capacity = Math.Max(1, capacity);
    }

    /// <summary>
    /// Runs the command and records it; any redo entries are dropped.
    /// </summary>
    public void Execute(IUndoableCommand command)
    {
        command.Execute();
        _undo.AddLast(command);
        _redo.Clear();
        if (_undo.Count > _capacity)
            _undo.RemoveFirst();
    }

    /// <summary>
    /// Returns false when there is nothing to undo.
    /// </summary>
    public bool Undo()
    {
        if (_undo.Last is not { } last)
            return false;
        _undo.RemoveLast();
        last.Value.Undo();
        _redo.Push(last.Value);
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0)
            return false;
        var command = _redo.Pop();
        command.Execute();
        _undo.AddLast(command);
        return true;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
