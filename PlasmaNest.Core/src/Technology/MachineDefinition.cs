/*
 * Machine description: controller type, axis travel, maximum feed and rapid rates, units ("mm" by
 * default), coordinate system and safe Z height.
 */
namespace PlasmaNest.Core.Technology;

public sealed class MachineDefinition
{
    /// <summary>
    /// Init-only and fresh per instance, so the id stays fixed after construction.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public int Version { get; set; } = 1;
    public string Name { get; set; } = string.Empty;
    public ControllerType Controller { get; set; }
    public double XTravel { get; set; } = 1500;
    public double YTravel { get; set; } = 3000;
    public double ZTravel { get; set; } = 100;
    public double MaxFeed { get; set; } = 6000;
    public double MaxRapid { get; set; } = 12000;
    public string Units { get; set; } = "mm";
    /// <summary>
    /// G54 is the standard first G-code work offset.
    /// </summary>
    public string CoordinateSystem { get; set; } = "G54";
    public double SafeZ { get; set; } = 10;
}
