/*
 * Result of a geometry check: a validity flag plus issues, each with severity, message, optional
 * contour id and optional bounds to highlight.
 */
using PlasmaNest.Core.Geometry;

namespace PlasmaNest.Core.Interfaces;

public sealed class ValidationResult
{
    public bool IsValid { get; init; }
    public List<ValidationIssue> Issues { get; init; } = [];

    public static ValidationResult Success() =>
        new() { IsValid = true };

    /// <summary>
    /// The params array is copied into a new list. Calling Failure with no issues still yields
    /// IsValid false, because validity comes from the factory and not from the issues.
    /// </summary>
    public static ValidationResult Failure(params ValidationIssue[] issues) =>
        new() { IsValid = false, Issues = [.. issues] };
}

public sealed class ValidationIssue
{
    public ValidationSeverity Severity { get; init; }
    public string Message { get; init; } = string.Empty;
    public Guid? RelatedContourId { get; init; }
    public BoundingBox? HighlightBounds { get; init; }
}
