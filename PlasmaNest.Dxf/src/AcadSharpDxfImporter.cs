/*
 * Reads a DXF file with ACadSharp and turns each drawing entity into flat 2D geometry (lines,
 * circles and polylines) gathered into one GeometryDocument, which is then passed to the geometry
 * engine to find contours. Block inserts are exploded recursively, and a layer filter is applied
 * to each entity before it is mapped. Arcs, ellipses, bulged polylines and splines become point
 * lists whose density comes from the approximation tolerance. Splines go through a cascade: direct
 * NURBS evaluation first, then ACadSharp's own vertices, then fit or control points. Any failure
 * is returned as an unsuccessful ImportResult rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ACadSharp.Entities;
using ACadSharp.Extensions;
using ACadSharp.IO;
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Interfaces;
using CSMath;

namespace PlasmaNest.Dxf;

public sealed class AcadSharpDxfImporter : IDxfImporter
{
    private readonly IGeometryEngine _geometryEngine;

    public AcadSharpDxfImporter(IGeometryEngine geometryEngine)
    {
        _geometryEngine = geometryEngine;
    }

    public ImportResult Import(string path, ImportOptions? options = null)
    {
        // Defaulting here means the later code reads LayerFilter and ApproximationTolerance
        // without null checks.
        options ??= new ImportOptions();
        try
        {
            // A missing file is reported as a failed result before any reader is opened.
            if (!File.Exists(path))
            {
                return new ImportResult { Success = false, ErrorMessage = $"File not found: {path}" };
            }

            var document = new GeometryDocument
            {
                SourceFile = path,
                ApproximationTolerance = options.ApproximationTolerance
            };

            using var reader = new DxfReader(path);

            var cad = reader.Read();
            // Entities are added in the order the reader yields them, so SourceEntities keeps that
            // order.
            foreach (var entity in cad.Entities)
            {
                foreach (var geometry in CollectGeometryEntities(entity, options))
                {
                    document.SourceEntities.Add(geometry);
                }
            }

            // FindContours runs once, after every entity has been collected, and works on the
            // whole document.
            _geometryEngine.FindContours(document);
            return new ImportResult { Success = true, Document = document };
        }
        catch (Exception ex)
        {
            // Any exception from reading, mapping or contour finding is reduced to its message and
            // returned as a failure.
            return new ImportResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    public Task<ImportResult> ImportAsync(string path, ImportOptions? options = null, CancellationToken cancellationToken = default)
    {
        // With Task.Run the token only stops the work if it is cancelled before the task starts,
        // because Import itself never checks it.
        return Task.Run(() => Import(path, options), cancellationToken);
    }

    private static IEnumerable<GeometryEntity> CollectGeometryEntities(Entity entity, ImportOptions options)
    {
        // The filter is tested before an insert is exploded. An insert on another layer is dropped
        // with all its contents, and exploded children are tested again one by one.
        if (options.LayerFilter is not null && entity.Layer?.Name != options.LayerFilter)
        {
            yield break;
        }

        if (entity is Insert insert)
        {
            // Nested inserts recurse through this method, so blocks within blocks are flattened to
            // any depth.
            foreach (var exploded in insert.Explode())
            {
                foreach (var geometry in CollectGeometryEntities(exploded, options))
                {
                    yield return geometry;
                }
            }

            yield break;
        }

        foreach (var geometry in MapEntity(entity, options.ApproximationTolerance))
        {
            yield return geometry;
        }
    }

    private static IEnumerable<GeometryEntity> MapEntity(Entity entity, double tolerance)
    {
        // Entities without a layer are assigned to layer "0".
        var layer = entity.Layer?.Name ?? "0";
        // One precision value serves arcs, ellipses, bulges and splines. A tolerance of 0.1 gives
        // 32 segments.
        var arcPrecision = GetArcPrecision(tolerance);

        // Entity types not matched below produce no geometry and are skipped silently.
        switch (entity)
        {
            case Line line:
                yield return new LineEntity(layer, ToPoint(line.StartPoint), ToPoint(line.EndPoint));
                break;
            case Arc arc:
                // Arcs always become open polylines, even when they span a full turn.
                foreach (var arcPart in MapPolygonalCurve(layer, arc.PolygonalVertexes(arcPrecision), closed: false))
                {
                    yield return arcPart;
                }
                break;
            case Circle circle:
                yield return new CircleEntity(layer, ToPoint(circle.Center), circle.Radius);
                break;
            case LwPolyline lwPolyline:
                foreach (var polylinePart in MapPolyline(layer, lwPolyline, arcPrecision))
                {
                    yield return polylinePart;
                }
                break;
            case Polyline2D polyline2d:
                foreach (var polylinePart in MapPolyline(layer, polyline2d, arcPrecision))
                {
                    yield return polylinePart;
                }
                break;
            case Polyline3D polyline3d:
            {
                // Z is discarded, and fewer than two vertices yields nothing.
                var points = polyline3d.Vertices.Select(v => ToPoint(v.Location)).ToList();
                if (points.Count >= 2)
                {
                    yield return new PolylineEntity(layer, points, polyline3d.IsClosed);
                }
                break;
            }
            case Spline spline:
            {
                // 1. Primary path: trace the actual NURBS curve
                var nurbsPoints = TessellateSpline(spline, arcPrecision);
                // An empty result here means the spline failed the knot or control-point checks in
                // TessellateSpline.
                if (nurbsPoints.Count < 2)
                {
                    // 2. Fallback: use ACadSharp's internal polygonal vertex evaluation
                    if (spline.TryPolygonalVertexes(arcPrecision, out var polyVertices) && polyVertices.Count >= 2)
                    {
                        nurbsPoints = CleanSplineVertices(polyVertices, spline);
                    }
                }

                if (nurbsPoints.Count >= 2)
                {
                    yield return new PolylineEntity(layer, nurbsPoints, spline.IsClosed);
                }
                else
                {
                    // 3. Last resort: connect fit points or control points directly
                    foreach (var geometry in ApproximateSplineFallback(layer, spline))
                    {
                        yield return geometry;
                    }
                }
                break;
            }
            case Ellipse ellipse:
                // A full ellipse whose ratio is within 1e-6 of 1 is emitted as a true circle. Its
                // radius is the length of the major-axis end vector.
                if (ellipse.IsFullEllipse && Math.Abs(ellipse.RadiusRatio - 1.0) < 1e-6)
                {
                    yield return new CircleEntity(layer, ToPoint(ellipse.Center), ellipse.MajorAxisEndPoint.GetLength());
                }
                else
                {
                    // Partial ellipses stay open. Full non-circular ellipses are closed.
                    foreach (var curvePart in MapPolygonalCurve(layer, ellipse.PolygonalVertexes(arcPrecision), ellipse.IsFullEllipse))
                    {
                        yield return curvePart;
                    }
                }
                break;
        }
    }

    private static IEnumerable<GeometryEntity> MapPolyline(string layer, IPolyline polyline, int precision)
    {
        // The precision is passed only when some vertex has a non-zero bulge, so straight-only
        // polylines keep exactly their own vertices.
        var points = polyline.Vertices.Any(v => Math.Abs(v.Bulge) > 1e-9)
            ? polyline.GetPoints<XY>(precision).Select(ToPoint).ToList()
            : polyline.GetPoints<XY>().Select(ToPoint).ToList();

        if (points.Count >= 2)
        {
            yield return new PolylineEntity(layer, points, polyline.IsClosed);
        }
    }

    private static IEnumerable<GeometryEntity> MapPolygonalCurve(string layer, IEnumerable<XYZ> vertices, bool closed)
    {
        var points = vertices.Select(ToPoint).ToList();
        if (points.Count >= 2)
        {
            yield return new PolylineEntity(layer, points, closed);
        }
    }

    /// <summary>
    /// Tessellates a B-spline (NURBS) curve into a dense polyline by
    /// evaluating the Cox–de Boor basis functions over the knot vector.
    /// Properly handles rational (weighted) and non-uniform splines that
    /// arise from DXF ENTITY SPLINE data.
    /// </summary>
    private static List<Point2D> TessellateSpline(Spline spline, int precision)
    {
        var ctrl = spline.ControlPoints;
        var knots = spline.Knots;
        var degree = spline.Degree;
        var n = ctrl.Count;

        // A cubic with 4 control points needs at least 4 control points and 8 knots. Anything less
        // cannot be evaluated.
        if (n < degree + 1 || knots.Count < n + degree + 1)
        {
            return new List<Point2D>();
        }

        // Verify the knot vector is clamped (endpoints interpolate control points)
        if (!(Math.Abs(knots[0] - knots[degree]) < 1e-9 &&
              Math.Abs(knots[n] - knots[n + degree]) < 1e-9))
        {
            return new List<Point2D>();
        }

        // If the weight count does not match the control points, all weights become 1 and the
        // curve is treated as non-rational.
        var weights = spline.Weights.Count == n
            ? spline.Weights
            : Enumerable.Repeat(1.0, n).ToList();

        // The valid domain runs from knots[degree] to knots[n]. For knots [0,0,0,0,1,1,1,1] with 4
        // control points, that is 0 to 1.
        double uMin = knots[degree];
        double uMax = knots[n];
        if (uMax <= uMin) return new List<Point2D>();

        // With precision 32 and degree 3 there are 32 samples at u = 0/32 through 31/32. An open
        // spline gets a 33rd point at uMax.
        int steps = Math.Max(precision, degree + 1);
        var pts = new List<Point2D>(steps + 1);
        for (int i = 0; i < steps; i++)
        {
            double u = uMin + (uMax - uMin) * i / steps;
            pts.Add(EvaluateNurbsPoint(ctrl, weights, knots, degree, u));
        }

        // Endpoint: Include exact endpoint unless it's a closed spline
        // (where first point == last point effectively conceptually)
        if (!spline.IsClosed)
        {
            // Closed splines skip this point, because the polyline's closed flag already joins the
            // last sample back to the first.
            pts.Add(EvaluateNurbsPoint(ctrl, weights, knots, degree, uMax));
        }

        return pts;
    }

    /// <summary>
    /// Evaluates a single point on a NURBS curve at parameter u using
    /// the Cox–de Boor recursive basis function algorithm.
    /// Supports both rational (weighted) and non-rational curves.
    /// </summary>
    private static Point2D EvaluateNurbsPoint(
        IReadOnlyList<XYZ> ctrl,
        IReadOnlyList<double> weights,
        IReadOnlyList<double> knots,
        int degree,
        double u)
    {
        // FindSpan takes the last control index, not the control count.
        int span = FindSpan(ctrl.Count - 1, degree, u, knots);
        var basis = new double[degree + 1];
        ComputeBasisFunctions(span, u, degree, knots, basis);

        double numX = 0.0, numY = 0.0, denom = 0.0;
        for (int j = 0; j <= degree; j++)
        {
            // Only the degree+1 control points from span-degree to span affect the point at u.
            int idx = span - degree + j;
            double w = weights[idx] * basis[j];
            numX += w * ctrl[idx].X;
            numY += w * ctrl[idx].Y;
            denom += w;
        }

        // A zero weighted sum falls back to the first control point.
        if (denom == 0.0)
        {
            return new Point2D(ctrl[0].X, ctrl[0].Y);
        }

        return new Point2D(numX / denom, numY / denom);
    }

    /// <summary>
    /// Binary-search the knot vector to locate the knot span index
    /// such that knots[span] &lt;= u &lt; knots[span+1].
    /// </summary>
    private static int FindSpan(int n, int degree, double u, IReadOnlyList<double> knots)
    {
        // u at the domain end would never satisfy the half-open test below, so it is mapped
        // directly to the last span, n.
        if (u >= knots[n + 1]) return n;
        if (u <= knots[degree]) return degree;

        // The search keeps knots[low] <= u < knots[high] and halves the range until mid's span
        // contains u.
        int low = degree, high = n + 1;
        int mid = (low + high) / 2;
        while (u < knots[mid] || u >= knots[mid + 1])
        {
            if (u < knots[mid]) high = mid;
            else low = mid;
            mid = (low + high) / 2;
        }
        return mid;
    }

    /// <summary>
    /// Cox–de Boor algorithm: computes the (degree+1) non-zero B-spline
    /// basis function values at parameter u for the given knot span.
    /// </summary>
    private static void ComputeBasisFunctions(
        int span, double u, int degree, IReadOnlyList<double> knots, double[] basis)
    {
        // left[j] and right[j] hold the distances from u to the knots on each side. Index 0 is
        // unused.
        var left = new double[degree + 1];
        var right = new double[degree + 1];

        // Each pass j raises the basis values from degree j-1 to degree j in place, using the
        // saved term to carry contributions forward.
        basis[0] = 1.0;
        for (int j = 1; j <= degree; j++)
        {
            left[j] = u - knots[span + 1 - j];
            right[j] = knots[span + j] - u;
            double saved = 0.0;
            for (int r = 0; r < j; r++)
            {
                double temp = basis[r] / (right[r + 1] + left[j - r]);
                basis[r] = saved + right[r + 1] * temp;
                saved = left[j - r] * temp;
            }
            basis[j] = saved;
        }
    }

    private static List<Point2D> CleanSplineVertices(
        IEnumerable<XYZ> vertices, Spline spline)
    {
        // Z is discarded here as everywhere else.
        var points = vertices.Select(ToPoint).ToList();

        // For closed splines the evaluated vertices may start with a
        // spurious point at the origin. If the first point sits at the
        // origin while the second and last points are both more than
        // 1 unit away from it, drop the first one.
        if (spline.IsClosed && points.Count >= 3)
        {
            // For example, the points (0,0), (5,2) … (4,-3) lose (0,0), because both neighbours
            // are more than 1 unit from the origin.
            var first = points[0];
            var isFirstNearOrigin = Math.Abs(first.X) < 1e-9 && Math.Abs(first.Y) < 1e-9;
            var neighboursFarFromOrigin = points[1].DistanceTo(Point2D.Origin) > 1.0
                && points[points.Count - 1].DistanceTo(Point2D.Origin) > 1.0;
            if (isFirstNearOrigin && neighboursFarFromOrigin)
            {
                points.RemoveAt(0);
            }
        }

        return points;
    }

    private static IEnumerable<GeometryEntity> ApproximateSplineFallback(string layer, Spline spline)
    {
        var points = new List<Point2D>();

        // Fit points are preferred. Control points are used only when there are none, which gives
        // the control polygon rather than the curve.
        var vertices = spline.FitPoints;
        if (vertices is { Count: > 0 })
        {
            foreach (var v in spline.FitPoints)
            {
                points.Add(ToPoint(v));
            }
        }
        else
        {
            vertices = spline.ControlPoints;
            if (vertices is { Count: > 0 })
            {
                foreach (var v in spline.ControlPoints)
                {
                    points.Add(ToPoint(v));
                }
            }
        }

        if (points.Count >= 2)
        {
            // The polyline is closed only when the spline is marked closed.
            yield return new PolylineEntity(layer, points, spline.IsClosed);
        }
    }

    private static int GetArcPrecision(double tolerance)
    {
        // Tolerances below 0.05, including zero or negative ones, are treated as 0.05, which gives
        // 63 segments. A tolerance of 1 gives 4, which the clamp raises to 16.
        var segments = (int)Math.Ceiling(Math.PI / Math.Max(tolerance, 0.05));
        return Math.Clamp(segments, 16, 128);
    }

    /// <summary>
    /// Dropping Z flattens every 3D point onto the XY plane.
    /// </summary>
    private static Point2D ToPoint(XYZ point) => new(point.X, point.Y);

    private static Point2D ToPoint(XY point) => new(point.X, point.Y);
}
