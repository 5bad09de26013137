/*
 * Checks contour geometry, sheet fit, generated toolpaths and export readiness, reporting findings
 * as ValidationIssue entries with Warning or Error severity. ValidateExport reuses
 * ValidateToolpath and adds post-processor validation and a placement check, so one result gathers
 * problems from all three. Warnings alone leave a result valid, and any Error makes it a failure.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Nesting;
using PlasmaNest.Core.PostProcessor;
using PlasmaNest.Core.Project;
using PlasmaNest.Core.Toolpath;
using PlasmaNest.PostProcessor;

namespace PlasmaNest.Validation;

public sealed class GCodeValidator : IGCodeValidator
{
    public ValidationResult ValidateGeometry(IReadOnlyList<Contour> contours)
    {
        var issues = new List<ValidationIssue>();
        // Contours are split by IsClosed because only closed ones are cut; open ones are reported
        // but never stop validation by themselves.
        var closed = contours.Where(c => c.IsClosed).ToList();
        var open = contours.Where(c => !c.IsClosed).ToList();

        foreach (var contour in open)
        {
            issues.Add(new ValidationIssue
            {
                Message = "Open contour ignored (not cut)",
                Severity = ValidationSeverity.Warning,
                RelatedContourId = contour.Id,
                HighlightBounds = contour.GetBounds()
            });
        }

        // With 2 open and 0 closed contours, the result is a failure carrying both open-contour
        // warnings plus this error.
        if (closed.Count == 0)
        {
            issues.Add(new ValidationIssue
            {
                Message = open.Count > 0
                    ? "No closed contours found — check DXF geometry"
                    : "No contours found for cutting",
                Severity = ValidationSeverity.Error
            });
            return ValidationResult.Failure(issues.ToArray());
        }

        // When only open-contour warnings were found, the result stays valid but still carries
        // them.
        return issues.Count == 0 ? ValidationResult.Success() : new ValidationResult { IsValid = true, Issues = issues };
    }

    public ValidationResult ValidateSheetBounds(IReadOnlyList<Contour> contours, SheetDefinition sheet)
    {
        var issues = new List<ValidationIssue>();
        // Open contours are skipped here because ValidateGeometry already reports them as ignored.
        foreach (var contour in contours.Where(c => c.IsClosed))
        {
            if (!SheetBoundsHelper.IsContourWithinUsableArea(contour, sheet))
            {
                issues.Add(new ValidationIssue
                {
                    Message = "Contour extends outside sheet cut area",
                    Severity = ValidationSeverity.Error,
                    RelatedContourId = contour.Id,
                    HighlightBounds = contour.GetBounds()
                });
            }
        }

        // Every out-of-bounds contour is collected before returning, so the user sees all
        // offenders at once.
        return issues.Count == 0 ? ValidationResult.Success() : ValidationResult.Failure(issues.ToArray());
    }

    public ValidationResult ValidateToolpath(ToolpathDocument document)
    {
        if (document.Operations.Count == 0)
        {
            return ValidationResult.Failure(new ValidationIssue
            {
                Message = "No toolpath operations generated",
                Severity = ValidationSeverity.Error
            });
        }

        foreach (var operation in document.Operations)
        {
            // Only the presence of a TorchOnSegment is checked, not whether it comes before the
            // cut moves.
            var hasTorchOn = operation.Segments.Any(s => s is TorchOnSegment);
            var hasCuts = operation.Segments.Any(s => s is LinearMoveSegment or ArcMoveSegment);
            if (hasCuts && !hasTorchOn)
            {
                // Returns at the first operation that fails, so later failing operations go
                // unreported in this result.
                return ValidationResult.Failure(new ValidationIssue
                {
                    Message = $"Operation {operation.Name} has cut moves without torch ON",
                    Severity = ValidationSeverity.Error
                });
            }
        }

        return ValidationResult.Success();
    }

    public ValidationResult ValidateExport(
        ProjectDocument project,
        ToolpathDocument toolpath,
        PostProcessorDefinition? postProcessor)
    {
        var issues = new List<ValidationIssue>();
        // Toolpath issues are added only when that check failed, which makes them all errors.
        var toolpathResult = ValidateToolpath(toolpath);
        if (!toolpathResult.IsValid)
            issues.AddRange(toolpathResult.Issues);

        var postResult = new PostProcessorParser().Validate(postProcessor);
        if (!postResult.IsValid)
        {
            // Only error-level parser issues are carried over, as Error issues with no contour id
            // or highlight.
            foreach (var issue in postResult.Issues.Where(i => i.IsError))
                issues.Add(new ValidationIssue { Message = issue.Message, Severity = ValidationSeverity.Error });
        }

        // An empty placement list only warns, so on its own it does not block export.
        if (project.Placements.Count == 0)
        {
            issues.Add(new ValidationIssue
            {
                Message = "No parts placed on sheet",
                Severity = ValidationSeverity.Warning
            });
        }

        // Validity depends only on whether any Error was collected; warnings travel along with a
        // valid result.
        return issues.Any(i => i.Severity == ValidationSeverity.Error)
            ? ValidationResult.Failure(issues.ToArray())
            : new ValidationResult { IsValid = true, Issues = issues };
    }
}
