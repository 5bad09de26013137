using System.Text.Json;

namespace PlasmaNest.Core.Geometry;

/// <summary>A closed cutting path with classification and orientation metadata.</summary>
public sealed class Contour
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public List<Point2D> Points { get; set; } = new();
    public ContourKind Kind { get; set; }
    /// <summary>
    /// Stays Unknown until something classifies the orientation.
    /// </summary>
    public WindingDirection Winding { get; set; } = WindingDirection.Unknown;
    public Guid? PartInstanceId { get; set; }

    /// <summary>
    /// Hole diameter of the contour; <c>null</c> when not set.
    /// </summary>
    public double? HoleDiameter { get; set; }

    /// <summary>True when the contour forms a closed loop suitable for cutting.</summary>
    public bool IsClosed => Kind != ContourKind.Open && Points.Count > 2;

    public BoundingBox GetBounds()
    {
        // Starting from Empty means a contour with no points returns BoundingBox.Empty unchanged
        // rather than a box at any point.
        var box = BoundingBox.Empty;
        foreach (var p in Points) box = box.Expand(p);
        return box;
    }
}
