/*
 * Immutable state of the simulation at one moment: XYZ position, feed, torch and height-control
 * flags, current operation and segment, progress and state.
 */
namespace PlasmaNest.Core.Simulation;

public sealed class SimulationSnapshot
{
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    public double Feed { get; init; }
    public bool TorchOn { get; init; }
    public bool ThcOn { get; init; }
    public Guid? CurrentOperationId { get; init; }
    public int CurrentSegmentIndex { get; init; }
    public double ProgressPercent { get; init; }
    public SimulationState State { get; init; }
}
