using PlasmaNest.Core.Nesting;

namespace PlasmaNest.Core.Geometry;

/// <summary>Represents a known free region (cavity) inside a sheet.</summary>
public record CavityRegion(
    Contour Boundary,
    IReadOnlyList<(GeometryDocument Document, PartPlacement Placement)> Obstacles,
    double EstimatedFreeArea,
    BoundingBox HostBounds);
