/*
 * xUnit tests for the DXF importer and GeometryEngine. The first imports a sample plate drawing,
 * both whole and filtered to the CUT layer, and checks the contours built from each entity kind,
 * including a transformed block insert and the analysis. The second checks the failure results for
 * a missing file and a plain text file. The third builds a GeometryDocument by hand to test
 * chaining, duplicate reporting and merging. Bounds are compared after rounding to three decimals.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Dxf;

namespace PlasmaNest.Tests;

public sealed class DxfTests
{
    private static readonly string Drawing = Path.Combine(AppContext.BaseDirectory, "Data", "plate.dxf");
    private readonly GeometryEngine _engine = new();

    [Fact]
    public async Task Import_ReadsEveryEntityKindIntoClassifiedContours()
    {
        var importer = new AcadSharpDxfImporter(_engine);

        // The same importer is used sync and async, whole and filtered, so the two results can be
        // compared.
        var all = importer.Import(Drawing);
        var cut = await importer.ImportAsync(Drawing, new ImportOptions { LayerFilter = "CUT" });

        Assert.True(all.Success, all.ErrorMessage);
        Assert.Equal(9, all.Document!.Contours.Count);
        Assert.Equal(2, all.Document.Contours.Count(c => c.Kind == ContourKind.Open));
        Assert.True(cut.Success, cut.ErrorMessage);
        var document = cut.Document!;
        Assert.Equal(Drawing, document.SourceFile);
        Assert.All(document.SourceEntities, e => Assert.Equal("CUT", e.SourceLayer));
        var contours = document.Contours;
        // The CUT filter drops one contour from 9, and the open count falls from 2 to 1, so the
        // dropped contour is an open one.
        Assert.Equal(8, contours.Count);
        Assert.Equal(5, contours.Count(c => c.Kind == ContourKind.Outer));
        var holes = contours.Where(c => c.Kind == ContourKind.Inner).OrderBy(c => c.GetBounds().MinX).ToList();
        Assert.Equal(2, holes.Count);
        Assert.Equal(20, holes[0].HoleDiameter!.Value, 6);
        Assert.Null(holes[1].HoleDiameter);
        // The bulged slot: 30 mm straight sides with round ends of radius 10.
        Assert.Equal(new BoundingBox(100, 40, 150, 60), Round(holes[1].GetBounds()));
        Assert.All(contours.Where(c => c.IsClosed), c => Assert.NotEqual(WindingDirection.Unknown, c.Winding));

        // The block's 20 mm square, rotated 45° about its base point and moved to (300, 10).
        var square = contours.Single(c => c.Kind == ContourKind.Outer && c.Points.Count == 4 && c.GetBounds().MinX > 250 && c.GetBounds().MaxX < 350);
        // A 20 mm square turned 45° spans its diagonal, 20√2 ≈ 28.284 mm, each way: X runs 300 ±
        // 14.142 and Y from 10 to 38.284, so the base point's corner lands at (300, 10).
        Assert.Equal(new BoundingBox(285.858, 10, 314.142, 38.284), Round(square.GetBounds()));
        var spline = Assert.Single(contours, c => c.Kind == ContourKind.Open);
        Assert.Equal((new Point2D(400, 0), new Point2D(460, 0)), (spline.Points[0], spline.Points[^1]));
        Assert.Contains(contours, c => Round(c.GetBounds()) == new BoundingBox(490, 35, 550, 65));
        Assert.Contains(contours, c => Round(c.GetBounds()) == new BoundingBox(560, 0, 600, 30));
        Assert.Contains(contours, c => c.IsClosed && Round(c.GetBounds()) == new BoundingBox(620, 0, 640, 40));

        var analysis = _engine.Analyze(document);
        // 7 closed contours are the 5 outer ones and the 2 holes; the open spline is the only
        // issue.
        Assert.Equal((7, 1, 2), (analysis.ClosedContourCount, analysis.OpenContourCount, analysis.HoleCount));
        Assert.Equal(IssueType.OpenContour, Assert.Single(analysis.Issues).Type);
    }

    [Fact]
    public void Import_MissingOrNonDxfFileFails()
    {
        using var dir = new TempDir();
        var text = Path.Combine(dir.Path, "notes.dxf");
        File.WriteAllText(text, "this is not a drawing\n");
        var importer = new AcadSharpDxfImporter(_engine);

        // The text file fails because its first line does not parse as a group code, which gives
        // the "Not an ASCII DXF" message.
        var missing = importer.Import(Path.Combine(dir.Path, "none.dxf"));
        var broken = importer.Import(text);

        Assert.False(missing.Success);
        Assert.StartsWith("File not found", missing.ErrorMessage);
        Assert.False(broken.Success);
        Assert.Contains("Not an ASCII DXF", broken.ErrorMessage);
        Assert.Null(broken.Document);
    }

    [Fact]
    public void Engine_ChainsLooseEntitiesAndReportsDuplicates()
    {
        // The top edge is drawn in both directions, the circle is drawn twice, the right edge
        // starts 0.005 above (50, 0), and the clockwise arc from 270° to 90° about (0, 25) bulges
        // out to x = -25.
        var document = new GeometryDocument
        {
            SourceEntities =
            {
                new LineEntity("0", new(0, 0), new(50, 0)), new LineEntity("0", new(50, 0.005), new(50, 50)),
                new LineEntity("0", new(0, 50), new(50, 50)), new ArcEntity("0", new(0, 25), 25, 270, 90, Clockwise: true),
                new LineEntity("0", new(50, 50), new(0, 50)), new LineEntity("0", new(100, 0), new(120, 0)),
                new CircleEntity("0", new(10, 25), 5), new CircleEntity("0", new(10, 25), 5)
            }
        };

        var contours = _engine.FindContours(document);
        Assert.Same(document.Contours, contours);
        var analysis = _engine.Analyze(document);
        // Two DuplicateEntity issues are expected from these entities.
        Assert.Equal(2, analysis.Issues.Count(i => i.Type == IssueType.DuplicateEntity));
        Assert.Equal(2, analysis.OpenContourCount);

        // A tolerance of 0.01 bridges the 0.005 gap, so the outline closes, and the arc makes its
        // bounds run from x = -25 to 50.
        var merged = _engine.MergeSegments(document, tolerance: 0.01);
        Assert.NotSame(document, merged);
        // The source document keeps all 8 entities; merging returns a new document.
        Assert.Equal(8, document.SourceEntities.Count);
        var polyline = Assert.Single(merged.SourceEntities.OfType<PolylineEntity>(), p => p.IsClosed);
        Assert.Equal(new BoundingBox(-25, 0, 50, 50), Round(polyline.Points.Aggregate(BoundingBox.Empty, (b, p) => b.Expand(p))));
        Assert.Contains(merged.SourceEntities, e => e is LineEntity { Start.X: 100 });
        Assert.Equal(2, merged.Contours.Count(c => c.Kind == ContourKind.Inner));
    }

    /// <summary>
    /// Rounding to three decimals lets bounds computed from chord points compare equal to exact
    /// BoundingBox values.
    /// </summary>
    private static BoundingBox Round(BoundingBox b) =>
        new(Math.Round(b.MinX, 3), Math.Round(b.MinY, 3), Math.Round(b.MaxX, 3), Math.Round(b.MaxY, 3));
}
