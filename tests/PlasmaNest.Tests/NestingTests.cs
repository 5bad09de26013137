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
        Assert.Equal(30, _manual.RotatePart(placement, 90).Rotation);
        Assert.Equal(270, _manual.SetRotation(placement, -90).Rotation);
        _manual.MirrorPart(placement, mirrorX: true, mirrorY: true);
        _manual.MirrorPart(placement, mirrorX: true, mirrorY: false);
        Assert.Equal((false, true), (placement.MirroredX, placement.MirroredY));

        _manual.SnapToGrid(placement, 5);
        Assert.Equal((10.0, 15.0), (placement.X, placement.Y));
        _manual.SnapToGrid(placement, 0);
        Assert.Equal(10.0, placement.X);

        var copies = _manual.CreateRectangularArray(placement, 2, 3, 100, 50);
        Assert.Equal(5, copies.Count);
        var rowOneColZero = Assert.Single(copies, c => c.InstanceIndex == 3);
        Assert.Equal((10.0, 65.0, 270.0, true), (rowOneColZero.X, rowOneColZero.Y, rowOneColZero.Rotation, rowOneColZero.MirroredY));
        Assert.All(copies, c => Assert.NotEqual(placement.PartInstanceId, c.PartInstanceId));
        Assert.Empty(_manual.CreateRectangularArray(placement, 0, 1, 10, 10));
    }
}
