/*
 * Playback state of the simulation: stopped, playing or paused.
 */
namespace PlasmaNest.Core.Simulation;

public enum SimulationState
{
    Stopped,
    Playing,
    Paused
}
