using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Clipper2Lib;
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Nesting;

namespace PlasmaNest.Nesting;

/// <summary>
/// Maps a part's drawing onto the sheet (mirror, rotate counter-clockwise about the drawing origin,
/// then move) and answers the polygon questions the nesting engine asks, through Clipper2.
/// </summary>
public static class PlacementTransform
{
    /// <summary>
    /// Decimal places kept by Clipper, so 0.001 mm.
    /// </summary>
    private const int Precision = 3;

    /// <summary>
    /// Parts exactly one spacing apart, or touching a hole edge, are not counted as overlapping.
    /// </summary>
    private const double Tolerance = 0.01;

    /// <summary>
    /// Holes whose free area is under this many mm² are not offered as cavities.
    /// </summary>
    private const double MinCavityArea = 1.0;

    /// <summary>
    /// Grid steps per axis when anchors are sampled inside a hole.
    /// </summary>
    private const int AnchorGridSteps = 8;

    private static Point2D TransformPoint(Point2D point, PartPlacement placement)
    {
        var x = placement.MirroredX ? -point.X : point.X;
        var y = placement.MirroredY ? -point.Y : point.Y;
        var rad = placement.Rotation * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        return new Point2D(x * cos - y * sin + placement.X, x * sin + y * cos + placement.Y);
    }

    /// <summary>
    /// Returns a copy of the contour in sheet coordinates, tagged with the placement's instance id;
    /// a single mirror flips its winding.
    /// </summary>
    public static Contour TransformContour(Contour contour, PartPlacement placement)
    {
        var flipped = placement.MirroredX != placement.MirroredY;
        return new Contour
        {
            Points = contour.Points.Select(p => TransformPoint(p, placement)).ToList(),
            Kind = contour.Kind,
            HoleDiameter = contour.HoleDiameter,
            PartInstanceId = placement.PartInstanceId,
            Winding = !flipped ? contour.Winding : contour.Winding switch
            {
                WindingDirection.Clockwise => WindingDirection.CounterClockwise,
                WindingDirection.CounterClockwise => WindingDirection.Clockwise,
                _ => WindingDirection.Unknown
            }
        };
    }

    public static BoundingBox GetPlacementBounds(GeometryDocument document, PartPlacement placement)
    {
        var box = GetShape(document, placement).Bounds;
        return box.IsValid ? new BoundingBox(box.MinX + placement.X, box.MinY + placement.Y, box.MaxX + placement.X, box.MaxY + placement.Y) : box;
    }

    public static BoundingBox GetDocumentBounds(GeometryDocument document)
    {
        var box = BoundingBox.Empty;
        foreach (var contour in document.Contours)
            box = box.Expand(contour.GetBounds());
        return box;
    }

    /// <summary>
    /// The holes of placed parts that can take something, each with the parts already inside it as
    /// obstacles.
    /// </summary>
    public static IReadOnlyList<CavityRegion> CollectCavityRegions(
        IEnumerable<(GeometryDocument Document, PartPlacement Placement)> placed)
    {
        var items = placed.ToList();
        var regions = new List<CavityRegion>();
        foreach (var (document, placement) in items)
        {
            var hostBounds = GetPlacementBounds(document, placement);
            foreach (var hole in document.Contours.Where(c => c.Kind == ContourKind.Inner && c.IsClosed))
            {
                var boundary = TransformContour(hole, placement);
                var holePath = ToPath(boundary.Points);
                var obstacles = items
                    .Where(o => !ReferenceEquals(o.Placement, placement) && Contains(hostBounds, GetPlacementBounds(o.Document, o.Placement))
                                && IsInsideHole(o.Document, o.Placement, holePath, 0))
                    .ToList();
                var freeArea = Math.Abs(Clipper.Area(holePath)) - obstacles.Sum(o => Math.Abs(Clipper.Area(GetMaterial(o.Document, o.Placement))));
                if (freeArea >= MinCavityArea)
                    regions.Add(new CavityRegion(boundary, obstacles, freeArea, hostBounds));
            }
        }

        return regions;
    }

