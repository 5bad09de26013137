/*
 * Async store of machine definitions keyed by Guid: list all, fetch one (the result may be null),
 * save and delete, each with an optional cancellation token.
 */
using PlasmaNest.Core.Technology;

namespace PlasmaNest.Core.Interfaces;

public interface IMachineRepository
{
    Task<IReadOnlyList<MachineDefinition>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<MachineDefinition?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveAsync(MachineDefinition machine, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
