/*
 * Turns closed part contours into plasma cutting operations and estimates what they cost. Generate
 * orders the contours, then for each closed loop applies the kerf offset through Clipper2, sets
 * the cut direction and rotates the loop to a start point. It then emits a fixed segment sequence:
 * rapid to the lead-in start, pierce, optional height control, lead-in, the loop itself, lead-out,
 * torch off and retract. Lead-in, lead-out and arc centers are all built from the first two path
 * points and one side normal from GetLeadOffsetNormal, so they agree with each other.
 * CalculateStatistics walks the finished segments and sums cut and rapid distances and times.
 */
using Clipper2Lib;
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Nesting;
using PlasmaNest.Core.Technology;
using PlasmaNest.Core.Toolpath;

namespace PlasmaNest.Toolpath;

public sealed class PlasmaToolpathGenerator : IToolpathGenerator
{
    /// <summary>
    /// Clipper2 works on integer coordinates, so points are multiplied by this and truncated to
    /// long before offsetting, then divided back; resolution is 0.001 units, e.g. 12.3456 becomes
    /// 12345 and comes back as 12.345.
    /// </summary>
    private const double Scale = 1000.0;

    /// <summary>
    /// Open contours are dropped, and so is any loop whose offset leaves fewer than two points. The
    /// start-index, reverse and start-point maps are keyed by contour id and may each be null; a
    /// contour missing from a map gets the default handling in ApplyCutDirection and
    /// ApplyStartPoint.
    /// </summary>
    public ToolpathDocument Generate(
        IReadOnlyList<Contour> contours,
        IReadOnlyList<PartPlacement> placements,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries,
        PlasmaOperation operation,
        ToolpathGenerationOptions options,
        IReadOnlyDictionary<Guid, int>? contourStartIndices = null,
        IReadOnlyDictionary<Guid, bool>? contourReversed = null,
        IReadOnlyDictionary<Guid, Point2D>? contourStartPoints = null)
    {
        var document = new ToolpathDocument();
        // Ordering works on pierce points taken from the raw contour points, before offset and
        // start rotation, so the travel order does not see where each loop finally starts.
        var orderedContours = OrderContours(contours, placements, options);
        var operationIndex = 0;

        foreach (var contour in orderedContours)
        {
            if (!contour.IsClosed) continue;

            // PierceSequence is set from the counter before it is incremented below, so it counts
            // only emitted operations: if the first closed loop is skipped at the point-count
            // check, the next one still gets 1.
            var op = new ToolpathOperation
            {
                Name = $"Cut {contour.Id.ToString()[..8]}",
                ContourId = contour.Id,
                PartInstanceId = contour.PartInstanceId ?? Guid.Empty,
                PierceSequence = operationIndex + 1
            };

            // A loop counts as a small hole only when it carries a diameter below the threshold,
            // e.g. 8 against a threshold of 10; its kind is not checked, and a contour without a
            // diameter never qualifies.
            var isSmallHole = contour.HoleDiameter is { } d && d < options.SmallHoleThreshold;
            // Half the kerf goes to the side the method names, e.g. a kerf of 1.5 gives -0.75 for
            // inside and 0.75 for outside; unknown methods cut on the drawn line.
            var contourOffset = options.ContourMethod switch
            {
                ContourMethod.NoOffset => 0.0,
                ContourMethod.OffsetInside => -options.KerfWidth / 2.0,
                ContourMethod.OffsetOutside => options.KerfWidth / 2.0,
                _ => 0.0
            };

            // A near-zero offset skips Clipper and uses a copy of the drawn points.
            var compensated = Math.Abs(contourOffset) < 1e-9
                ? contour.Points.ToList()
                : OffsetContour(contour, contourOffset);

            if (compensated.Count < 2) continue;
            operationIndex++;

            // True only when the map exists, holds this id and the stored value is true.
            var userReversed = contourReversed is not null && contourReversed.TryGetValue(contour.Id, out var rev) && rev;
            compensated = ApplyCutDirection(compensated, contour, options, userReversed);
            compensated = ApplyStartPoint(compensated, contour, contourStartIndices, contourStartPoints);
            // The index is 0 because ApplyStartPoint has already rotated the chosen start to the
            // front of the list.
            var startPointIndex = 0;
            var pathClockwise = IsClockwise(compensated);

            var feed = isSmallHole ? options.SmallHoleFeed : options.CutSpeed;
            var useThc = options.ThcEnabled && !(isSmallHole && options.DisableThcForSmallHoles);
            // A SafeZ at or below pierce height is replaced, so the torch clears pierce height by
            // at least 1 and sits no lower than 4, e.g. pierce height 3.8 gives 4.8 and 2 gives 4.
            var safeZ = options.SafeZ > options.PierceHeight ? options.SafeZ : Math.Max(options.PierceHeight + 1.0, 4.0);
            // The pierce point recorded on the operation is the loop start, while the actual
            // pierce happens at the lead-in start; with no lead-in both are the same point.
            var piercePoint = compensated[0];
            var rapidEntryPoint = piercePoint;

            if (options.LeadInType != LeadType.None && compensated.Count >= 2)
            {
                // Lead direction comes from the first path segment and the loop's winding, which
                // is why direction and start rotation must be applied before this call.
                rapidEntryPoint = CalculateLeadInStart(compensated[0], compensated[1], options, contour.Kind, pathClockwise);
            }

            op.StartPointIndex = startPointIndex;
            op.PiercePoint = piercePoint;
            // The order matters for the machine: travel at safe height to the entry point, drop to
            // pierce height, fire, dwell for PierceDelay, then descend at pierce speed to cut
            // height before any cutting motion.
            op.Segments.Add(new RapidMoveSegment(rapidEntryPoint.X, rapidEntryPoint.Y, safeZ));
            op.Segments.Add(new ZMoveSegment(options.PierceHeight, options.PierceSpeed, Rapid: true));
            op.Segments.Add(new TorchOnSegment());
            op.Segments.Add(new PierceSegment(rapidEntryPoint.X, rapidEntryPoint.Y, options.PierceDelay));
            op.Segments.Add(new ZMoveSegment(options.CutHeight, options.PierceSpeed, Rapid: false));

            // Height control is switched on only after reaching cut height and off before the
            // torch goes off, so it never runs during pierce or retract.
            if (useThc)
                op.Segments.Add(new ThcOnSegment());

            AppendLeadInSegments(op.Segments, rapidEntryPoint, piercePoint, compensated[1], options, feed, contour.Kind, pathClockwise);
            // The loop closes back onto its first point, so the lead-out below starts where the
            // lead-in ended.
            AppendContourSegments(op.Segments, compensated, feed, options, isSmallHole, options.CutHeight);

            if (options.LeadOutType != LeadType.None && compensated.Count >= 2)
            {
                // The lead-out reuses the first segment's direction, so it leaves the start point
                // along the path the cut began on.
                AppendLeadOutSegments(op.Segments, compensated[0], compensated[1], options, feed, contour.Kind, pathClockwise);
            }

            if (useThc)
                op.Segments.Add(new ThcOffSegment());

            op.Segments.Add(new TorchOffSegment());
            op.Segments.Add(new ZMoveSegment(safeZ, options.PierceSpeed, Rapid: true));

            document.Operations.Add(op);
        }

        return document;
    }

