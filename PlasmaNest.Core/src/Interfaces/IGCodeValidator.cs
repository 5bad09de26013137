/*
 * Checks work at successive stages, each returning a ValidationResult: contours alone, contours
 * against a sheet, a toolpath document, and finally project, toolpath and post-processor together
 * for export.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Nesting;
using PlasmaNest.Core.PostProcessor;
using PlasmaNest.Core.Project;
using PlasmaNest.Core.Toolpath;

namespace PlasmaNest.Core.Interfaces;

public interface IGCodeValidator
{
    ValidationResult ValidateGeometry(IReadOnlyList<Contour> contours);
    ValidationResult ValidateSheetBounds(IReadOnlyList<Contour> contours, SheetDefinition sheet);
    ValidationResult ValidateToolpath(ToolpathDocument document);
    ValidationResult ValidateExport(
        ProjectDocument project,
        ToolpathDocument toolpath,
        PostProcessorDefinition postProcessor);
}
