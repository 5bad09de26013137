namespace PlasmaNest.Core.Geometry;

/// <summary>Container for imported drawing data used by the nesting engine.</summary>
public sealed class GeometryDocument
{
    /// <summary>
    /// Each new document gets a fresh Id, and deserialization overwrites it only when the payload
    /// carries one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string SourceFile { get; set; } = string.Empty;

    /// <summary>Raw source entities before contour extraction.</summary>
    public List<GeometryEntity> SourceEntities { get; set; } = new();

    /// <summary>Closed cutting paths extracted from the source entities.</summary>
    public List<Contour> Contours { get; set; } = new();

    /// <summary>
    /// Defaults to 0.1 unless set.
    /// </summary>
    public double ApproximationTolerance { get; set; } = 0.1;
}
