/*
 * Outcome of a nesting run: a success flag or error message, placements filled in place, and
 * settable utilization and area figures.
 */
namespace PlasmaNest.Core.Nesting;

public sealed class NestResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public List<PartPlacement> Placements { get; } = [];
    public double UtilizationPercent { get; set; }
    public double UsedAreaMm2 { get; set; }
    public double RemainingAreaMm2 { get; set; }
}