    /// <summary>
    /// Points inside the hole, clear of the obstacles' bounds, at which a part's lower-left bound can
    /// be put: a grid over the hole plus the spots right of and above each obstacle, lowest first.
    /// </summary>
    public static IEnumerable<Point2D> SampleCavityAnchors(
        Contour boundary,
        IReadOnlyList<(GeometryDocument Document, PartPlacement Placement)> obstacles,
        double spacing)
    {
        var holePath = ToPath(boundary.Points);
        var bounds = boundary.GetBounds();
        if (!bounds.IsValid)
            return [];

        var candidates = new List<Point2D>();
        var stepX = bounds.Width / AnchorGridSteps;
        var stepY = bounds.Height / AnchorGridSteps;
        for (var i = 0; i < AnchorGridSteps; i++)
            for (var j = 0; j < AnchorGridSteps; j++)
                candidates.Add(new Point2D(bounds.MinX + spacing + i * stepX, bounds.MinY + spacing + j * stepY));

        var obstacleBounds = obstacles.Select(o => GetPlacementBounds(o.Document, o.Placement)).ToList();
        foreach (var b in obstacleBounds)
        {
            candidates.Add(new Point2D(b.MaxX + spacing, b.MinY));
            candidates.Add(new Point2D(b.MinX, b.MaxY + spacing));
        }

        return candidates
            .Where(p => Clipper.PointInPolygon(new PointD(p.X, p.Y), holePath, Precision) == PointInPolygonResult.IsInside)
            .Where(p => !obstacleBounds.Any(b => p.X > b.MinX - spacing && p.X < b.MaxX + spacing &&
                                                p.Y > b.MinY - spacing && p.Y < b.MaxY + spacing))
            .Distinct()
            .OrderBy(p => p.Y)
            .ThenBy(p => p.X)
            .ToList();
    }

    /// <summary>
    /// Puts the rotated part's lower-left bound on the anchor.
    /// </summary>
    public static PartPlacement CreatePlacementAtAnchor(
        Guid partId,
        GeometryDocument document,
        Point2D anchor,
        double rotation,
        int instanceIndex)
    {
        var atOrigin = GetPlacementBounds(document, new PartPlacement { Rotation = rotation });
        return new PartPlacement
        {
            PartDefinitionId = partId,
            X = anchor.X - atOrigin.MinX,
            Y = anchor.Y - atOrigin.MinY,
            Rotation = rotation,
            InstanceIndex = instanceIndex
        };
    }

    /// <summary>
    /// True when the part, grown by the spacing, lies wholly inside the hole and clear of every
    /// obstacle.
    /// </summary>
    public static bool FitsInCavityRegion(
        GeometryDocument document,
        PartPlacement placement,
        Contour boundary,
        IReadOnlyList<(GeometryDocument Document, PartPlacement Placement)> obstacles,
        double spacing)
    {
        var grow = spacing - Tolerance;
        var bounds = GetPlacementBounds(document, placement);
        if (!Contains(boundary.GetBounds(), new BoundingBox(bounds.MinX - grow, bounds.MinY - grow, bounds.MaxX + grow, bounds.MaxY + grow)) ||
            !IsInsideHole(document, placement, ToPath(boundary.Points), spacing))
            return false;

        return !obstacles.Any(o => PartsMaterialOverlap(document, placement, o.Document, o.Placement, spacing));
    }

    /// <summary>
    /// True when the candidate, grown by the spacing, lies wholly inside one of the host's holes.
    /// </summary>
    public static bool IsNestedInsideHostCavity(
        GeometryDocument candidateDocument,
        PartPlacement candidatePlacement,
        GeometryDocument hostDocument,
        PartPlacement hostPlacement,
        double spacing)
    {
        if (!Contains(GetPlacementBounds(hostDocument, hostPlacement), GetPlacementBounds(candidateDocument, candidatePlacement)))
            return false;
        return GetShape(hostDocument, hostPlacement).Holes
            .Any(hole => IsInsideHole(candidateDocument, candidatePlacement,
                Clipper.TranslatePath(hole, hostPlacement.X, hostPlacement.Y), spacing));
    }

    /// <summary>
    /// True when the first part's material, grown by the spacing, covers some area of the second
    /// part's material.
    /// </summary>
    public static bool PartsMaterialOverlap(
        GeometryDocument documentA,
        PartPlacement placementA,
        GeometryDocument documentB,
        PartPlacement placementB,
        double spacing)
    {
        var grow = spacing - Tolerance;
        var boundsA = GetPlacementBounds(documentA, placementA);
        var boundsB = GetPlacementBounds(documentB, placementB);
        if (!boundsA.IsValid || !boundsB.IsValid ||
            boundsA.MinX - grow >= boundsB.MaxX || boundsB.MinX >= boundsA.MaxX + grow ||
            boundsA.MinY - grow >= boundsB.MaxY || boundsB.MinY >= boundsA.MaxY + grow)
            return false;

        var grown = GetGrownMaterial(documentA, placementA, grow);
        var overlap = Clipper.Intersect(grown, GetMaterial(documentB, placementB), FillRule.NonZero, Precision);
        return Math.Abs(Clipper.Area(overlap)) > 1e-6;
    }