    /// <summary>
    /// Distances come from consecutive XY targets, and Z-only moves and torch or THC switches add
    /// no distance. The last position carries over between operations, so the rapid to the next
    /// entry point is measured from where the previous operation ended.
    /// </summary>
    public ToolpathStatistics CalculateStatistics(ToolpathDocument document, SheetDefinition sheet, double cutAreaMm2, ToolpathGenerationOptions options)
    {
        double cutDistance = 0, rapidDistance = 0;
        double cutMinutes = 0, rapidMinutes = 0;
        int pierceCount = 0;
        Point2D? last = null;

        foreach (var op in document.Operations)
        {
            foreach (var seg in op.Segments)
            {
                // Lines and straight leads count as cutting at their own feed; with no previous
                // position yet, a move only sets the position.
                if (seg is LinearMoveSegment or LeadInSegment or LeadOutSegment)
                {
                    var target = seg switch
                    {
                        LinearMoveSegment m => new Point2D(m.X, m.Y),
                        LeadInSegment l => new Point2D(l.X, l.Y),
                        LeadOutSegment l => new Point2D(l.X, l.Y),
                        _ => Point2D.Origin
                    };

                    var feed = seg switch
                    {
                        LinearMoveSegment l => l.Feed,
                        LeadInSegment l => l.Feed,
                        LeadOutSegment l => l.Feed,
                        _ => options.CutSpeed
                    };

                    if (last is not null)
                    {
                        var dist = last.Value.DistanceTo(target);
                        cutDistance += dist;
                        // Feed is floored at 1 to avoid division by zero; distance over feed gives
                        // minutes, e.g. 600 at 3000 per minute is 0.2.
                        cutMinutes += dist / Math.Max(feed, 1.0);
                    }
                    last = target;
                }
                else if (seg is ArcMoveSegment arc)
                {
                    var target = new Point2D(arc.X, arc.Y);
                    if (last is not null)
                    {
                        var length = EstimateArcLength(last.Value, target, arc.I, arc.J, arc.Clockwise);
                        cutDistance += length;
                        cutMinutes += length / Math.Max(arc.Feed, 1.0);
                    }
                    last = target;
                }
                else if (seg is RapidMoveSegment rapid)
                {
                    var target = new Point2D(rapid.X, rapid.Y);
                    if (last is not null)
                    {
                        var dist = last.Value.DistanceTo(target);
                        rapidDistance += dist;
                        // Rapids use the machine rapid speed from options rather than a
                        // per-segment feed.
                        rapidMinutes += dist / Math.Max(options.RapidSpeed, 1.0);
                    }
                    last = target;
                }
                else if (seg is PierceSegment)
                {
                    // Each pierce adds its dwell below; the Z moves around it are not timed.
                    pierceCount++;
                }
            }
        }

        // PierceDelay is taken as seconds per pierce, e.g. 12 pierces at 0.5 give 6 seconds.
        var pierceTime = TimeSpan.FromSeconds(pierceCount * options.PierceDelay);
        var cutTime = TimeSpan.FromMinutes(cutMinutes);
        var rapidTime = TimeSpan.FromMinutes(rapidMinutes);
        var total = cutTime + rapidTime + pierceTime;
        // Utilization is cut area over usable sheet area, e.g. 4921.5 on a 100 by 100 sheet is
        // about 49.2 percent; a sheet with zero area reports 0.
        var sheetArea = sheet.UsableWidth * sheet.UsableHeight;

        return new ToolpathStatistics
        {
            PartCount = document.Operations.Select(o => o.PartInstanceId).Distinct().Count(),
            CutDistanceMm = cutDistance,
            RapidDistanceMm = rapidDistance,
            PierceCount = pierceCount,
            CutAreaMm2 = cutAreaMm2,
            RemainingAreaMm2 = Math.Max(0, sheetArea - cutAreaMm2),
            EstimatedCuttingTime = cutTime,
            EstimatedPierceTime = pierceTime,
            EstimatedRapidTime = rapidTime,
            EstimatedTotalTime = total,
            SheetUtilizationPercent = sheetArea > 0 ? cutAreaMm2 / sheetArea * 100.0 : 0
        };
    }

    /// <summary>
    /// The requested direction is flipped once for a per-contour reversal and once more for the
    /// global option, so both together cancel. The list is reversed only when its current winding
    /// differs from the wanted one, and unknown direction values count as clockwise. With fewer
    /// than two points the input is returned as given.
    /// </summary>
    public static List<Point2D> ApplyCutDirection(
        List<Point2D> points,
        Contour contour,
        ToolpathGenerationOptions options,
        bool userReversed)
    {
        if (points.Count < 2)
            return points;

        bool wantCw = options.Direction switch
        {
            CutDirection.Clockwise => true,
            CutDirection.CounterClockwise => false,
            _ => true
        };

        if (userReversed)
            wantCw = !wantCw;

        if (options.ReverseCutDirection)
            wantCw = !wantCw;

        var currentCw = IsClockwise(points);
        if (currentCw != wantCw)
            points = points.AsEnumerable().Reverse().ToList();

        return points;
    }

