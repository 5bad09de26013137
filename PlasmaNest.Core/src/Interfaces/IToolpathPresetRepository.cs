/*
 * Async store of toolpath presets keyed by Guid: list all, fetch one (the result may be null),
 * save and delete, each with an optional cancellation token.
 */
using PlasmaNest.Core.Technology;

namespace PlasmaNest.Core.Interfaces;

public interface IToolpathPresetRepository
{
    Task<IReadOnlyList<ToolpathPreset>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<ToolpathPreset?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveAsync(ToolpathPreset preset, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