    /// <summary>
    /// Outer contours less the holes inside them, in sheet coordinates.
    /// </summary>
    private static PathsD GetMaterial(GeometryDocument document, PartPlacement placement) =>
        Clipper.TranslatePaths(GetShape(document, placement).Material, placement.X, placement.Y);

    /// <summary>
    /// The part mirrored and rotated but not moved: its bounds, material and holes. Kept per
    /// document, orientation and mirror, and built again once the document's contours change.
    /// </summary>
    private static Shape GetShape(GeometryDocument document, PartPlacement placement)
    {
        var kinds = 0;
        var sum = 0.0;
        foreach (var contour in document.Contours)
        {
            kinds = kinds * 4 + (int)contour.Kind;
            var points = contour.Points;
            for (var i = 0; i < points.Count; i++)
                sum += points[i].X * (i + 1) + points[i].Y * (i + 2);
        }
        var fingerprint = new Fingerprint(document.Contours, document.Contours.Count, kinds, sum);
        if (!ShapeCache.TryGetValue(document, out var cache) || cache.Fingerprint != fingerprint)
        {
            cache = new ShapeSet(fingerprint, new ConcurrentDictionary<(double, bool, bool), Shape>());
            ShapeCache.AddOrUpdate(document, cache);
        }

        return cache.Shapes.GetOrAdd((placement.Rotation, placement.MirroredX, placement.MirroredY), key =>
        {
            var origin = new PartPlacement { Rotation = key.Item1, MirroredX = key.Item2, MirroredY = key.Item3 };
            var bounds = BoundingBox.Empty;
            var paths = new PathsD();
            var holes = new List<PathD>();
            foreach (var contour in document.Contours)
            {
                var points = contour.Points.Select(p => TransformPoint(p, origin)).ToList();
                bounds = points.Aggregate(bounds, (box, p) => box.Expand(p));
                if (!contour.IsClosed)
                    continue;
                paths.Add(ToPath(points));
                if (contour.Kind == ContourKind.Inner)
                    holes.Add(paths[^1]);
            }

            return new Shape(bounds, Clipper.BooleanOp(ClipType.Union, paths, null, FillRule.EvenOdd, Precision), holes);
        });
    }

    private sealed record Shape(BoundingBox Bounds, PathsD Material, List<PathD> Holes)
    {
        public ConcurrentDictionary<double, PathsD> Grown { get; } = new();
    }

    /// <summary>
    /// Changes when the contour list is replaced, or a contour changes kind or any of its points.
    /// </summary>
    private readonly record struct Fingerprint(List<Contour> Contours, int Count, int Kinds, double Points);

    private sealed record ShapeSet(Fingerprint Fingerprint, ConcurrentDictionary<(double, bool, bool), Shape> Shapes);

    private static readonly ConditionalWeakTable<GeometryDocument, ShapeSet> ShapeCache = new();

    private static bool IsInsideHole(GeometryDocument document, PartPlacement placement, PathD hole, double spacing)
    {
        var holeBounds = Clipper.GetBounds(hole);
        var bounds = GetPlacementBounds(document, placement);
        var grow = spacing - Tolerance;
        if (!bounds.IsValid || bounds.MinX - grow < holeBounds.left || bounds.MaxX + grow > holeBounds.right ||
            bounds.MinY - grow < holeBounds.top || bounds.MaxY + grow > holeBounds.bottom)
            return false;

        var outside = Clipper.Difference(GetGrownMaterial(document, placement, grow), new PathsD { hole }, FillRule.NonZero, Precision);
        return Math.Abs(Clipper.Area(outside)) <= 1e-6;
    }

    private static bool Contains(BoundingBox outer, BoundingBox inner) =>
        outer.IsValid && inner.IsValid && inner.MinX >= outer.MinX && inner.MinY >= outer.MinY &&
        inner.MaxX <= outer.MaxX && inner.MaxY <= outer.MaxY;

    /// <summary>
    /// The material grown by delta, in sheet coordinates; the growing is done once per shape and
    /// delta.
    /// </summary>
    private static PathsD GetGrownMaterial(GeometryDocument document, PartPlacement placement, double delta)
    {
        var shape = GetShape(document, placement);
        var grown = shape.Grown.GetOrAdd(delta, d => Math.Abs(d) < 1e-9
            ? shape.Material
            : Clipper.InflatePaths(shape.Material, d, JoinType.Round, EndType.Polygon, 2.0, Precision));
        return Clipper.TranslatePaths(grown, placement.X, placement.Y);
    }

    private static PathD ToPath(IEnumerable<Point2D> points)
    {
        var path = new PathD();
        foreach (var p in points)
            path.Add(new PointD(p.X, p.Y));
        return path;
    }
}
