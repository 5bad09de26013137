/*
 * Tests the GCodeValidator's geometry, toolpath, export and sheet-bounds checks, plus the machine
 * safety summary. It reuses the toolpath fixture from ToolpathTests and a post-processor text from
 * PostProcessorTests.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Nesting;
using PlasmaNest.Core.Project;
using PlasmaNest.Core.Technology;
using PlasmaNest.Core.Toolpath;
using PlasmaNest.PostProcessor;
using PlasmaNest.Validation;

namespace PlasmaNest.Tests;

public sealed class ValidationTests
{
    private readonly GCodeValidator _validator = new();

    [Fact]
    public void Checks_GeometryToolpathAndExport()
    {
        var open = new Contour { Points = [new(0, 0), new(5, 5)], Kind = ContourKind.Open };
        // An open contour next to a closed one gives one issue but still passes.
        var geometry = _validator.ValidateGeometry([Shapes.Rectangle(0, 0, 10, 10), open]);
        Assert.True(geometry.IsValid);
        Assert.Equal(ValidationSeverity.Warning, Assert.Single(geometry.Issues).Severity);
        var onlyOpen = _validator.ValidateGeometry([open]);
        Assert.False(onlyOpen.IsValid);
        // The closed-contour message is the last issue, after any issue about the open contour
        // itself.
        Assert.Equal("No closed contours found — check DXF geometry", onlyOpen.Issues[^1].Message);
        Assert.False(_validator.ValidateGeometry([]).IsValid);

        var toolpath = ToolpathTests.Generate(new ToolpathGenerationOptions());
        Assert.True(_validator.ValidateToolpath(toolpath).IsValid);
        Assert.False(_validator.ValidateToolpath(new ToolpathDocument()).IsValid);
        var unlit = new ToolpathDocument { Operations = { new ToolpathOperation { Name = "x", Segments = [new LinearMoveSegment(1, 1, 100)] } } };
        Assert.Equal("Operation x has cut moves without torch ON", Assert.Single(_validator.ValidateToolpath(unlit).Issues).Message);

        var post = new PostProcessorParser().Parse(PostProcessorTests.Post);
        var project = new ProjectDocument();
        // With no placements, the export gets one issue but is still valid.
        var export = _validator.ValidateExport(project, toolpath, post);
        Assert.True(export.IsValid);
        Assert.Equal("No parts placed on sheet", Assert.Single(export.Issues).Message);
        project.Placements.Add(new PartPlacement());
        Assert.Empty(_validator.ValidateExport(project, toolpath, post).Issues);
        // The unlit toolpath and a post with only a name line together give seven issues.
        var failed = _validator.ValidateExport(project, unlit, new PostProcessorParser().Parse("POSTPROCESSOR \"p\""));
        Assert.False(failed.IsValid);
        Assert.Equal(7, failed.Issues.Count);
    }

    [Fact]
    public void SheetBounds_FlagsContourPastTheMargin()
    {
        // The usable area runs from 10 to 490 in X and from 10 to 290 in Y.
        var sheet = new SheetDefinition { Width = 500, Height = 300, LeftMargin = 10, RightMargin = 10, TopMargin = 10, BottomMargin = 10 };
        // This rectangle fills the area exactly, so touching the margin is allowed.
        var inside = Shapes.Rectangle(10, 10, 480, 280);
        // This one ends at X 495, past 490. The next starts at Y 5, below 10.
        var pastRight = Shapes.Rectangle(400, 100, 95, 50);
        var pastBottom = Shapes.Rectangle(100, 5, 50, 50);
        // This open contour lies outside the sheet but is not flagged.
        var openPast = new Contour { Points = [new(-50, -50), new(0, 0)], Kind = ContourKind.Open };

        var result = _validator.ValidateSheetBounds([inside, pastRight, pastBottom, openPast], sheet);

        Assert.False(result.IsValid);
        // Issues follow the order of the input contours.
        Assert.Equal([pastRight.Id, pastBottom.Id], result.Issues.Select(i => i.RelatedContourId!.Value));
        Assert.True(_validator.ValidateSheetBounds([inside], sheet).IsValid);
    }

    [Fact]
    public void SafetySummary_UsesPostVariablesOrFallbacks()
    {
        var post = new PostProcessorParser().Parse(PostProcessorTests.Post);
        // The M codes come from the post, THC Disabled comes from the tool, and Safe Z comes from
        // the machine, written as "12 mm".
        var warnings = MachineSafetyCheck.GetWarnings(new MachineDefinition { SafeZ = 12 }, new ToolDefinition { ThcEnabled = false }, post);

        Assert.Equal(
            [("Torch ON command", "M03"), ("Torch OFF command", "M05"), ("THC", "Disabled"), ("THC ON", "M62"), ("THC OFF", "M11"), ("Safe Z", "12 mm")],
            warnings.Select(w => (w.Label, w.Value)));
    }
}
