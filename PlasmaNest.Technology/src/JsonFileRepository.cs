/*
 * Keeps each entity as its own indented, camel-case JSON file named "<guid>.json" inside one
 * directory. Subclasses pass the entity's Guid to SaveItemAsync to write it and call LoadAllAsync
 * to read back every file, and they reuse _jsonOptions when reading a single file themselves.
 * Loads and saves create the directory first when it is missing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PlasmaNest.Technology;

public abstract class JsonFileRepository<T> where T : class
{
    protected readonly string _directory;
    /// <summary>
    /// Enums are written as camel-case strings, but plain integer values are still accepted when
    /// reading.
    /// </summary>
    protected readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    protected JsonFileRepository(string directory)
    {
        _directory = directory;
    }

    protected string GetFilePath(Guid id) => Path.Combine(_directory, $"{id}.json");

    protected async Task<List<T>> LoadAllAsync(Func<T, Guid> idSelector, CancellationToken ct)
    {
        Directory.CreateDirectory(_directory);
        var items = new List<T>();
        // Results come back in whatever order Directory.GetFiles yields, with no sorting; a file
        // whose JSON is the literal null is skipped rather than added.
        foreach (var file in Directory.GetFiles(_directory, "*.json"))
        {
            await using var stream = File.OpenRead(file);
            var item = await JsonSerializer.DeserializeAsync<T>(stream, _jsonOptions, ct);
            if (item is not null)
                items.Add(item);
        }
        return items;
    }

    protected async Task SaveItemAsync(T item, Guid id, CancellationToken ct)
    {
        Directory.CreateDirectory(_directory);
        var path = GetFilePath(id);
        // File.Create truncates an existing file, so saving an item with the same Guid replaces
        // its earlier contents.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, item, _jsonOptions, ct);
    }
}
