/*
 * Holds contour counts and the issues found by geometry validation; the two severity flags are
 * worked out from Issues on each read.
 */
namespace PlasmaNest.Core.Geometry;

/// <summary>Validation results for a set of contours.</summary>
public sealed class GeometryAnalysis
{
    public int ClosedContourCount { get; set; }
    public int OpenContourCount { get; set; }
    public int HoleCount { get; set; }

    public List<GeometryIssue> Issues { get; } = new();

    /// <summary>
    /// Both flags scan the whole list on every access, so an issue added later shows up at once.
    /// </summary>
    public bool HasErrors   => Issues.Any(i => i.Severity == IssueSeverity.Error);
    public bool HasWarnings => Issues.Any(i => i.Severity == IssueSeverity.Warning);
}
