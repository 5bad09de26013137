/*
 * Tests the plasma toolpath generator on two 100 mm plates, each with a small hole, and on a
 * clockwise outline next to a small disc. The tests check cut order, kerf side, the Z, torch and
 * THC segment sequence, feeds, statistics and cut area. TwoPlates builds the shared fixture and
 * Generate runs it with given options, which the validation tests also use. CutRange reduces an
 * operation to its rounded X extent so that kerf offsets can be compared as plain numbers.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Nesting;
using PlasmaNest.Core.Technology;
using PlasmaNest.Core.Toolpath;
using PlasmaNest.Toolpath;

namespace PlasmaNest.Tests;

public sealed class ToolpathTests
{
    /// <summary>
    /// Shared by the tests in this class; the static Generate helper uses its own generator
    /// instead.
    /// </summary>
    private readonly PlasmaToolpathGenerator _generator = new();

    /// <summary>
    /// Two 100 mm plates, each with an 8 mm hole, placed at x = 200 and x = 0, in that list order.
    /// </summary>
    internal static (List<Contour> Contours, List<PartPlacement> Placements) TwoPlates()
    {
        // Each contour carries its plate's PartInstanceId, which ties it to the placement for
        // by-part ordering.
        var right = new PartPlacement { X = 200 };
        var left = new PartPlacement();
        var contours = new List<Contour>
        {
            Shapes.Rectangle(200, 0, 100, 100, part: right.PartInstanceId), Shapes.Circle(250, 50, 8, right.PartInstanceId),
            Shapes.Rectangle(0, 0, 100, 100, part: left.PartInstanceId), Shapes.Circle(50, 50, 8, left.PartInstanceId)
        };
        // Contours are listed right plate first, in the order outline then hole.
        return (contours, [right, left]);
    }

    internal static ToolpathDocument Generate(ToolpathGenerationOptions options)
    {
        var (contours, placements) = TwoPlates();
        return new PlasmaToolpathGenerator().Generate(contours, placements, new Dictionary<Guid, GeometryDocument>(), new PlasmaOperation(), options);
    }

    [Fact]
    public void Generate_PiercesLeadsKerfSmallHolesAndCutsByPartHolesFirst()
    {
        var (contours, placements) = TwoPlates();
        var options = new ToolpathGenerationOptions
        {
            ContourMethod = ContourMethod.OffsetOutside, CutOrder = CutOrderMode.ByPart, PreferHolesFirst = true, LeadInLength = 2
        };

        var document = _generator.Generate(contours, placements, new Dictionary<Guid, GeometryDocument>(), new PlasmaOperation(), options);

        // Each plate's hole is cut before its outline, and the left plate is cut before the right,
        // even though the right placement is listed first.
        Assert.Equal([contours[3].Id, contours[2].Id, contours[1].Id, contours[0].Id], document.Operations.Select(o => o.ContourId));
        var hole = document.Operations[0].Segments;
        // The first segment is a rapid to the lead-in start at Z 10; only its Z value is pinned
        // here.
        Assert.Equal(new RapidMoveSegment(((RapidMoveSegment)hole[0]).X, ((RapidMoveSegment)hole[0]).Y, 10), hole[0]);
        Assert.True(new Point2D(50, 50).DistanceTo(new(((RapidMoveSegment)hole[0]).X, ((RapidMoveSegment)hole[0]).Y)) < 4, "hole lead-in starts inside the hole");
        // The torch drops to 3.5 before it fires, then pierces with a 0.8 s delay and lowers to
        // 1.5 to cut.
        Assert.Equal(new ZMoveSegment(3.5, 500, Rapid: true), hole[1]);
        Assert.IsType<TorchOnSegment>(hole[2]);
        Assert.Equal(0.8, Assert.IsType<PierceSegment>(hole[3]).DelaySeconds);
        Assert.Equal(new ZMoveSegment(1.5, 500), hole[4]);
        Assert.IsType<LeadInSegment>(hole[5]);
        // The 8 mm hole counts as small, so THC stays off and the feed is cut to 800.
        Assert.DoesNotContain(hole, s => s is ThcOnSegment);
        Assert.All(hole.OfType<LinearMoveSegment>(), m => Assert.Equal(800, m.Feed));
        Assert.Equal([typeof(LeadOutSegment), typeof(TorchOffSegment), typeof(ZMoveSegment)], hole.TakeLast(3).Select(s => s.GetType()));

        var outer = document.Operations[1].Segments;
        Assert.Contains(outer, s => s is ThcOnSegment);
        Assert.IsType<ThcOffSegment>(outer[^3]);
        // An outside offset moves the 0 to 100 outline out by 0.6 on each side.
        Assert.Equal((-0.6, 100.6), CutRange(outer));

        var statistics = _generator.CalculateStatistics(document, new SheetDefinition(), 1000, options);
        Assert.Equal(4, statistics.PierceCount);
        // Four pierces at 0.8 s each give 3.2 s.
        Assert.Equal(TimeSpan.FromSeconds(3.2), statistics.EstimatedPierceTime);
        Assert.Equal(statistics.EstimatedCuttingTime + statistics.EstimatedRapidTime + statistics.EstimatedPierceTime, statistics.EstimatedTotalTime);
        // The lower bound is two 400 mm outlines plus two π·8 hole circumferences. The upper bound
        // leaves room for the offset and the leads.
        Assert.InRange(statistics.CutDistanceMm, 2 * (400 + Math.PI * 8), 2 * (420 + Math.PI * 10 + 20));
        Assert.True(statistics.RapidDistanceMm > 200);

        // Each plate has an area of 10000, less a hole of about 16π mm², so the sum lies between
        // these two bounds.
        Assert.InRange(PlasmaToolpathGenerator.EstimateCutArea(contours), 2 * (10000 - Math.PI * 16), 2 * (10000 - Math.PI * 15.5));

        // An arc that ends where it starts is a full circle.
        var circle = new ToolpathDocument { Operations = { new ToolpathOperation { Segments = { new RapidMoveSegment(10, 0), new ArcMoveSegment(10, 0, -10, 0, true, 600) } } } };
        // A full circle of radius 10 gives 20π.
        Assert.Equal(20 * Math.PI, _generator.CalculateStatistics(circle, new SheetDefinition(), 0, options).CutDistanceMm, 6);
    }

    [Fact]
    public void Generate_KerfSideAndOrderFollowOptions()
    {
        var inside = Generate(new ToolpathGenerationOptions { ContourMethod = ContourMethod.OffsetInside, PreferHolesFirst = true });
        // With an inside offset, the left plate's outline (the one with THC and X below 50) runs
        // from 0.6 to 99.4.
        Assert.Equal((0.6, 99.4), CutRange(inside.Operations.Single(o => o.Segments.Any(s => s is ThcOnSegment) && CutRange(o.Segments).Item1 < 50).Segments));
        // By contour type every small hole comes before any outer contour, across parts.
        Assert.All(inside.Operations.Take(2), o => Assert.DoesNotContain(o.Segments, s => s is ThcOnSegment));

        var onPath = Generate(new ToolpathGenerationOptions { ContourMethod = ContourMethod.NoOffset, SmallHoleThreshold = 5, ThcEnabled = false });
        Assert.Contains(onPath.Operations, o => CutRange(o.Segments) == (0.0, 100.0));
        Assert.All(onPath.Operations, o => Assert.DoesNotContain(o.Segments, s => s is ThcOnSegment));
        Assert.Contains(onPath.Operations, o => o.Segments.OfType<LinearMoveSegment>().Any(m => m.Feed == 1800 && Math.Abs(m.X - 254) < 1));

        // A clockwise outline gets its kerf on the same side as a counter-clockwise one, and a small
        // round outer contour is cut once.
        var clockwise = Shapes.Rectangle(0, 0, 100, 100);
        clockwise.Points.Reverse();
        var disc = Shapes.Circle(200, 50, 6);
        disc.Kind = ContourKind.Outer;
        var mixed = _generator.Generate([clockwise, disc], [], new Dictionary<Guid, GeometryDocument>(), new PlasmaOperation(),
            new ToolpathGenerationOptions { ContourMethod = ContourMethod.OffsetOutside, PreferHolesFirst = true });
        // The small disc comes first even though it is marked Outer.
        Assert.Equal([disc.Id, clockwise.Id], mixed.Operations.Select(o => o.ContourId));
        // The reversed rectangle still gets its offset outward, from −0.6 to 100.6.
        Assert.Equal((-0.6, 100.6), CutRange(mixed.Operations[1].Segments));
    }

    /// <summary>
    /// Only linear moves count, so rapids and arcs are left out. Values are rounded to 3 decimals
    /// to hide float noise, and an input with no linear moves makes Min throw.
    /// </summary>
    private static (double, double) CutRange(IEnumerable<ToolpathSegment> segments)
    {
        var moves = segments.OfType<LinearMoveSegment>().ToList();
        return (Math.Round(moves.Min(m => m.X), 3), Math.Round(moves.Max(m => m.X), 3));
    }
}
