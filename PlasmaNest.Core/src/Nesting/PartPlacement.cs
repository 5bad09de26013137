/*
 * Position of one part instance on the sheet: X/Y offset, rotation, mirroring on each axis, a lock
 * flag and an instance index, linked to its part definition by id.
 */
namespace PlasmaNest.Core.Nesting;

public sealed class PartPlacement
{
    /// <summary>
    /// Each new placement gets a fresh id unless a caller assigns one.
    /// </summary>
    public Guid PartInstanceId { get; set; } = Guid.NewGuid();
    public Guid PartDefinitionId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Rotation { get; set; }
    public bool MirroredX { get; set; }
    public bool MirroredY { get; set; }
    public bool IsLocked { get; set; }
    public int InstanceIndex { get; set; }
}
