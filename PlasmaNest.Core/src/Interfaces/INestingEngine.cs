/*
 * Automatic nesting runs through NestAsync with optional progress and cancellation.
 * ValidatePlacement grades one placement and CheckCollisions a whole list, both against the
 * request and geometries keyed by Guid.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Nesting;

namespace PlasmaNest.Core.Interfaces;

public interface INestingEngine
{
    Task<NestResult> NestAsync(
        NestRequest request,
        IProgress<NestProgress>? progress = null,
        CancellationToken cancellationToken = default);

    PlacementStatus ValidatePlacement(
        PartPlacement placement,
        NestRequest request,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries);

    bool CheckCollisions(
        IReadOnlyList<PartPlacement> placements,
        NestRequest request,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries);
}
