namespace PlasmaNest.Core.Nesting;

/// <summary>
/// A part to nest: its drawing, how many copies, and which rotations it allows.
/// </summary>
public sealed class PartDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public Guid GeometryDocumentId { get; set; }
    public int Quantity { get; set; } = 1;
    public RotationMode AllowedRotation { get; set; } = RotationMode.Fixed90Steps;
}
