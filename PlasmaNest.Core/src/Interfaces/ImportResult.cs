using PlasmaNest.Core.Geometry;

namespace PlasmaNest.Core.Interfaces;

/// <summary>
/// Document is set on success; ErrorMessage says why an import failed.
/// </summary>
public sealed class ImportResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public GeometryDocument? Document { get; init; }
}
