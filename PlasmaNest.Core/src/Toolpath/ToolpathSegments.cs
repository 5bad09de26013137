/*
 * Defines the concrete segment records; each passes a fixed ToolpathSegmentType to the
 * ToolpathSegment base. Because they are records, two segments with equal fields compare as equal.
 */
namespace PlasmaNest.Core.Toolpath;

public sealed record TorchOnSegment() : ToolpathSegment(ToolpathSegmentType.TorchOn);

public sealed record TorchOffSegment() : ToolpathSegment(ToolpathSegmentType.TorchOff);

/// <summary>
/// Rapid defaults to false, so a Z move is treated as a feed move unless it is flagged.
/// </summary>
public sealed record ZMoveSegment(double Z, double Feed, bool Rapid = false)
    : ToolpathSegment(ToolpathSegmentType.ZMove);

public sealed record ThcOnSegment() : ToolpathSegment(ToolpathSegmentType.ThcOn);

public sealed record ThcOffSegment() : ToolpathSegment(ToolpathSegmentType.ThcOff);

public sealed record CommentSegment(string Text) : ToolpathSegment(ToolpathSegmentType.Comment);

/// <summary>
/// Lead-in and lead-out each carry an X, Y position and their own feed.
/// </summary>
public sealed record LeadInSegment(double X, double Y, double Feed)
    : ToolpathSegment(ToolpathSegmentType.LeadIn);

public sealed record LeadOutSegment(double X, double Y, double Feed)
    : ToolpathSegment(ToolpathSegmentType.LeadOut);
