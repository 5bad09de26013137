/*
 * Gives a set of toolpath generation settings an Id, a version, a name and a description.
 */
using PlasmaNest.Core.Toolpath;

namespace PlasmaNest.Core.Technology;

public sealed class ToolpathPreset
{
    public Guid Id { get; init; } = Guid.NewGuid();
    
    public int Version { get; set; } = 1;
    
    public string Name { get; set; } = string.Empty;
    
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Starts as a new options object holding its own defaults.
    /// </summary>
    public ToolpathGenerationOptions Options { get; set; } = new();
}
