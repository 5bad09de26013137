/*
 * Plays a loaded toolpath over time. Load takes a document and a rapid speed that defaults to 6000
 * mm/min. Play, Pause, Stop, single steps and SeekTo by percent drive playback, Advance takes
 * elapsed seconds and returns a bool, and snapshots arrive through SnapshotChanged.
 */
using PlasmaNest.Core.Simulation;
using PlasmaNest.Core.Toolpath;

namespace PlasmaNest.Core.Interfaces;

public interface ISimulationEngine
{
    SimulationState State { get; }
    double SpeedMultiplier { get; set; }
    SimulationSnapshot CurrentSnapshot { get; }
    bool HasSteps { get; }

    void Load(ToolpathDocument document, double rapidSpeedMmMin = 6000);
    void Play();
    void Pause();
    void Stop();
    bool Advance(double deltaSeconds);
    void StepForward();
    void StepBackward();
    void SeekTo(double progressPercent);

    event EventHandler<SimulationSnapshot>? SnapshotChanged;
    event EventHandler? SimulationCompleted;
}