    /// <summary>
    /// Start choice follows a fixed priority: a point stored for this id; otherwise the first
    /// stored handle in the map that lies within 1.0 of this path, so a handle stored under another
    /// id still applies if it sits on this loop; then a stored index into the contour's drawn
    /// points; and last the automatic left start. A chosen point is then snapped onto the path by
    /// RotateClosedPolylineToPoint.
    /// </summary>
    private static List<Point2D> ApplyStartPoint(
        List<Point2D> points,
        Contour contour,
        IReadOnlyDictionary<Guid, int>? contourStartIndices,
        IReadOnlyDictionary<Guid, Point2D>? contourStartPoints)
    {
        if (points.Count == 0)
            return points;

        Point2D? target = null;

        if (contourStartPoints is not null)
        {
            if (contourStartPoints.TryGetValue(contour.Id, out var stored))
            {
                target = stored;
            }
            else
            {
                foreach (var handle in contourStartPoints.Values)
                {
                    var (_, _, dist) = ClosestPointOnClosedPolyline(points, handle);
                    if (dist <= 1.0)
                    {
                        target = handle;
                        break;
                    }
                }
            }
        }

        if (target is null
            && contourStartIndices is not null
            && contourStartIndices.TryGetValue(contour.Id, out var startIdx)
            && contour.Points.Count > 0)
        {
            var n = contour.Points.Count;
            // The index wraps both ways, e.g. -1 on a 4-point contour gives 3 and 9 gives 1; it
            // indexes the drawn points, not the offset ones, and only supplies a point to snap to.
            var idx = ((startIdx % n) + n) % n;
            target = contour.Points[idx];
        }

        return target is { } start
            ? RotateClosedPolylineToPoint(points, start)
            : RotateClosedPolylineToIndex(points, FindPreferredLeftStartIndex(points));
    }

    /// <summary>
    /// Every segment, including the closing one from the last point back to the first, is projected
    /// onto with a clamped parameter. The returned index is the start vertex of the nearest
    /// segment, and ties keep the earlier one. An empty list gives distance MaxValue and echoes the
    /// target.
    /// </summary>
    public static (int index, Point2D point, double distance) ClosestPointOnClosedPolyline(
        IReadOnlyList<Point2D> points,
        Point2D target)
    {
        if (points.Count == 0)
            return (0, target, double.MaxValue);

        if (points.Count == 1)
            return (0, points[0], points[0].DistanceTo(target));

        var bestIndex = 0;
        var bestPoint = points[0];
        var best = double.MaxValue;

        var n = points.Count;
        for (var i = 0; i < n; i++)
        {
            var p0 = points[i];
            var p1 = points[(i + 1) % n];
            var dx = p1.X - p0.X;
            var dy = p1.Y - p0.Y;
            var lenSq = dx * dx + dy * dy;
            // Zero-length segments use t = 0, so the duplicate vertex itself is measured instead
            // of dividing by zero.
            var t = lenSq < 1e-18
                ? 0.0
                : ((target.X - p0.X) * dx + (target.Y - p0.Y) * dy) / lenSq;
            t = Math.Clamp(t, 0.0, 1.0);
            var projX = p0.X + dx * t;
            var projY = p0.Y + dy * t;
            var diffX = target.X - projX;
            var diffY = target.Y - projY;
            var dist = Math.Sqrt(diffX * diffX + diffY * diffY);
            if (dist < best)
            {
                best = dist;
                bestIndex = i;
                bestPoint = new Point2D(projX, projY);
            }
        }

        return (bestIndex, bestPoint, best);
    }

    /// <summary>
    /// The snapped point, rounded to three decimals, becomes the new first point, followed by the
    /// vertices after the nearest segment all the way round, with points equal to the start
    /// dropped. Example: square (0,0),(10,0),(10,10),(0,10) with start (5,-1) snaps onto segment 0
    /// and gives (5,0),(10,0),(10,10),(0,10),(0,0), one point more than the input; start (10,0)
    /// gives the vertices rotated with no extra point.
    /// </summary>
    public static List<Point2D> RotateClosedPolylineToPoint(
        IReadOnlyList<Point2D> points,
        Point2D startOnPoly)
    {
        if (points.Count == 0)
            return [];

        var (startIdx, snapped, _) = ClosestPointOnClosedPolyline(points, startOnPoly);
        var n = points.Count;
        var result = new List<Point2D>(n + 1)
        {
            new(Round3(snapped.X), Round3(snapped.Y))
        };

        for (var step = 1; step <= n; step++)
        {
            var idx = (startIdx + step) % n;
            var candidate = points[idx];
            if (candidate.DistanceTo(result[0]) < 1e-6)
                continue;
            result.Add(candidate);
        }

        // Trims a closing duplicate of the start, so the caller's own closing move is not doubled.
        if (result.Count > 1 && result[^1].DistanceTo(result[0]) < 1e-6)
            result.RemoveAt(result.Count - 1);

        return result;
    }

    /// <summary>
    /// Indices at or below zero return the list as it is; others wrap and rotate, e.g. index 3 of 4
    /// gives p3, p0, p1, p2.
    /// </summary>
    private static List<Point2D> RotateClosedPolylineToIndex(List<Point2D> points, int startIndex)
    {
        if (points.Count == 0 || startIndex <= 0)
            return points;

        startIndex %= points.Count;
        if (startIndex < 0)
            startIndex += points.Count;
        if (startIndex == 0)
            return points;

        return points.Skip(startIndex).Concat(points.Take(startIndex)).ToList();
    }

