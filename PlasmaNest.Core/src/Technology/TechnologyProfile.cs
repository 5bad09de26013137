/*
 * Bundles a machine, a tool, a toolpath preset and resolved generation parameters, each defaulting
 * to a new instance so none is null.
 */
namespace PlasmaNest.Core.Technology;

public sealed class TechnologyProfile
{
    public MachineDefinition Machine { get; set; } = new();
    public ToolDefinition Tool { get; set; } = new();
    public ToolpathPreset Toolpath { get; set; } = new();
    public Toolpath.ToolpathGenerationOptions ResolvedParameters { get; set; } = new();
}
