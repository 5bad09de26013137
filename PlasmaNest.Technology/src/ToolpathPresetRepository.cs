/*
 * Stores toolpath presets, one JSON file per preset Id, through the shared file base class.
 * Listing deserializes every file in the directory, while a lookup by id goes straight to that
 * preset's file.
 */
using System.Text.Json;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Technology;

namespace PlasmaNest.Technology;

public sealed class ToolpathPresetRepository : JsonFileRepository<ToolpathPreset>, IToolpathPresetRepository
{
    public ToolpathPresetRepository(string directory) : base(directory) { }

    public async Task<IReadOnlyList<ToolpathPreset>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await LoadAllAsync(t => t.Id, cancellationToken);
    }

    public async Task<ToolpathPreset?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var path = GetFilePath(id);
        // An id with no file gives null; this lookup does not create the directory, unlike loading
        // all presets or saving one.
        if (!File.Exists(path)) return null;

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<ToolpathPreset>(stream, _jsonOptions, cancellationToken);
    }

    public Task SaveAsync(ToolpathPreset preset, CancellationToken cancellationToken = default)
    {
        // preset.Id sets the file name, so saving a preset that already exists overwrites its
        // file.
        return SaveItemAsync(preset, preset.Id, cancellationToken);
    }

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var path = GetFilePath(id);
        // Deleting an absent preset does nothing, and the method returns an already completed
        // task.
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }
}