    /// <summary>
    /// Preferred automatic start on a loop: a point on the left portion, high up,
    /// whose following segment runs upward rather than horizontally.
    /// </summary>
    private static int FindPreferredLeftStartIndex(IReadOnlyList<Point2D> points)
    {
        // Needs a non-empty list, which ApplyStartPoint checks before calling; the bounds let the
        // score use positions relative to the loop, so it does not depend on part size.
        var minX = points[0].X;
        var maxX = points[0].X;
        var minY = points[0].Y;
        var maxY = points[0].Y;
        for (var i = 1; i < points.Count; i++)
        {
            var p = points[i];
            if (p.X < minX)
                minX = p.X;
            if (p.X > maxX)
                maxX = p.X;
            if (p.Y < minY)
                minY = p.Y;
            if (p.Y > maxY)
                maxY = p.Y;
        }

        // Spans are floored so that a loop with zero width or height does not divide by zero.
        var spanX = Math.Max(maxX - minX, 1e-6);
        var spanY = Math.Max(maxY - minY, 1e-6);
        // Only points in the left 22 percent of the width compete.
        var leftMaxX = minX + spanX * 0.22;
        var n = points.Count;
        var bestIdx = 0;
        var bestScore = double.NegativeInfinity;

        for (var i = 0; i < n; i++)
        {
            var p = points[i];
            if (p.X > leftMaxX)
                continue;

            var p1 = points[(i + 1) % n];
            var segDx = p1.X - p.X;
            var segDy = p1.Y - p.Y;
            var segLen = Math.Sqrt(segDx * segDx + segDy * segDy);
            if (segLen < 1e-9)
                continue;

            // The next segment counts as horizontal when its rise is under 0.35 of its run. On the
            // square (0,0),(10,0),(10,10),(0,10), (0,0) runs horizontally and scores -2.5, while
            // (0,10) runs down and scores 2, so index 3 wins. Listed as
            // (0,0),(0,10),(10,10),(10,0), (0,0) runs up and scores 2.5, which beats (0,10) at
            // -0.5, so index 0 wins.
            var isHorizontalAfter = Math.Abs(segDy) < Math.Abs(segDx) * 0.35;
            var goingUpDy = Math.Max(segDy, 0.0) / segLen;
            var score = ((p.Y - minY) / spanY) * 2.0 + goingUpDy * 2.5 - ((p.X - minX) / spanX);
            if (isHorizontalAfter)
                score -= 2.5;
            if (score > bestScore)
            {
                bestScore = score;
                bestIdx = i;
            }
        }

        // Reached only when every left point has a zero-length next segment; the fallback takes
        // the leftmost point, with a higher Y breaking ties.
        if (double.IsNegativeInfinity(bestScore))
        {
            for (var i = 0; i < n; i++)
            {
                var p = points[i];
                var fallback = -p.X + p.Y * 0.000001;
                if (fallback > bestScore)
                {
                    bestScore = fallback;
                    bestIdx = i;
                }
            }
        }

        return bestIdx;
    }

    /// <summary>
    /// The right-hand normal (ty, -tx) of the travel direction points into the loop when it runs
    /// clockwise, e.g. tangent (1,0) gives (0,-1); for counter-clockwise loops it is negated. The
    /// result points into the loop when LeadTowardLoopInterior is true and out of it otherwise.
    /// </summary>
    private static void GetLeadOffsetNormal(
        double tx,
        double ty,
        bool pathClockwise,
        ContourKind kind,
        ContourMethod method,
        out double nx,
        out double ny)
    {
        var rightX = ty;
        var rightY = -tx;
        var intoLoop = pathClockwise ? 1.0 : -1.0;
        var leadSide = LeadTowardLoopInterior(kind, method) ? intoLoop : -intoLoop;
        nx = rightX * leadSide;
        ny = rightY * leadSide;
    }

    /// <summary>
    /// Holes always lead from inside; every other kind leads from inside too, except when the kerf
    /// is offset outside.
    /// </summary>
    private static bool LeadTowardLoopInterior(ContourKind kind, ContourMethod method)
    {
        if (kind == ContourKind.Inner)
            return true;
        return method != ContourMethod.OffsetOutside;
    }

    /// <summary>
    /// Small holes, disabled slowdown and loops under three points keep the base feed. Otherwise
    /// the corner at the target vertex is measured from its neighbours; with threshold 120, a 90
    /// degree corner on base feed 3000 with factor 0.5 and minimum 1000 yields 1500.
    /// </summary>
    public static double GetSegmentFeed(
        IReadOnlyList<Point2D> points,
        int index,
        double baseFeed,
        ToolpathGenerationOptions options,
        bool isSmallHole,
        bool closing = false)
    {
        if (isSmallHole || !options.CornerSlowdownEnabled || points.Count < 3)
            return baseFeed;

        var curr = index;
        var prev = points[(curr - 1 + points.Count) % points.Count];
        var p1 = points[curr];
        // For the closing move the index is 0, and next is point 1, the same point the wrap would
        // give.
        var next = closing ? points[1] : points[(curr + 1) % points.Count];

        var angle = ComputeCornerAngle(prev, p1, next);
        if (angle < options.CornerAngleThreshold)
            return Math.Max(options.MinCornerFeed, baseFeed * options.CornerFeedFactor);

        return baseFeed;
    }

