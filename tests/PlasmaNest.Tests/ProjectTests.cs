/*
 * Covers the bounded undo/redo history over placement edits and a full save and load of a .pnest
 * file holding source entities, contours and a cached toolpath with one segment of each type. The
 * history fact runs one sequence, so each expected coordinate follows from the commands before it.
 */
using PlasmaNest.Core.Commands;
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Nesting;
using PlasmaNest.Core.Project;
using PlasmaNest.Core.Toolpath;
using PlasmaNest.Project;

namespace PlasmaNest.Tests;

public sealed class ProjectTests
{
    [Fact]
    public void CommandHistory_UndoesAndRedoesPlacementEdits_AndDropsOldestPastCapacity()
    {
        var placement = new PartPlacement { X = 10, Y = 20 };
        // Holds at most two commands.
        var history = new CommandHistory(2);

        history.Execute(new MovePartCommand(placement, 5, -5));
        // Applies the after snapshot; undo restores the before snapshot, rotation 0 and no mirror.
        history.Execute(new PlacementTransformCommand(placement,
            new PlacementSnapshot(15, 15, 0, false, false), new PlacementSnapshot(15, 15, 90, true, false)));
        Assert.Equal((15.0, 15.0, 90.0, true), (placement.X, placement.Y, placement.Rotation, placement.MirroredX));

        Assert.True(history.Undo());
        Assert.Equal((0.0, false), (placement.Rotation, placement.MirroredX));
        Assert.True(history.Undo());
        Assert.Equal((10.0, 20.0), (placement.X, placement.Y));
        // Both commands undone, nothing is left.
        Assert.False(history.Undo());

        // Redo reapplies only the move, back to (15, 15).
        Assert.True(history.Redo());
        Assert.Equal((15.0, 15.0), (placement.X, placement.Y));

        // A new command clears redo; the third command pushes the first out of a capacity of 2.
        history.Execute(new MovePartCommand(placement, 1, 0));
        Assert.False(history.Redo());
        history.Execute(new MovePartCommand(placement, 1, 0));
        history.Execute(new MovePartCommand(placement, 1, 0));
        Assert.True(history.Undo());
        Assert.True(history.Undo());
        Assert.False(history.Undo());
        // X runs 15 → 16 → 17 → 18; the two kept moves undo to 16, and the first +1 can no longer
        // be undone.
        Assert.Equal(16.0, placement.X);
    }

    [Fact]
    public async Task Serializer_RoundTripsGeometryAndEverySegmentType()
    {
        using var dir = new TempDir();
        var geometry = new GeometryDocument { SourceEntities = { new LineEntity("CUT", new(0, 0), new(10, 0)), new PolylineEntity("CUT", [new(0, 0), new(5, 5)], true) } };
        geometry.Contours.Add(new Contour { Points = [new(0, 0), new(10, 0), new(10, 10)], Kind = ContourKind.Outer });
        // One segment of each type, with a rapid both with and without Z; Assert.Equal below
        // compares the lists element by element.
        var segments = new List<ToolpathSegment>
        {
            new RapidMoveSegment(1, 2, 10), new RapidMoveSegment(1, 2), new LinearMoveSegment(3, 4, 1800, 1.5),
            new ArcMoveSegment(5, 6, 1, -1, true, 900), new PierceSegment(1, 2, 0.8), new TorchOnSegment(), new TorchOffSegment(),
            new ZMoveSegment(3.5, 500, Rapid: true), new ThcOnSegment(), new ThcOffSegment(), new CommentSegment("hi"),
            new LeadInSegment(7, 8, 1800), new LeadOutSegment(9, 10, 1800)
        };
        var project = new ProjectDocument { Name = "p", Parts = { new PartDefinition { GeometryDocumentId = geometry.Id } } };
        project.CachedToolpath = new ToolpathDocument { Operations = { new ToolpathOperation { PiercePoint = new(1, 2), Segments = segments } } };
        var path = Path.Combine(dir.Path, "p.pnest");

        var serializer = new ProjectSerializer();
        // Geometries are saved beside the project and come back from LoadAsync as the second item
        // of a pair.
        await serializer.SaveAsync(project, path, new Dictionary<Guid, GeometryDocument> { [geometry.Id] = geometry });
        var (loaded, geometries) = await serializer.LoadAsync(path);

        Assert.Equal(segments, loaded.CachedToolpath!.Operations[0].Segments);
        Assert.Equal(new Point2D(1, 2), loaded.CachedToolpath.Operations[0].PiercePoint);
        var loadedGeometry = geometries[geometry.Id];
        Assert.Equal(ContourKind.Outer, loadedGeometry.Contours[0].Kind);
        Assert.IsType<LineEntity>(loadedGeometry.SourceEntities[0]);
        // Source entities keep their concrete types, points and closed flag.
        var polyline = Assert.IsType<PolylineEntity>(loadedGeometry.SourceEntities[1]);
        Assert.Equal([new(0, 0), new(5, 5)], polyline.Points);
        Assert.True(polyline.IsClosed);
    }
}
