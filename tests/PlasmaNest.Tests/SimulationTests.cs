/*
 * Replays toolpaths through the simulation engine: after Load, Advance moves time only while
 * playing, while Stop, the step calls and SeekTo move the cursor directly. Events raised on each
 * snapshot and on completion are counted.
 */
using PlasmaNest.Core.Simulation;
using PlasmaNest.Core.Toolpath;
using PlasmaNest.Simulation;

namespace PlasmaNest.Tests;

public sealed class SimulationTests
{
    [Fact]
    public void Replay_PlaysToCompletionPausesStopsStepsAndSeeks()
    {
        var toolpath = ToolpathTests.Generate(new ToolpathGenerationOptions());
        var engine = new ToolpathSimulationEngine();
        var completed = 0;
        engine.SimulationCompleted += (_, _) => completed++;
        var snapshots = new List<SimulationSnapshot>();
        engine.SnapshotChanged += (_, s) => snapshots.Add(s);

        engine.Load(toolpath);
        Assert.True(engine.HasSteps);
        // Advance does nothing and returns false until Play.
        Assert.False(engine.Advance(1));

        engine.Play();
        Assert.True(engine.Advance(0.5));
        Assert.InRange(engine.CurrentSnapshot.ProgressPercent, 0.1, 5);
        engine.Pause();
        var paused = engine.CurrentSnapshot;
        // While paused, Advance returns false and progress stays put.
        Assert.False(engine.Advance(10));
        Assert.Equal(paused.ProgressPercent, engine.CurrentSnapshot.ProgressPercent);

        engine.Play();
        engine.SpeedMultiplier = 10;
        while (engine.Advance(1)) { }
        Assert.Equal(1, completed);
        // Completion fires once and leaves the engine paused at 100 % with the torch off.
        Assert.Equal((SimulationState.Paused, 100.0, false), (engine.State, engine.CurrentSnapshot.ProgressPercent, engine.CurrentSnapshot.TorchOn));
        var last = toolpath.Operations[^1].Segments.OfType<ZMoveSegment>().Last();
        Assert.Equal(last.Z, engine.CurrentSnapshot.Z);

        engine.Stop();
        // Stop rewinds to segment 0 with X at 0.
        Assert.Equal((SimulationState.Stopped, 0, 0.0), (engine.State, engine.CurrentSnapshot.CurrentSegmentIndex, engine.CurrentSnapshot.X));
        engine.StepForward();
        engine.StepForward();
        var afterTwo = engine.CurrentSnapshot.CurrentSegmentIndex;
        // Two steps reach at least index 2; one step back lowers the index by one.
        Assert.True(afterTwo >= 2);
        engine.StepBackward();
        Assert.Equal(afterTwo - 1, engine.CurrentSnapshot.CurrentSegmentIndex);

        engine.SeekTo(50);
        Assert.Equal(50, engine.CurrentSnapshot.ProgressPercent, 6);
        // Halfway, the torch is on or the head sits above 1.5.
        Assert.True(engine.CurrentSnapshot.TorchOn || engine.CurrentSnapshot.Z > 1.5);
        engine.SeekTo(150);
        // Seeking past 100 clamps to 100.
        Assert.Equal(100, engine.CurrentSnapshot.ProgressPercent, 6);
        Assert.NotEmpty(snapshots);
    }

    [Fact]
    public void Replay_DrawsAFullCircleArc()
    {
        // Start and end are both (10, 0) with centre offset (-10, 0), so the far side near x = -10
        // is reached only if the arc is drawn as a full turn.
        var operation = new ToolpathOperation { Segments = { new RapidMoveSegment(10, 0, 1.5), new TorchOnSegment(), new ArcMoveSegment(10, 0, -10, 0, false, 600) } };
        var engine = new ToolpathSimulationEngine();
        engine.Load(new ToolpathDocument { Operations = { operation } });

        engine.Play();
        var xs = new List<double>();
        while (engine.Advance(0.5))
            xs.Add(engine.CurrentSnapshot.X);
        Assert.Contains(xs, x => x < -9);
    }
}
