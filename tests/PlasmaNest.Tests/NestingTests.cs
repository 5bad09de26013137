/*
 * Exercises manual placement editing and automatic nesting. The manual fact chains every edit on
 * one placement, so each expected value follows from the state the previous call left. The
 * automatic facts share a helper that puts a 100 mm plate with a 60 mm centred hole and a 30 × 20
 * mm rectangle on a sheet with 5 mm margins and 2 mm spacing.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Nesting;
using PlasmaNest.Nesting;

namespace PlasmaNest.Tests;

public sealed class NestingTests
{
    private readonly ManualNestingService _manual = new();

    [Fact]
    public void ManualEdits_MoveRotateMirrorSnapAndArray()
    {
        var placement = new PartPlacement { X = 10, Y = 20, Rotation = 300 };

        _manual.MovePart(placement, 2.5, -5);
        Assert.Equal((12.5, 15.0), (placement.X, placement.Y));
        // Rotation wraps: 300 + 90 = 390 returns as 30, and SetRotation(-90) returns 270.
        Assert.Equal(30, _manual.RotatePart(placement, 90).Rotation);
        Assert.Equal(270, _manual.SetRotation(placement, -90).Rotation);
        _manual.MirrorPart(placement, mirrorX: true, mirrorY: true);
        // Mirroring toggles: the first call sets both flags, the second flips X back.
        _manual.MirrorPart(placement, mirrorX: true, mirrorY: false);
        Assert.Equal((false, true), (placement.MirroredX, placement.MirroredY));

        // On a 5 mm grid X 12.5 snaps to 10; Y 15 already lies on it.
        _manual.SnapToGrid(placement, 5);
        Assert.Equal((10.0, 15.0), (placement.X, placement.Y));
        _manual.SnapToGrid(placement, 0);
        Assert.Equal(10.0, placement.X);

        // Two rows of three cells make six, yet five copies come back, one fewer than the grid.
        var copies = _manual.CreateRectangularArray(placement, 2, 3, 100, 50);
        Assert.Equal(5, copies.Count);
        // With three columns, index 3 is row 1, column 0: Y 15 + 50 = 65, X still 10, rotation and
        // Y mirror kept.
        var rowOneColZero = Assert.Single(copies, c => c.InstanceIndex == 3);
        Assert.Equal((10.0, 65.0, 270.0, true), (rowOneColZero.X, rowOneColZero.Y, rowOneColZero.Rotation, rowOneColZero.MirroredY));
        Assert.All(copies, c => Assert.NotEqual(placement.PartInstanceId, c.PartInstanceId));
        Assert.Empty(_manual.CreateRectangularArray(placement, 0, 1, 10, 10));
    }
}

public sealed class AutoNestingTests
{
    private readonly ClipperNestingEngine _engine = new();

    /// <summary>
    /// The usable sheet area is the given size less 10 mm on each axis.
    /// </summary>
    private static (NestRequest Request, PartDefinition Plate, PartDefinition Small) Request(double width, double height, int plates, int smalls)
    {
        var plate = Shapes.Plate(100, 60);
        var small = new GeometryDocument { Contours = { Shapes.Rectangle(0, 0, 30, 20) } };
        var request = new NestRequest
        {
            Sheet = new SheetDefinition { Width = width, Height = height, LeftMargin = 5, RightMargin = 5, TopMargin = 5, BottomMargin = 5 },
            PartSpacing = 2,
            Geometries = new Dictionary<Guid, GeometryDocument> { [plate.Id] = plate, [small.Id] = small }
        };
        var plateDef = new PartDefinition { Name = "plate", GeometryDocumentId = plate.Id, Quantity = plates };
        var smallDef = new PartDefinition { Name = "small", GeometryDocumentId = small.Id, Quantity = smalls };
        request.Parts.AddRange([plateDef, smallDef]);
        return (request, plateDef, smallDef);
    }

    [Fact]
    public async Task Nest_PlacesQuantitiesInsideUsableAreaWithoutOverlap()
    {
        var (request, plate, small) = Request(400, 300, 3, 4);
        var progress = new Reports();
        // The locked plate at (290, 190) reaches (390, 290), inside the 395 × 295 limit, and
        // counts toward the quantity: 3 plates plus 4 smalls give 7 placements, not 8.
        var locked = new PartPlacement { PartDefinitionId = plate.Id, X = 290, Y = 190, IsLocked = true };
        request.ExistingPlacements.Add(locked);

        var result = await _engine.NestAsync(request, progress);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(7, result.Placements.Count);
        Assert.Contains(locked, result.Placements);
        Assert.Equal(3, result.Placements.Count(p => p.PartDefinitionId == plate.Id));
        // Each placement is checked against every other placement, never against itself.
        Assert.All(result.Placements, p => Assert.Equal(PlacementStatus.Valid, _engine.ValidatePlacement(p, Without(request, p, result.Placements), request.Geometries)));
        Assert.False(_engine.CheckCollisions(result.Placements, request, request.Geometries));
        Assert.InRange(result.UtilizationPercent, 1, 100);
        Assert.Equal(100, progress.Percents[^1], 6);
    }

    [Fact]
    public async Task Nest_PutsSmallPartIntoHoleWhenSheetIsFull()
    {
        // 112 less two 5 mm margins leaves 102 mm: the plate fits, but not 2 mm spacing plus a 30
        // mm part beside it, so only the hole is free.
        var (request, plate, small) = Request(112, 112, 1, 1);

        var result = await _engine.NestAsync(request);

        Assert.True(result.Success, result.ErrorMessage);
        var placed = result.Placements.Single(p => p.PartDefinitionId == small.Id);
        var bounds = PlacementTransform.GetPlacementBounds(request.Geometries[small.GeometryDocumentId], placed);
        // Every corner lies inside the 60 mm hole of the plate at (5, 5), one spacing clear of its edge.
        Assert.All(new Point2D[] { new(bounds.MinX, bounds.MinY), new(bounds.MaxX, bounds.MinY), new(bounds.MinX, bounds.MaxY), new(bounds.MaxX, bounds.MaxY) },
            corner => Assert.InRange(new Point2D(55, 55).DistanceTo(corner), 0, 30 - 2));
        Assert.False(_engine.CheckCollisions(result.Placements, request, request.Geometries));
    }

    [Fact]
    public async Task Nest_FailsWhenAPartDoesNotFit()
    {
        // 80 mm between the margins is short of the 100 mm plate, so the nest fails with a message
        // naming the part and its size.
        var (request, _, _) = Request(90, 300, 1, 0);

        var result = await _engine.NestAsync(request);

        Assert.False(result.Success);
        Assert.Contains("«plate» (100×100 мм)", result.ErrorMessage);
        Assert.Empty(result.Placements);
    }

    [Fact]
    public void ValidatePlacement_AnswersValidCollisionAndOutsideSheet()
    {
        var (request, plate, small) = Request(400, 300, 1, 1);
        // This plate covers 10 to 110 on both axes; its hole has centre (60, 60) and radius 30.
        request.ExistingPlacements.Add(new PartPlacement { PartDefinitionId = plate.Id, X = 10, Y = 10 });

        Assert.Equal(PlacementStatus.Valid, _engine.ValidatePlacement(new PartPlacement { PartDefinitionId = small.Id, X = 150, Y = 10 }, request, request.Geometries));
        // Spanning 45–75 by 50–70, its farthest corner is about 18 mm from the hole centre, so it
        // lies inside the hole.
        Assert.Equal(PlacementStatus.Valid, _engine.ValidatePlacement(new PartPlacement { PartDefinitionId = small.Id, X = 45, Y = 50 }, request, request.Geometries));
        // X 111 leaves 1 mm to the plate edge at 110, under the 2 mm spacing.
        Assert.Equal(PlacementStatus.Collision, _engine.ValidatePlacement(new PartPlacement { PartDefinitionId = small.Id, X = 111, Y = 10 }, request, request.Geometries));
        // Corner (20, 50) is about 41 mm from the hole centre, in plate material.
        Assert.Equal(PlacementStatus.Collision, _engine.ValidatePlacement(new PartPlacement { PartDefinitionId = small.Id, X = 20, Y = 50 }, request, request.Geometries));
        // 380 + 30 = 410 passes the right limit of 400 − 5 = 395.
        Assert.Equal(PlacementStatus.OutsideSheet, _engine.ValidatePlacement(new PartPlacement { PartDefinitionId = small.Id, X = 380, Y = 10 }, request, request.Geometries));
        Assert.Equal(PlacementStatus.OutsideSheet, _engine.ValidatePlacement(new PartPlacement { PartDefinitionId = Guid.NewGuid() }, request, request.Geometries));
        // Rotated 90° about its origin, the small part reaches 20 mm to the left of X.
        Assert.Equal(PlacementStatus.OutsideSheet, _engine.ValidatePlacement(new PartPlacement { PartDefinitionId = small.Id, X = 20, Y = 200, Rotation = 90 }, request, request.Geometries));
    }

    private sealed class Reports : IProgress<NestProgress>
    {
        public List<double> Percents { get; } = [];
        public void Report(NestProgress value) => Percents.Add(value.PercentComplete);
    }

    /// <summary>
    /// Keeps sheet, spacing, geometries and parts; only the placements differ.
    /// </summary>
    private static NestRequest Without(NestRequest request, PartPlacement placement, IEnumerable<PartPlacement> all)
    {
        var copy = new NestRequest { Sheet = request.Sheet, PartSpacing = request.PartSpacing, Geometries = request.Geometries };
        copy.Parts.AddRange(request.Parts);
        copy.ExistingPlacements.AddRange(all.Where(p => p != placement));
        return copy;
    }
}