    /// <summary>
    /// Returns the angle between the directions to the two neighbours, so a straight run gives 180
    /// and a right-angle corner gives 90; a neighbour closer than 0.001 counts as straight.
    /// </summary>
    public static double ComputeCornerAngle(Point2D prev, Point2D curr, Point2D next)
    {
        var v1x = prev.X - curr.X;
        var v1y = prev.Y - curr.Y;
        var v2x = next.X - curr.X;
        var v2y = next.Y - curr.Y;

        var len1 = Math.Sqrt(v1x * v1x + v1y * v1y);
        var len2 = Math.Sqrt(v2x * v2x + v2y * v2y);

        if (len1 < 0.001 || len2 < 0.001) return 180.0;

        var dot = (v1x * v2x + v1y * v2y) / (len1 * len2);
        dot = Math.Clamp(dot, -1.0, 1.0);

        return Math.Acos(dot) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Uses the sign of the shoelace sum with Y pointing up: the square (0,0),(1,0),(1,1),(0,1)
    /// sums to 2, counter-clockwise, so false. Zero area, including lists under three points, also
    /// gives false.
    /// </summary>
    public static bool IsClockwise(IReadOnlyList<Point2D> points)
    {
        double sum = 0;
        for (var i = 0; i < points.Count; i++)
        {
            var j = (i + 1) % points.Count;
            sum += points[i].X * points[j].Y - points[j].X * points[i].Y;
        }
        return sum < 0;
    }

    /// <summary>
    /// Outer areas add and hole areas subtract, while kinds other than Inner also add; open
    /// contours are ignored and a negative total is clamped to 0, e.g. an outer 100 by 50 with a
    /// radius-5 hole gives about 4921.5.
    /// </summary>
    public static double EstimateCutArea(IReadOnlyList<Contour> contours)
    {
        double total = 0;
        foreach (var contour in contours.Where(c => c.IsClosed))
        {
            var area = Math.Abs(PolygonArea(contour.Points));
            if (contour.Kind == ContourKind.Inner)
                total -= area;
            else
                total += area;
        }
        return Math.Max(0, total);
    }

    /// <summary>
    /// Signed half of the shoelace sum; the sign follows winding, and the caller takes the absolute
    /// value.
    /// </summary>
    private static double PolygonArea(IReadOnlyList<Point2D> points)
    {
        if (points.Count < 3) return 0;
        double sum = 0;
        for (var i = 0; i < points.Count; i++)
        {
            var j = (i + 1) % points.Count;
            sum += points[i].X * points[j].Y - points[j].X * points[i].Y;
        }
        return sum / 2.0;
    }

    private static double EstimateArcLength(Point2D start, Point2D end, double i, double j, bool clockwise)
    {
        // The center is the start plus (I, J), and averaging the start and end radii absorbs
        // rounding in the stored end point. Example: from (1,0) to (0,1) with I = -1, J = 0
        // counter-clockwise sweeps a quarter turn of radius 1, a length of about 1.571.
        var cx = start.X + i;
        var cy = start.Y + j;
        var r = start.DistanceTo(new Point2D(cx, cy));
        var r2 = end.DistanceTo(new Point2D(cx, cy));
        var avgR = (r + r2) / 2.0;

        // A near-zero radius falls back to the chord length.
        if (avgR < 0.001)
            return start.DistanceTo(end);

        var startAngle = Math.Atan2(start.Y - cy, start.X - cx);
        var endAngle = Math.Atan2(end.Y - cy, end.X - cx);
        var sweep = endAngle - startAngle;

        // These lines wrap the sweep so it always runs in the arc's own direction. If start and
        // end coincide, the arc counts as a full circle.
        if (clockwise && sweep >= 0) sweep -= 2 * Math.PI;
        if (!clockwise && sweep <= 0) sweep += 2 * Math.PI;

        return Math.Abs(sweep) * avgR;
    }

    /// <summary>
    /// ByPart cuts parts one at a time in placement order, by smallest X and then smallest Y of
    /// their contours, and each part starts travel from the previous part's last pierce point.
    /// Other modes order all contours together from the origin. A non-positive small-hole threshold
    /// falls back to 10.
    /// </summary>
    private static List<Contour> OrderContours(
        IReadOnlyList<Contour> contours,
        IReadOnlyList<PartPlacement> placements,
        ToolpathGenerationOptions options)
    {
        var preferHoles = options.PreferHolesFirst;
        var holeThreshold = options.SmallHoleThreshold > 0 ? options.SmallHoleThreshold : 10.0;
        var start = Point2D.Origin;

        if (options.CutOrder == CutOrderMode.ByPart)
        {
            var contoursByPart = contours
                .Where(c => c.PartInstanceId is not null)
                .GroupBy(c => c.PartInstanceId!.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            var ordered = new List<Contour>();
            var lastPiercePoint = Point2D.Origin;
            foreach (var placement in OrderPlacementsLeftToRight(placements, contoursByPart))
            {
                if (!contoursByPart.TryGetValue(placement.PartInstanceId, out var partContours))
                    continue;

                var partOrdered = OrderPartContours(partContours, preferHoles, holeThreshold, lastPiercePoint);
                ordered.AddRange(partOrdered);
                if (partOrdered.Count > 0)
                    lastPiercePoint = GetPiercePoint(partOrdered[^1]);
                // Removing the group means a second placement with the same instance id finds
                // nothing and is skipped, and only unplaced parts are left for the loop below.
                contoursByPart.Remove(placement.PartInstanceId);
            }

            // Parts that have contours but no placement follow, ordered by left and then bottom
            // edge.
            foreach (var leftover in contoursByPart.Values
                         .OrderBy(g => GetGroupLeftBottomKey(g).left)
                         .ThenBy(g => GetGroupLeftBottomKey(g).bottom))
            {
                var partOrdered = OrderPartContours(leftover, preferHoles, holeThreshold, lastPiercePoint);
                ordered.AddRange(partOrdered);
                if (partOrdered.Count > 0)
                    lastPiercePoint = GetPiercePoint(partOrdered[^1]);
            }

            // Contours without a part id are cut last, after every part.
            var unassigned = contours.Where(c => c.PartInstanceId is null).ToList();
            if (unassigned.Count > 0)
                ordered.AddRange(OrderPartContours(unassigned, preferHoles, holeThreshold, lastPiercePoint));

            return ordered;
        }

        // Shortest-travel mode keeps the holes-before-outer rule when PreferHolesFirst is set; any
        // other mode uses type grouping when it is set and plain nearest-next otherwise.
        return options.CutOrder switch
        {
            CutOrderMode.ShortestTravel => OrderContoursByShortestTravel(contours, start, preferHoles),
            _ when preferHoles => OrderContoursByType(contours, holeThreshold, start),
            _ => OrderContoursByShortestTravel(contours, start, preferHolesFirst: false)
        };
    }

    private static List<Contour> OrderPartContours(
        IReadOnlyList<Contour> partContours,
        bool preferHolesFirst,
        double holeThreshold,
        Point2D start)
    {
        if (preferHolesFirst)
            return OrderContoursByType(partContours, holeThreshold, start);

        return OrderContoursByShortestTravel(partContours, start, preferHolesFirst: false);
    }

    /// <summary>
    /// Placements whose part has no contours sort last with MaxValue keys, and the original index
    /// breaks remaining ties, so equal keys keep their input order.
    /// </summary>
    private static IEnumerable<PartPlacement> OrderPlacementsLeftToRight(
        IReadOnlyList<PartPlacement> placements,
        IReadOnlyDictionary<Guid, List<Contour>> byPart)
    {
        return placements
            .Select((placement, index) =>
            {
                byPart.TryGetValue(placement.PartInstanceId, out var partContours);
                var key = partContours is { Count: > 0 }
                    ? GetGroupLeftBottomKey(partContours)
                    : (left: double.MaxValue, bottom: double.MaxValue);
                return (placement, key.left, key.bottom, index);
            })
            .OrderBy(x => x.left)
            .ThenBy(x => x.bottom)
            .ThenBy(x => x.index)
            .Select(x => x.placement);
    }

    /// <summary>
    /// Only closed contours contribute; a group with none sorts after all others.
    /// </summary>
    private static (double left, double bottom) GetGroupLeftBottomKey(IReadOnlyList<Contour> contours)
    {
        var bounds = BoundingBox.Empty;
        foreach (var contour in contours.Where(c => c.IsClosed))
            bounds = bounds.Expand(contour.GetBounds());

        if (!bounds.IsValid)
            return (double.MaxValue, double.MaxValue);

        return (bounds.MinX, bounds.MinY);
    }

    /// <summary>
    /// Picks the closed contour whose bounds reach furthest left, with a lower bottom breaking ties
    /// within 1e-9, and returns that corner of its bounding box rather than a contour point; with
    /// no valid bounds it returns the origin.
    /// </summary>
    public static Point2D GetBottomLeftStart(IReadOnlyList<Contour> contours)
    {
        if (contours.Count == 0)
            return Point2D.Origin;

        Contour? outer = null;
        var outerBounds = BoundingBox.Empty;

        foreach (var c in contours.Where(c => c.IsClosed))
        {
            var b = c.GetBounds();
            if (!b.IsValid) continue;

            if (outer is null || b.MinX < outerBounds.MinX - 1e-9 ||
                (Math.Abs(b.MinX - outerBounds.MinX) <= 1e-9 && b.MinY < outerBounds.MinY))
            {
                outer = c;
                outerBounds = b;
            }
        }

        return outer is null ? Point2D.Origin : new Point2D(outerBounds.MinX, outerBounds.MinY);
    }

    /// <summary>
    /// Greedy nearest-next ordering of closed contours by pierce point. Equal distances are broken
    /// by left edge, bottom edge and then id, so the same input always yields the same order.
    /// </summary>
    public static List<Contour> OrderContoursByShortestTravel(
        IReadOnlyList<Contour> contours,
        Point2D start = default,
        bool preferHolesFirst = true)
    {
        var closed = contours.Where(c => c.IsClosed).ToList();
        if (closed.Count == 0)
            return [];

        var current = start == default ? Point2D.Origin : start;
        var remaining = new List<Contour>(closed);
        var completed = new HashSet<Guid>();
        var ordered = new List<Contour>(closed.Count);

        while (remaining.Count > 0)
        {
            // Outer contours wait until every other contour of the same part is done. If
            // nothing is available, all remaining contours are allowed so the loop always ends.
            var candidates = preferHolesFirst
                ? remaining.Where(c => IsContourAvailable(c, closed, completed)).ToList()
                : remaining;

            if (candidates.Count == 0)
                candidates = remaining;

            var nearest = candidates
                .OrderBy(c => current.DistanceTo(GetPiercePoint(c)))
                .ThenBy(c => c.GetBounds().MinX)
                .ThenBy(c => c.GetBounds().MinY)
                .ThenBy(c => c.Id)
                .First();

            ordered.Add(nearest);
            remaining.Remove(nearest);
            completed.Add(nearest.Id);
            // The next search measures from this contour's pierce point, since the cut starts and
            // ends there.
            current = GetPiercePoint(nearest);
        }

        return ordered;
    }

    /// <summary>
    /// Uses the first stored point, which is where the contour begins before any start rotation; an
    /// empty contour falls back to its bounds center.
    /// </summary>
    public static Point2D GetPiercePoint(Contour contour)
    {
        if (contour.Points.Count > 0)
            return contour.Points[0];

        var bounds = contour.GetBounds();
        return bounds.Center;
    }

    /// <summary>
    /// Non-outer contours and outer contours without a part are always available. An outer with a
    /// part waits while any non-outer contour of that part in allContours is missing from
    /// completed, e.g. an outer with two holes becomes available only after both hole ids are
    /// added.
    /// </summary>
    public static bool IsContourAvailable(
        Contour contour,
        IReadOnlyList<Contour> allContours,
        ISet<Guid> completed)
    {
        if (contour.Kind != ContourKind.Outer)
            return true;

        var partId = contour.PartInstanceId;
        if (partId is null)
            return true;

        return !allContours.Any(c =>
            c.PartInstanceId == partId &&
            c.Kind != ContourKind.Outer &&
            !completed.Contains(c.Id));
    }

    public static List<Contour> OrderContoursByType(
        IReadOnlyList<Contour> contours,
        double smallHoleThreshold = 10.0,
        Point2D start = default)
    {
        var closed = contours.Where(c => c.IsClosed).ToList();
        // Anything with a diameter under the threshold is treated as a small hole, whatever its
        // kind. The group order is small holes, other holes, closed contours that are neither hole
        // nor outer, then outer contours, and each group continues from the end of the previous one.
        var smallHoles = closed.Where(c => c.HoleDiameter is { } d && d < smallHoleThreshold).ToList();
        var smallHoleIds = smallHoles.Select(c => c.Id).ToHashSet();
        var holes = closed.Where(c => c.Kind == ContourKind.Inner && !smallHoleIds.Contains(c.Id)).ToList();
        var otherClosed = closed.Where(c => c.Kind != ContourKind.Inner && c.Kind != ContourKind.Outer && !smallHoleIds.Contains(c.Id)).ToList();
        var outers = closed.Where(c => c.Kind == ContourKind.Outer && !smallHoleIds.Contains(c.Id)).ToList();

        var current = start == default ? Point2D.Origin : start;
        var ordered = new List<Contour>(closed.Count);

        foreach (var group in new[] { smallHoles, holes, otherClosed, outers })
        {
            if (group.Count == 0) continue;
            // Within a group no holes-first rule applies, since the group order already puts holes
            // before outers.
            var groupOrdered = OrderContoursByShortestTravel(group, current, preferHolesFirst: false);
            ordered.AddRange(groupOrdered);
            if (groupOrdered.Count > 0)
                current = GetPiercePoint(groupOrdered[^1]);
        }

        return ordered;
    }

    private static List<Point2D> OffsetContour(Contour contour, double offset)
    {
        if (Math.Abs(offset) < 1e-12)
            return contour.Points.ToList();

        var path = new Path64();
        // Scaling truncates toward zero through the cast rather than rounding.
        foreach (var p in contour.Points)
            path.Add(new Point64((long)(p.X * Scale), (long)(p.Y * Scale)));

        // ClipperOffset orients the loop itself, so a given kerf sign lands on the same side of the
        // loop whichever way its points wind.
        var delta = offset * Scale;

        // Round joins turn corners on the growing side into arcs; only the first result path is
        // kept.
        var co = new ClipperOffset(miterLimit: 2.0, arcTolerance: 0.0, preserveCollinear: false, reverseSolution: false);
        var result = new Paths64();
        co.AddPath(path, JoinType.Round, EndType.Polygon);
        co.Execute(delta, result);

        // If the offset leaves no path, for instance an inward kerf on a loop narrower than the
        // kerf, the drawn points are used instead.
        if (result.Count == 0)
            return contour.Points.ToList();

        var main = result[0];
        return main.Select(p => new Point2D(p.X / Scale, p.Y / Scale)).ToList();
    }

    /// <summary>
    /// The lead start depends on the type: arc gives a quarter-circle start, perpendicular gives
    /// LeadInLength along the normal, tangent gives LeadInLength back along the path, and Line or
    /// any other type uses the normal rotated by LeadInAngle. Example: start (0,0), next (10,0) on
    /// a clockwise outer not offset outside, length 5: normal (0,-1), so perpendicular gives (0,-5)
    /// and tangent gives (-5,0). A first segment under 0.001 returns the start itself.
    /// </summary>
    public static Point2D CalculateLeadInStart(Point2D start, Point2D next, ToolpathGenerationOptions options, ContourKind kind = ContourKind.Outer, bool pathClockwise = false)
    {
        var dx = next.X - start.X;
        var dy = next.Y - start.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.001) return start;

        var tx = dx / len;
        var ty = dy / len;
        GetLeadOffsetNormal(tx, ty, pathClockwise, kind, options.ContourMethod, out var nx, out var ny);

        return options.LeadInType switch
        {
            LeadType.Arc => CreateArcLeadStart(start, tx, ty, nx, ny, GetLeadInArcRadius(options)),
            LeadType.Perpendicular => new Point2D(start.X + nx * options.LeadInLength, start.Y + ny * options.LeadInLength),
            LeadType.Tangent => new Point2D(start.X - tx * options.LeadInLength, start.Y - ty * options.LeadInLength),
            _ => CalculateLineLeadInStart(start, nx, ny, options)
        };
    }

    /// <summary>
    /// The center lies one radius along the normal from the start, and stepping back one radius
    /// along the tangent from there gives a point a quarter turn away, so the arc meets the path
    /// tangentially. Example: radius 3.183, t (1,0), n (0,-1) and start (0,0) give lead start
    /// (-3.183,-3.183).
    /// </summary>
    private static Point2D CreateArcLeadStart(
        Point2D contourStart,
        double tx,
        double ty,
        double nx,
        double ny,
        double radius)
    {
        return new Point2D(
            contourStart.X + nx * radius - tx * radius,
            contourStart.Y + ny * radius - ty * radius);
    }

    private static double GetLeadInArcRadius(ToolpathGenerationOptions options)
    {
        return ArcLeadRadiusFromLength(options.LeadInLength);
    }

    private static double GetLeadOutArcRadius(ToolpathGenerationOptions options)
    {
        return ArcLeadRadiusFromLength(options.LeadOutLength);
    }

    private static double ArcLeadRadiusFromLength(double arcLength)
    {
        // Quarter arc: radius = length / (π/2)
        return Math.Max(arcLength > 0 ? arcLength / (Math.PI / 2.0) : 0.1, 0.1);
    }

    private static Point2D CalculateLineLeadInStart(Point2D start, double nx, double ny, ToolpathGenerationOptions options)
    {
        // Rotates the normal counter-clockwise by LeadInAngle degrees, so 0 matches a
        // perpendicular lead and 90 turns (0,-1) into (1,0).
        var angleRad = options.LeadInAngle * Math.PI / 180.0;
        var rotatedNx = nx * Math.Cos(angleRad) - ny * Math.Sin(angleRad);
        var rotatedNy = nx * Math.Sin(angleRad) + ny * Math.Cos(angleRad);
        return new Point2D(
            start.X + rotatedNx * options.LeadInLength,
            start.Y + rotatedNy * options.LeadInLength);
    }

    private static void AppendLeadInSegments(
        List<ToolpathSegment> segments,
        Point2D leadInStart,
        Point2D contourStart,
        Point2D next,
        ToolpathGenerationOptions options,
        double feed,
        ContourKind kind,
        bool pathClockwise)
    {
        if (options.LeadInType == LeadType.None)
            return;

        if (options.LeadInType == LeadType.Arc)
        {
            var arc = CalculateLeadInArc(leadInStart, contourStart, next, options, kind, pathClockwise);
            segments.Add(new ArcMoveSegment(
                Round3(arc.End.X),
                Round3(arc.End.Y),
                Round3(arc.I),
                Round3(arc.J),
                arc.Clockwise,
                feed));
            return;
        }

        if (options.LeadInType == LeadType.Line ||
            options.LeadInType == LeadType.Perpendicular ||
            options.LeadInType == LeadType.Tangent)
        {
            segments.Add(new LeadInSegment(contourStart.X, contourStart.Y, feed));
        }
    }

    private static void AppendLeadOutSegments(
        List<ToolpathSegment> segments,
        Point2D contourStart,
        Point2D next,
        ToolpathGenerationOptions options,
        double feed,
        ContourKind kind,
        bool pathClockwise)
    {
        var dx = next.X - contourStart.X;
        var dy = next.Y - contourStart.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.000000001)
            return;

        var tx = dx / len;
        var ty = dy / len;
        GetLeadOffsetNormal(tx, ty, pathClockwise, kind, options.ContourMethod, out var nx, out var ny);

        // The lead-out is built from the start rounded to three decimals, the same rounding
        // applied to every arc and lead-out coordinate.
        var contourEnd = new Point2D(Round3(contourStart.X), Round3(contourStart.Y));

        if (options.LeadOutType == LeadType.Arc)
        {
            var radius = GetLeadOutArcRadius(options);
            var arcCenter = new Point2D(contourEnd.X + nx * radius, contourEnd.Y + ny * radius);
            var arcEnd = new Point2D(arcCenter.X + tx * radius, arcCenter.Y + ty * radius);
            var i = Round3(arcCenter.X - contourEnd.X);
            var j = Round3(arcCenter.Y - contourEnd.Y);
            var clockwise = IsArcClockwise(contourEnd, arcEnd, arcCenter);
            segments.Add(new ArcMoveSegment(Round3(arcEnd.X), Round3(arcEnd.Y), i, j, clockwise, feed));
            return;
        }

        var leadOutEnd = options.LeadOutType switch
        {
            LeadType.Perpendicular => new Point2D(contourEnd.X + nx * options.LeadOutLength, contourEnd.Y + ny * options.LeadOutLength),
            LeadType.Tangent => new Point2D(contourEnd.X + tx * options.LeadOutLength, contourEnd.Y + ty * options.LeadOutLength),
            _ => new Point2D(contourEnd.X + tx * options.LeadOutLength, contourEnd.Y + ty * options.LeadOutLength)
        };

        segments.Add(new LeadOutSegment(Round3(leadOutEnd.X), Round3(leadOutEnd.Y), feed));
    }

