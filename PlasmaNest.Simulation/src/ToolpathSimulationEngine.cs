/*
 * Turns a toolpath document into a flat list of timed steps and plays it back against a clock,
 * publishing the interpolated machine position after each change. Load walks each operation's
 * segments once and gives each move a duration from its length and speed. It then sums those
 * durations into start times, which SeekTo binary-searches. Playback position is a step index plus
 * the seconds elapsed inside that step. Advance, the stepping methods and SeekTo each move this
 * cursor and then call PublishSnapshot, which derives position, torch, THC, feed and overall
 * percent from it.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Simulation;
using PlasmaNest.Core.Toolpath;

namespace PlasmaNest.Simulation;

/// <summary>
/// Distance-based simulation over a time-calculated toolpath.
/// </summary>
public sealed class ToolpathSimulationEngine : ISimulationEngine
{
    /// <summary>
    /// Chooses how Interpolate places the head: Arc follows a circle, Instant and Delay stay at the
    /// start point, and the other kinds blend straight from start to end.
    /// </summary>
    private enum MoveKind
    {
        Linear,
        Arc,
        Rapid,
        ZMove,
        Delay,
        Instant,
    }

    /// <summary>
    /// One timed unit of playback. It holds the start and end point, the arc centre as an offset
    /// (ArcI, ArcJ) from the start, the arc direction, the duration in seconds, and the torch, THC
    /// and feed state that apply while it runs.
    /// </summary>
    private sealed class SimStep
    {
        public Guid OperationId { get; init; }
        public MoveKind Kind { get; init; }
        public double StartX { get; init; }
        public double StartY { get; init; }
        public double StartZ { get; init; }
        public double EndX { get; init; }
        public double EndY { get; init; }
        public double EndZ { get; init; }
        public double ArcI { get; init; }
        public double ArcJ { get; init; }
        public bool ArcClockwise { get; init; }
        public double Duration { get; init; }
        public bool TorchOn { get; init; }
        public bool ThcOn { get; init; }
        public double Feed { get; init; }
    }

    /// <summary>Minimum step duration to avoid division by zero in interpolation.</summary>
    private const double MinStepDurationSeconds = 0.001;

    private readonly List<SimStep> _steps = [];
    /// <summary>
    /// Start time in seconds of each step, the running sum of all earlier durations. It never
    /// decreases, so it can be binary-searched, but zero-duration steps give repeated values.
    /// </summary>
    private double[] _stepStartTimes = Array.Empty<double>();
    /// <summary>
    /// Sum of all step durations; this is the denominator of ProgressPercent.
    /// </summary>
    private double _totalDuration;
    /// <summary>
    /// Index of the step being played; it equals _steps.Count once playback has run past the last
    /// step.
    /// </summary>
    private int _stepIndex;
    /// <summary>
    /// Seconds spent inside the current step, kept between 0 and that step's Duration.
    /// </summary>
    private double _elapsedInStep;

    /// <summary>Current simulated X position (mm).</summary>
    private double _currentX;

    /// <summary>Current simulated Y position (mm).</summary>
    private double _currentY;

    /// <summary>Current simulated Z position (mm).</summary>
    private double _currentZ;

    /// <summary>Current simulated feed rate (mm/min).</summary>
    private double _currentFeed;

    /// <summary>Whether torch is currently on.</summary>
    private bool _torchOn;

    /// <summary>Whether THC is currently on.</summary>
    private bool _thcOn;

    /// <summary>Currently active operation ID.</summary>
    private Guid _currentOperationId;
    /// <summary>
    /// Speed used to time rapid moves while steps are built; Load keeps it at 1 or more.
    /// </summary>
    private double _rapidSpeedMmMin = 6000.0;

    /// <summary>Playback speed multiplier. 1.0 = real-time.</summary>
    public double SpeedMultiplier { get; set; } = 1.0;

    /// <inheritdoc />
    public SimulationState State { get; private set; }

    /// <inheritdoc />
    public SimulationSnapshot CurrentSnapshot { get; private set; } = new();

    /// <inheritdoc />
    public bool HasSteps => _steps.Count > 0;

    /// <inheritdoc />
    public event EventHandler<SimulationSnapshot>? SnapshotChanged;

    /// <inheritdoc />
    public event EventHandler? SimulationCompleted;

    /// <inheritdoc />
    public void Load(ToolpathDocument document, double rapidSpeedMmMin = 6000.0)
    {
        // Resets the cursor and sets Stopped; the snapshot this publishes still shows the previous
        // steps and is replaced by the one at the end of Load.
        Stop();
        // Must be set before BuildSteps, because rapid durations are computed from it.
        _rapidSpeedMmMin = Math.Max(rapidSpeedMmMin, 1.0);
        _steps.Clear();
        BuildSteps(document);
        _stepStartTimes = new double[_steps.Count];
        _totalDuration = 0.0;
        // For example, durations 2, 0 and 3 give start times 0, 2 and 2 and a total of 5 seconds.
        for (var i = 0; i < _steps.Count; i++)
        {
            _stepStartTimes[i] = _totalDuration;
            _totalDuration += _steps[i].Duration;
        }

        _stepIndex = 0;
        _elapsedInStep = 0.0;
        ResetMachineState();
        PublishSnapshot(0.0);
    }

    /// <inheritdoc />
    public void Play()
    {
        if (_steps.Count == 0)
            return;

        // Once playback has reached the end, Play restarts from the first step.
        if (_stepIndex >= _steps.Count)
        {
            _stepIndex = 0;
            _elapsedInStep = 0.0;
            ResetMachineState();
        }

        State = SimulationState.Playing;
        PublishSnapshot(GetStepProgress());
    }

    /// <inheritdoc />
    public void Pause()
    {
        // The cursor is kept; Advance does nothing until State is Playing again.
        State = SimulationState.Paused;
        PublishSnapshot(GetStepProgress());
    }

    /// <inheritdoc />
    public void Stop()
    {
        State = SimulationState.Stopped;
        _stepIndex = 0;
        _elapsedInStep = 0.0;
        ResetMachineState();
        PublishSnapshot(0.0);
    }

    /// <inheritdoc />
    public bool Advance(double deltaSeconds)
    {
        // The return value tells the caller whether playback is still running.
        if (State != SimulationState.Playing || _steps.Count == 0)
            return State == SimulationState.Playing;

        // A negative delta counts as zero, and the multiplier is floored at 0.01 so a zero or
        // negative value still moves slowly. For example, 0.5 s at multiplier 2 consumes 1
        // simulated second.
        var remainingDelta = Math.Max(0.0, deltaSeconds) * Math.Max(SpeedMultiplier, 0.01);
        // One call can cross many steps when the scaled delta covers them.
        while (remainingDelta > 0.0 && _stepIndex < _steps.Count)
        {
            var step = _steps[_stepIndex];
            // Near-zero steps use up no time; their end state is applied and the loop moves on.
            if (step.Duration <= MinStepDurationSeconds)
            {
                ApplyStepEnd(step);
                _stepIndex++;
                _elapsedInStep = 0.0;
                continue;
            }

            var stepRemaining = step.Duration - _elapsedInStep;
            // The time ends inside this step. For example, with duration 4, elapsed 1 and delta 2,
            // elapsed becomes 3 and progress is 0.75.
            if (remainingDelta < stepRemaining)
            {
                _elapsedInStep += remainingDelta;
                PublishSnapshot(_elapsedInStep / step.Duration);
                return true;
            }

            // Finish this step and carry the leftover time into the next one.
            remainingDelta -= stepRemaining;
            ApplyStepEnd(step);
            _stepIndex++;
            _elapsedInStep = 0.0;
        }

        // Pause publishes a snapshot pinned to the last step's end before completion is raised.
        if (_stepIndex >= _steps.Count)
        {
            Pause();
            SimulationCompleted?.Invoke(this, EventArgs.Empty);
            return false;
        }

        // Reached when the delta was zero or ended exactly on a step boundary, so the next step is
        // shown at its start.
        PublishSnapshot(GetStepProgress());
        return true;
    }

    /// <inheritdoc />
    public void StepForward()
    {
        if (_steps.Count == 0)
            return;

        // Passes over zero-time steps first, so the step completed next is one that takes time.
        SkipInstantStepsForward();
        if (_stepIndex >= _steps.Count)
            return;

        // The whole step is completed, whatever part of it had already elapsed.
        ApplyStepEnd(_steps[_stepIndex]);
        _stepIndex++;
        _elapsedInStep = 0.0;
        // Skipping trailing instant steps keeps the cursor on a step that takes time. If none
        // remain, the cursor is pinned to the end of the last step instead of running past it.
        SkipInstantStepsForward();
        if (_stepIndex >= _steps.Count)
        {
            _stepIndex = Math.Max(0, _steps.Count - 1);
            _elapsedInStep = _steps[_stepIndex].Duration;
        }

        PublishSnapshot(GetStepProgress());
    }

    /// <inheritdoc />
    public void StepBackward()
    {
        if (_steps.Count == 0)
            return;

        // Already at the very start.
        if (_stepIndex == 0 && _elapsedInStep <= 0.0)
            return;

        // From partway through a step, the first backward step rewinds only to that step's start.
        if (_elapsedInStep > 0.0)
        {
            _elapsedInStep = 0.0;
            PublishSnapshot(0.0);
            return;
        }

        // No undo is needed, because PublishSnapshot recomputes position and flags from the step
        // itself. Zero-duration steps are not skipped here, so the cursor can land on one.
        _stepIndex = Math.Max(0, _stepIndex - 1);
        _elapsedInStep = 0.0;
        PublishSnapshot(0.0);
    }

    /// <inheritdoc />
    public void SeekTo(double progressPercent)
    {
        if (_steps.Count == 0)
            return;

        // The percent is clamped to 0..100 and converted into seconds of the total.
        var targetTime = Math.Clamp(progressPercent, 0.0, 100.0) / 100.0 * _totalDuration;
        // On a miss BinarySearch returns the complement of the first larger index, so ~idx - 1 is
        // the last step starting before the target. For example, starts 0, 2, 5 and target 3 give
        // -3, then 2, then 1. With repeated start times an exact match may land on any of them.
        var stepIdx = Array.BinarySearch(_stepStartTimes, targetTime);
        if (stepIdx < 0)
            stepIdx = ~stepIdx - 1;

        // Guards the -1 that a miss before index 0 would give. State is not changed by seeking.
        stepIdx = Math.Clamp(stepIdx, 0, _steps.Count - 1);

        _stepIndex = stepIdx;
        // Elapsed time is clamped so it never exceeds the chosen step's duration.
        _elapsedInStep = Math.Clamp(targetTime - _stepStartTimes[stepIdx], 0.0, _steps[stepIdx].Duration);

        var stepProg = _steps[stepIdx].Duration > MinStepDurationSeconds
            ? _elapsedInStep / _steps[stepIdx].Duration
            : 0.0;
        PublishSnapshot(stepProg);
    }

    private void BuildSteps(ToolpathDocument document)
    {
        // Builder-side machine state, starting at the origin with torch and THC off, the same as
        // ResetMachineState.
        var x = 0.0;
        var y = 0.0;
        var z = 0.0;
        var torch = false;
        var thc = false;
        var feed = 0.0;

        foreach (var op in document.Operations)
        {
            foreach (var segment in op.Segments)
            {
                switch (segment)
                {
                    case RapidMoveSegment rapid:
                        // A rapid keeps the current Z when the segment gives none, and it is timed
                        // at rapid speed while recording the last cutting feed.
                        AddMoveStep(
                            op.Id, ref x, ref y, ref z, rapid.X, rapid.Y, rapid.Z ?? z, torch, thc, feed, MoveKind.Rapid, _rapidSpeedMmMin);
                        // The torch flag is cleared only after the rapid step is added, so that
                        // step carries the earlier value.
                        torch = false;
                        break;

                    case LinearMoveSegment linear:
                        AddMoveStep(
                            op.Id, ref x, ref y, ref z, linear.X, linear.Y, linear.Z ?? z, torch, thc, linear.Feed, MoveKind.Linear, linear.Feed);
                        feed = linear.Feed;
                        break;

                    case ArcMoveSegment arc:
                        AddArcStep(op.Id, ref x, ref y, ref z, arc, torch, thc);
                        feed = arc.Feed;
                        break;

                    case LeadInSegment leadIn:
                        // Lead-ins and lead-outs stay at the current Z.
                        AddMoveStep(op.Id, ref x, ref y, ref z, leadIn.X, leadIn.Y, z, torch, thc, leadIn.Feed, MoveKind.Linear, leadIn.Feed);
                        feed = leadIn.Feed;
                        break;

                    case LeadOutSegment leadOut:
                        AddMoveStep(op.Id, ref x, ref y, ref z, leadOut.X, leadOut.Y, z, torch, thc, leadOut.Feed, MoveKind.Linear, leadOut.Feed);
                        feed = leadOut.Feed;
                        break;

                    case ZMoveSegment zMove:
                        // Keeps X and Y; the duration comes from the Z travel alone.
                        AddMoveStep(op.Id, ref x, ref y, ref z, x, y, zMove.Z, torch, thc, zMove.Feed, MoveKind.ZMove, zMove.Feed);
                        feed = zMove.Feed;
                        break;

                    case PierceSegment pierce:
                        // A rapid to the pierce point is added only when it lies farther away than
                        // the MinStepDurationSeconds value.
                        if (Distance(x, y, pierce.X, pierce.Y) > MinStepDurationSeconds)
                        {
                            AddMoveStep(
                                op.Id, ref x, ref y, ref z, pierce.X, pierce.Y, z, torch, thc, feed, MoveKind.Rapid, _rapidSpeedMmMin);
                        }

                        // Dwell at the pierce point. A delay of 0.001 s or less gives exactly the
                        // minimum, which playback passes over as zero-time.
                        _steps.Add(new SimStep
                        {
                            OperationId = op.Id,
                            Kind = MoveKind.Delay,
                            StartX = x,
                            StartY = y,
                            StartZ = z,
                            EndX = x,
                            EndY = y,
                            EndZ = z,
                            Duration = Math.Max(pierce.DelaySeconds, MinStepDurationSeconds),
                            TorchOn = torch,
                            ThcOn = thc,
                            Feed = feed,
                        });
                        break;

                    case TorchOnSegment:
                        // The flag changes before the step is created, so the instant step carries
                        // the new state and ApplyStepEnd applies it.
                        torch = true;
                        _steps.Add(CreateInstantStep(op.Id, x, y, z, torch, thc, feed));
                        break;

                    case TorchOffSegment:
                        torch = false;
                        _steps.Add(CreateInstantStep(op.Id, x, y, z, torch, thc, feed));
                        break;

                    case ThcOnSegment:
                        thc = true;
                        _steps.Add(CreateInstantStep(op.Id, x, y, z, torch, thc, feed));
                        break;

                    case ThcOffSegment:
                        thc = false;
                        _steps.Add(CreateInstantStep(op.Id, x, y, z, torch, thc, feed));
                        break;
                }
            }
        }
    }

    private void AddMoveStep(
        Guid operationId,
        ref double x,
        ref double y,
        ref double z,
        double endX,
        double endY,
        double endZ,
        bool torch,
        bool thc,
        double feed,
        MoveKind kind,
        double speedMmMin)
    {
        // Z moves are timed by vertical travel only; every other kind uses only the X/Y distance
        // and ignores any Z change.
        var distance = kind == MoveKind.ZMove
            ? Math.Abs(endZ - z)
            : Distance(x, y, endX, endY);

        // Speed is in mm/min, so multiplying by 60 gives seconds. For example, 100 mm at 3000
        // mm/min takes 2 s. Distances of 0.001 or less get the minimum duration and play as
        // zero-time.
        var duration = distance <= MinStepDurationSeconds
            ? MinStepDurationSeconds
            : Math.Max(distance / Math.Max(speedMmMin, 1.0) * 60.0, MinStepDurationSeconds);

        _steps.Add(new SimStep
        {
            OperationId = operationId,
            Kind = kind,
            StartX = x,
            StartY = y,
            StartZ = z,
            EndX = endX,
            EndY = endY,
            EndZ = endZ,
            Duration = duration,
            TorchOn = torch,
            ThcOn = thc,
            Feed = feed,
        });
        // Writing through the ref parameters moves the builder's position on to the next segment.
        x = endX;
        y = endY;
        z = endZ;
    }

    private void AddArcStep(
        Guid operationId,
        ref double x,
        ref double y,
        ref double z,
        ArcMoveSegment arc,
        bool torch,
        bool thc)
    {
        // The duration comes from the estimated arc length at the arc's own feed.
        var arcLength = EstimateArcLength(x, y, arc.X, arc.Y, arc.I, arc.J, arc.Clockwise);
        var duration = arcLength <= MinStepDurationSeconds
            ? MinStepDurationSeconds
            : Math.Max(arcLength / Math.Max(arc.Feed, 1.0) * 60.0, MinStepDurationSeconds);

        _steps.Add(new SimStep
        {
            OperationId = operationId,
            Kind = MoveKind.Arc,
            StartX = x,
            StartY = y,
            StartZ = z,
            EndX = arc.X,
            EndY = arc.Y,
            EndZ = z,
            ArcI = arc.I,
            ArcJ = arc.J,
            ArcClockwise = arc.Clockwise,
            Duration = duration,
            TorchOn = torch,
            ThcOn = thc,
            Feed = arc.Feed,
        });
        // Z stays unchanged across an arc.
        x = arc.X;
        y = arc.Y;
    }

    /// <summary>
    /// Zero duration with start equal to end, so playback passes it and applies only its torch, THC
    /// and feed flags.
    /// </summary>
    private static SimStep CreateInstantStep(
        Guid operationId,
        double x,
        double y,
        double z,
        bool torch,
        bool thc,
        double feed) =>
        new()
        {
            OperationId = operationId,
            Kind = MoveKind.Instant,
            StartX = x,
            StartY = y,
            StartZ = z,
            EndX = x,
            EndY = y,
            EndZ = z,
            Duration = 0.0,
            TorchOn = torch,
            ThcOn = thc,
            Feed = feed,
        };

    private void ResetMachineState()
    {
        _currentX = 0.0;
        _currentY = 0.0;
        _currentZ = 0.0;
        _currentFeed = 0.0;
        _torchOn = false;
        _thcOn = false;
        _currentOperationId = Guid.Empty;
    }

    /// <summary>
    /// Sets the tracked machine state to the step's final values.
    /// </summary>
    private void ApplyStepEnd(SimStep step)
    {
        _currentX = step.EndX;
        _currentY = step.EndY;
        _currentZ = step.EndZ;
        _torchOn = step.TorchOn;
        _thcOn = step.ThcOn;
        _currentFeed = step.Feed;
        _currentOperationId = step.OperationId;
    }

    /// <summary>
    /// Leaves _elapsedInStep unchanged.
    /// </summary>
    private void SkipInstantStepsForward()
    {
        while (_stepIndex < _steps.Count && _steps[_stepIndex].Duration <= MinStepDurationSeconds)
        {
            ApplyStepEnd(_steps[_stepIndex]);
            _stepIndex++;
        }
    }

    /// <summary>
    /// Returns 1 past the end, 0 on a near-zero step, and otherwise the fraction of the current
    /// step already elapsed.
    /// </summary>
    private double GetStepProgress()
    {
        if (_steps.Count == 0 || _stepIndex >= _steps.Count)
            return 1.0;

        var step = _steps[_stepIndex];
        return step.Duration <= MinStepDurationSeconds ? 0.0 : _elapsedInStep / step.Duration;
    }

    private void PublishSnapshot(double stepProgress)
    {
        // With no steps, only the state is published.
        if (_steps.Count == 0)
        {
            CurrentSnapshot = new SimulationSnapshot { State = State };
            SnapshotChanged?.Invoke(this, CurrentSnapshot);
            return;
        }

        // Past the end, the last step's end state is shown.
        if (_stepIndex >= _steps.Count)
        {
            var last = _steps[^1];
            _currentX = last.EndX;
            _currentY = last.EndY;
            _currentZ = last.EndZ;
            _torchOn = last.TorchOn;
            _thcOn = last.ThcOn;
            _currentFeed = last.Feed;
            _currentOperationId = last.OperationId;
        }
        else
        {
            var step = _steps[_stepIndex];
            // Near-zero steps are shown at t = 1, their end point.
            var t = step.Duration > MinStepDurationSeconds ? Math.Clamp(stepProgress, 0.0, 1.0) : 1.0;
            (_currentX, _currentY, _currentZ) = Interpolate(step, t);
            _torchOn = step.TorchOn;
            _thcOn = step.ThcOn;
            _currentFeed = step.Feed;
            _currentOperationId = step.OperationId;
        }

        // For example, a start time of 2, elapsed 1.5 and a total of 10 give 35 percent.
        var elapsed = _stepIndex >= _steps.Count
            ? _totalDuration
            : _stepStartTimes[_stepIndex] + _elapsedInStep;

        // CurrentSegmentIndex counts steps, which include generated rapids and instant steps, so
        // it need not match positions in an operation's segment list.
        CurrentSnapshot = new SimulationSnapshot
        {
            X = _currentX,
            Y = _currentY,
            Z = _currentZ,
            Feed = _currentFeed,
            TorchOn = _torchOn,
            ThcOn = _thcOn,
            CurrentOperationId = _currentOperationId,
            CurrentSegmentIndex = Math.Min(_stepIndex, Math.Max(0, _steps.Count - 1)),
            ProgressPercent = _totalDuration > 0.0 ? elapsed / _totalDuration * 100.0 : 0.0,
            State = State,
        };

        SnapshotChanged?.Invoke(this, CurrentSnapshot);
    }

    private static (double X, double Y, double Z) Interpolate(SimStep step, double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        return step.Kind switch
        {
            MoveKind.Arc => InterpolateArc(step, t),
            MoveKind.Instant or MoveKind.Delay => (step.StartX, step.StartY, step.StartZ),
            _ => (
                Lerp(step.StartX, step.EndX, t),
                Lerp(step.StartY, step.EndY, t),
                Lerp(step.StartZ, step.EndZ, t)),
        };
    }

    private static (double X, double Y, double Z) InterpolateArc(SimStep step, double t)
    {
        // The centre is the start point plus the I/J offset, and the radius is the length of that
        // offset.
        var cx = step.StartX + step.ArcI;
        var cy = step.StartY + step.ArcJ;
        var radius = Math.Sqrt(step.ArcI * step.ArcI + step.ArcJ * step.ArcJ);

        // A degenerate radius falls back to a straight blend.
        if (radius < MinStepDurationSeconds)
            return (Lerp(step.StartX, step.EndX, t), Lerp(step.StartY, step.EndY, t), Lerp(step.StartZ, step.EndZ, t));

        var startAngle = Math.Atan2(step.StartY - cy, step.StartX - cx);
        var endAngle = Math.Atan2(step.EndY - cy, step.EndX - cx);
        var sweep = endAngle - startAngle;

        // Atan2 returns values in (-π, π]. Wrapping the sweep by one full turn gives it the sign
        // of the direction: negative for clockwise, positive for counter-clockwise. Equal start
        // and end angles give a full circle.
        if (step.ArcClockwise && sweep >= 0.0)
            sweep -= Math.PI * 2.0;

        if (!step.ArcClockwise && sweep <= 0.0)
            sweep += Math.PI * 2.0;

        // For example, start angle 0 and end angle π/2 clockwise give a sweep of -3π/2, so t = 0.5
        // gives the angle -3π/4.
        var angle = startAngle + sweep * t;
        return (
            cx + radius * Math.Cos(angle),
            cy + radius * Math.Sin(angle),
            Lerp(step.StartZ, step.EndZ, t));
    }

    private static double EstimateArcLength(
        double startX,
        double startY,
        double endX,
        double endY,
        double i,
        double j,
        bool clockwise)
    {
        var start = new Point2D(startX, startY);
        var end = new Point2D(endX, endY);
        var cx = startX + i;
        var cy = startY + j;
        var r1 = start.DistanceTo(new Point2D(cx, cy));
        var r2 = end.DistanceTo(new Point2D(cx, cy));
        // Averages the start and end radii, so a slightly inconsistent end point still gives a
        // usable length.
        var radius = (r1 + r2) / 2.0;

        if (radius < MinStepDurationSeconds)
            return start.DistanceTo(end);

        var startAngle = Math.Atan2(startY - cy, startX - cx);
        var endAngle = Math.Atan2(endY - cy, endX - cx);
        var sweep = endAngle - startAngle;

        if (clockwise && sweep >= 0.0)
            sweep -= Math.PI * 2.0;

        if (!clockwise && sweep <= 0.0)
            sweep += Math.PI * 2.0;

        // For example, radius 10 with a counter-clockwise quarter turn (π/2) gives about 15.71 mm.
        return Math.Abs(sweep) * radius;
    }

    private static double Distance(double x1, double y1, double x2, double y2)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// t = 0 gives a and t = 1 gives b.
    /// </summary>
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
