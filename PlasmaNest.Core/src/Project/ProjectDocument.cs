/*
 * Saved state of one project: its sheet, part definitions, placements, operations and nesting
 * settings. It also holds per-contour start and direction overrides, and selected machine, tool,
 * preset and post-processor ids with optional full snapshots of each. Cached toolpath and
 * statistics sit beside these. Every collection and the sheet default to empty instances, so a new
 * document needs no null checks.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Nesting;
using PlasmaNest.Core.PostProcessor;
using PlasmaNest.Core.Technology;

namespace PlasmaNest.Core.Project;

public sealed class ProjectDocument
{
    /// <summary>
    /// New documents are stamped with this value; a loaded document may carry a different
    /// SchemaVersion.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string Name { get; set; } = "Untitled";
    /// <summary>
    /// Both timestamps default to the UTC time at which the document is constructed.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    public string? Comments { get; set; }
    public SheetDefinition Sheet { get; set; } = new();
    public List<PartDefinition> Parts { get; set; } = [];
    public List<PartPlacement> Placements { get; set; } = [];
    public List<PlasmaOperation> Operations { get; set; } = [];
    public double PartSpacing { get; set; } = 3;
    public RotationMode RotationMode { get; set; } = RotationMode.Fixed90Steps;
    /// <summary>
    /// These three dictionaries are keyed by Guid and hold a start index, a start point and a
    /// reversal flag.
    /// </summary>
    public Dictionary<Guid, int> ContourStartIndices { get; set; } = new();
    public Dictionary<Guid, Point2D> ContourStartPoints { get; set; } = new();
    public Dictionary<Guid, bool> ContourReversed { get; set; } = new();
    public Guid? SelectedMachineId { get; set; }
    public Guid? SelectedToolId { get; set; }
    public Guid? SelectedToolpathPresetId { get; set; }
    public Guid? SelectedPostProcessorId { get; set; }
    public string? SelectedPostProcessorPath { get; set; }
    /// <summary>
    /// Each snapshot is nullable and independent of the matching Selected*Id, so an id can be set
    /// while its snapshot is null, or the reverse.
    /// </summary>
    public ToolDefinition? ToolSnapshot { get; set; }
    public ToolpathPreset? ToolpathSnapshot { get; set; }
    public MachineDefinition? MachineSnapshot { get; set; }
    public PostProcessorSnapshot? PostProcessorSnapshot { get; set; }
    public NestOptimizationGoal OptimizationGoal { get; set; }
    public Toolpath.ToolpathDocument? CachedToolpath { get; set; }
    public Toolpath.ToolpathStatistics? Statistics { get; set; }
    /// <summary>
    /// False by default on a new document.
    /// </summary>
    public bool IsNestLayoutCurrent { get; set; }
    public AutoSaveSettings AutoSave { get; set; } = new();
}
