/*
 * Async store of tool definitions keyed by Guid: list all, fetch one (the result may be null),
 * save and delete, each with an optional cancellation token.
 */
using PlasmaNest.Core.Technology;

namespace PlasmaNest.Core.Interfaces;

public interface IToolRepository
{
    Task<IReadOnlyList<ToolDefinition>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<ToolDefinition?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveAsync(ToolDefinition tool, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
