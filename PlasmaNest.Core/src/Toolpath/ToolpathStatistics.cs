/*
 * Holds one summary of a toolpath job: part and pierce counts, distances in mm, areas in mm² and
 * time estimates. Every property is init-only, so the values are fixed once the object is created.
 */
namespace PlasmaNest.Core.Toolpath;

public sealed class ToolpathStatistics
{
    public int PartCount { get; init; }
    
    public double SheetUtilizationPercent { get; init; }
    
    public double CutDistanceMm { get; init; }
    
    public double RapidDistanceMm { get; init; }
    
    public int PierceCount { get; init; }
    
    public double CutAreaMm2 { get; init; }
    
    public double RemainingAreaMm2 { get; init; }
    
    public TimeSpan EstimatedCuttingTime { get; init; }
    
    public TimeSpan EstimatedPierceTime { get; init; }
    
    public TimeSpan EstimatedRapidTime { get; init; }
    
    /// <summary>
    /// Stored as its own value; nothing here adds up the three other estimates.
    /// </summary>
    public TimeSpan EstimatedTotalTime { get; init; }
}
