/*
 * Persists machine definitions through the JSON file base class, one file per machine Id. Listing
 * scans the whole directory, while a lookup by id opens just that machine's file.
 */
using System.Text.Json;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Technology;

namespace PlasmaNest.Technology;

public sealed class MachineRepository : JsonFileRepository<MachineDefinition>, IMachineRepository
{
    public MachineRepository(string directory) : base(directory) { }

    public async Task<IReadOnlyList<MachineDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await LoadAllAsync(m => m.Id, cancellationToken);
    }

    public async Task<MachineDefinition?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var path = GetFilePath(id);
        // An unknown id returns null instead of throwing, and unlike a load or save this path does
        // not create the directory.
        if (!File.Exists(path)) return null;

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<MachineDefinition>(stream, _jsonOptions, cancellationToken);
    }

    public Task SaveAsync(MachineDefinition machine, CancellationToken cancellationToken = default)
    {
        // The file name comes from machine.Id, so a second save with the same Id overwrites the
        // first.
        return SaveItemAsync(machine, machine.Id, cancellationToken);
    }

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var path = GetFilePath(id);
        // Deleting an id with no file does nothing; the work runs synchronously and an already
        // completed task is returned.
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }
}
