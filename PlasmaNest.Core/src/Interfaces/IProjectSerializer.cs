/*
 * Persists projects together with their geometry documents keyed by Guid: SaveAsync writes both,
 * and LoadAsync returns them as a pair. SaveRecoveryAsync takes only the project and a path.
 * CreateBackupAsync takes a maxBackups count that is three by default.
 */
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Project;

namespace PlasmaNest.Core.Interfaces;

public interface IProjectSerializer
{
    Task SaveAsync(
        ProjectDocument project,
        string filePath,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries,
        CancellationToken cancellationToken = default);

    Task<(ProjectDocument Project, Dictionary<Guid, GeometryDocument> Geometries)> LoadAsync(
        string filePath,
        CancellationToken cancellationToken = default);

    Task SaveRecoveryAsync(
        ProjectDocument project,
        string recoveryPath,
        CancellationToken cancellationToken = default);

    Task CreateBackupAsync(string projectFilePath, int maxBackups = 3);
}
