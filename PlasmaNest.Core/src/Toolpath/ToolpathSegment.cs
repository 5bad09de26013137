using System.Text.Json.Serialization;

namespace PlasmaNest.Core.Toolpath;

/// <summary>
/// Base of all toolpath steps; each record serializes under its own tag so a cached toolpath
/// reads back as the same records.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "segmentKind")]
[JsonDerivedType(typeof(RapidMoveSegment),  "rapid")]
[JsonDerivedType(typeof(LinearMoveSegment), "linear")]
[JsonDerivedType(typeof(ArcMoveSegment),    "arc")]
[JsonDerivedType(typeof(PierceSegment),     "pierce")]
[JsonDerivedType(typeof(TorchOnSegment),    "torchOn")]
[JsonDerivedType(typeof(TorchOffSegment),   "torchOff")]
[JsonDerivedType(typeof(ZMoveSegment),      "zMove")]
[JsonDerivedType(typeof(ThcOnSegment),      "thcOn")]
[JsonDerivedType(typeof(ThcOffSegment),     "thcOff")]
[JsonDerivedType(typeof(CommentSegment),    "comment")]
[JsonDerivedType(typeof(LeadInSegment),     "leadIn")]
[JsonDerivedType(typeof(LeadOutSegment),    "leadOut")]
public abstract record ToolpathSegment(ToolpathSegmentType Type);

/// <summary>
/// A null Z leaves the height as it is.
/// </summary>
public sealed record RapidMoveSegment(double X, double Y, double? Z = null)
    : ToolpathSegment(ToolpathSegmentType.RapidMove);

public sealed record LinearMoveSegment(double X, double Y, double Feed, double? Z = null)
    : ToolpathSegment(ToolpathSegmentType.LinearMove);

/// <summary>
/// I and J give the centre relative to the start point, as in G02/G03.
/// </summary>
public sealed record ArcMoveSegment(double X, double Y, double I, double J, bool Clockwise, double Feed)
    : ToolpathSegment(ToolpathSegmentType.ArcMove);

public sealed record PierceSegment(double X, double Y, double DelaySeconds)
    : ToolpathSegment(ToolpathSegmentType.Pierce);
