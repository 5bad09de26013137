/*
 * Mutable set of per-job values passed to G-code generation: project name, sheet size, tool name
 * and number, kerf, spindle speed, cut feed and an optional arc voltage.
 */
using PlasmaNest.Core.PostProcessor;
using PlasmaNest.Core.Technology;
using PlasmaNest.Core.Toolpath;

namespace PlasmaNest.Core.Interfaces;

public sealed class GCodeGenerationContext
{
    public string ProjectName { get; set; } = string.Empty;
    public double SheetWidth { get; set; }
    public double SheetHeight { get; set; }
    public string ToolName { get; set; } = string.Empty;
    public int ToolNumber { get; set; } = 1;
    public double Kerf { get; set; }
    public double SpindleSpeed { get; set; } = 500;
    public double CutFeed { get; set; }
    /// <summary>
    /// Null means no arc voltage was given, unlike the doubles above, which default to zero.
    /// </summary>
    public double? ArcVoltage { get; set; }
    /// <summary>
    /// Get-only, so callers add entries rather than replace the dictionary.
    /// </summary>
    public Dictionary<string, string> Variables { get; } = new();
}
