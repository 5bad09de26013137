/*
 * One cut operation: Guids tying it to a part instance and a contour, a start point index, a
 * pierce order and point, and an ordered segment list.
 */
using PlasmaNest.Core.Geometry;

namespace PlasmaNest.Core.Toolpath;

public sealed class ToolpathOperation
{
    public Guid Id { get; init; } = Guid.NewGuid();
    
    public string Name { get; set; } = string.Empty;
    
    public Guid PartInstanceId { get; set; }
    
    public Guid ContourId { get; set; }
    
    public int StartPointIndex { get; set; }
    
    public int PierceSequence { get; set; }
    
    /// <summary>
    /// Nullable, so an operation can have no pierce point.
    /// </summary>
    public Point2D? PiercePoint { get; set; }
    
    public List<ToolpathSegment> Segments { get; set; } = [];
}
