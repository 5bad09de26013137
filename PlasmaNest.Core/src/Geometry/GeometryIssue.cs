namespace PlasmaNest.Core.Geometry;

/// <summary>A single validation issue found in the geometry.</summary>
public sealed record GeometryIssue(
    Guid Id,
    IssueType Type,
    IssueSeverity Severity,
    string Message,
    BoundingBox? HighlightBounds,
    Guid? ContourId = null
);