    private static double Round3(double value)
    {
        // Math.Round with the default midpoint-to-even rule, keeping output coordinates at 0.001.
        return Math.Round(value, 3);
    }

    /// <summary>
    /// For n points this emits n moves, to points 1 through n-1 and then back to point 0, each at
    /// the corner feed of its target; e.g. four points give moves to p1, p2, p3 and p0.
    /// </summary>
    private static void AppendContourSegments(
        List<ToolpathSegment> segments,
        List<Point2D> compensated,
        double baseFeed,
        ToolpathGenerationOptions options,
        bool isSmallHole,
        double cutHeight)
    {
        var closed = new List<Point2D>(compensated.Count + 1);
        closed.AddRange(compensated);
        closed.Add(compensated[0]);

        for (var i = 0; i < closed.Count - 1; i++)
        {
            var pointIndex = i + 1;
            var feed = GetSegmentFeed(compensated, pointIndex >= compensated.Count ? 0 : pointIndex,
                baseFeed, options, isSmallHole, closing: pointIndex >= compensated.Count);
            segments.Add(new LinearMoveSegment(closed[pointIndex].X, closed[pointIndex].Y, feed, cutHeight));
        }
    }

    private static bool IsArcClockwise(Point2D start, Point2D end, Point2D center)
    {
        // Uses the sign of the cross product of center-to-start and center-to-end, and a negative
        // sign means clockwise, e.g. center (0,0), start (1,0), end (0,-1) gives -1. It judges the
        // short way round, which fits the quarter arcs built here.
        var cross = (start.X - center.X) * (end.Y - center.Y) - (start.Y - center.Y) * (end.X - center.X);
        return cross < 0;
    }

    /// <summary>
    /// Holds the arc end point, its center offsets from the arc start, and its rotation sense.
    /// </summary>
    private sealed record ArcData(Point2D End, double I, double J, bool Clockwise);

    private static ArcData CalculateLeadInArc(
        Point2D leadStart,
        Point2D contourStart,
        Point2D next,
        ToolpathGenerationOptions options,
        ContourKind kind,
        bool pathClockwise)
    {
        var dx = next.X - contourStart.X;
        var dy = next.Y - contourStart.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.001) return new ArcData(contourStart, 0, 0, false);

        var tx = dx / len;
        var ty = dy / len;
        var radius = GetLeadInArcRadius(options);

        GetLeadOffsetNormal(tx, ty, pathClockwise, kind, options.ContourMethod, out var nx, out var ny);

        var center = new Point2D(contourStart.X + nx * radius, contourStart.Y + ny * radius);

        var toCenterX = center.X - leadStart.X;
        var toCenterY = center.Y - leadStart.Y;

        return new ArcData(
            contourStart,
            toCenterX,
            toCenterY,
            IsArcClockwise(leadStart, contourStart, center));
    }
}
