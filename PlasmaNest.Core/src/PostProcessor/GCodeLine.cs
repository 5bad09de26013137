/*
 * One output line of G-code, optionally linked back to a toolpath segment index and an operation
 * id.
 */
namespace PlasmaNest.Core.PostProcessor;

public sealed class GCodeLine
{
    public int LineNumber { get; init; }
    public string Text { get; init; } = string.Empty;
    public int? ToolpathSegmentIndex { get; init; }
    public Guid? OperationId { get; init; }
}
