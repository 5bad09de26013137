/*
 * Input to a nesting run: the sheet, parts, existing placements, spacing (default 3.0), rotation
 * mode, goal and geometry lookup. Parts and ExistingPlacements are get-only lists that callers
 * fill in place.
 */
namespace PlasmaNest.Core.Nesting;

public sealed class NestRequest
{
    public SheetDefinition Sheet { get; set; } = new();
    public List<PartDefinition> Parts { get; } = [];
    public List<PartPlacement> ExistingPlacements { get; } = [];
    public double PartSpacing { get; set; } = 3.0;
    public RotationMode RotationMode { get; set; } = RotationMode.Fixed90Steps;
    public NestOptimizationGoal PrimaryGoal { get; set; }
    public bool NestRemainingOnly { get; set; }
    /// <summary>
    /// Defaults to an empty dictionary rather than null.
    /// </summary>
    public IReadOnlyDictionary<Guid, Geometry.GeometryDocument> Geometries { get; set; } = new Dictionary<Guid, Geometry.GeometryDocument>();
}
