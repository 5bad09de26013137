/*
 * Describes one cutting tool's settings as a plain data holder with defaults; nothing here
 * validates or derives values, so zero or negative numbers are accepted as given.
 */
namespace PlasmaNest.Core.Technology;

public sealed class ToolDefinition
{
    /// <summary>
    /// Init-only, so the fresh Guid from each construction can be replaced only at initialization.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    
    /// <summary>
    /// Starts at 1; nothing in this class increments it.
    /// </summary>
    public int Version { get; set; } = 1;
    
    public string Name { get; set; } = string.Empty;
    
    public string Description { get; set; } = string.Empty;
    
    public string MaterialName { get; set; } = string.Empty;
    
    public double MaterialThickness { get; set; }
    
    public double NozzleDiameter { get; set; }
    
    public double Current { get; set; }
    
    /// <summary>
    /// These defaults match ToolpathGenerationOptions: kerf 1.2, pierce height 3.5, cut height 1.5,
    /// delay 0.8, and feeds 1800 and 500 against CutSpeed and PierceSpeed.
    /// </summary>
    public double KerfWidth { get; set; } = 1.2;

    public double ArcVoltage { get; set; }

    public double PierceHeight { get; set; } = 3.5;
    
    public double CutHeight { get; set; } = 1.5;
    
    public double PierceDelay { get; set; } = 0.8;
    
    public double CutFeed { get; set; } = 1800.0;
    
    public double PierceFeed { get; set; } = 500.0;
    
    public string ElectrodeType { get; set; } = string.Empty;
    
    public bool ThcEnabled { get; set; } = true;
    
    public bool AutoGenerateName { get; set; }

    /// <summary>
    /// Nullable, so null means no preset id is assigned.
    /// </summary>
    public Guid? DefaultToolpathPresetId { get; set; }
}
