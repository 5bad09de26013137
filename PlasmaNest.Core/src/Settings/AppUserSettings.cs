/*
 * User preferences persisted across sessions: language, theme, machine travel and axis limits,
 * origin corner, default selections, canvas and toolpath colours, visible table columns, recent
 * projects and a skipped update version.
 */
using PlasmaNest.Core.Geometry;

namespace PlasmaNest.Core.Settings;

public sealed class AppUserSettings
{
    public string Language { get; set; } = "pl-PL";
    public bool IsDarkTheme { get; set; } = true;
    /// <summary>
    /// These defaults (1500, 3000, 100) match the MachineDefinition travel defaults.
    /// </summary>
    public double XTravel { get; set; } = 1500;
    public double YTravel { get; set; } = 3000;
    public double ZTravel { get; set; } = 100;
    /// <summary>
    /// Each Min defaults to 0 and each Max to its travel value, so each range spans the full
    /// travel. They are separate properties, so changing a travel value does not move the matching
    /// Max.
    /// </summary>
    public double XMin { get; set; }
    public double XMax { get; set; } = 1500;
    public double YMin { get; set; }
    public double YMax { get; set; } = 3000;
    public double ZMin { get; set; }
    public double ZMax { get; set; } = 100;
    public MachineOriginCorner Origin { get; set; } = MachineOriginCorner.BottomLeft;
    public Guid? DefaultMachineId { get; set; }
    public Guid? LastSelectedToolId { get; set; }
    public Guid? LastSelectedToolpathPresetId { get; set; }
    public string? DefaultPostProcessorPath { get; set; }
    public string SheetColor { get; set; } = "#FFE8EEF2";
    public string CanvasBackgroundColor { get; set; } = "#FF2B2B2B";
    public bool ShowCanvasGrid { get; set; } = true;
    public string GridColor { get; set; } = "#FF5B646D";
    public double GridSpacingMm { get; set; } = 100;
    public string ToolpathCutColor { get; set; } = "#FFD73434";
    /// <summary>
    /// Both column lists default to empty.
    /// </summary>
    public List<string> VisibleToolColumns { get; set; } = [];
    public List<string> VisibleToolpathColumns { get; set; } = [];
    public List<RecentProjectEntry> RecentProjects { get; set; } = [];
    /// <summary>
    /// Null when no update version has been skipped.
    /// </summary>
    public string? SkippedUpdateVersion { get; set; }
}
