/*
 * Saves a project as a zip archive holding project.json, one parts/{id}.json per geometry with a
 * copy of its source file beside it, and an optional post-processor snapshot. Saving writes to a
 * temporary file and moves it over the target only when complete. Loading reads project.json back
 * and collects every JSON entry under parts/ as a geometry keyed by Guid. Recovery files are plain
 * JSON of the project alone, and backups are timestamped copies in a .backup folder trimmed to the
 * newest few.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Linq;
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Project;
using PlasmaNest.Core.PostProcessor;

namespace PlasmaNest.Project;

public sealed class ProjectSerializer : IProjectSerializer
{
    /// <summary>
    /// Names are written in camelCase but matched case-insensitively on read, so files with other
    /// casing still load.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public async Task SaveAsync(
        ProjectDocument project,
        string filePath,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries,
        CancellationToken cancellationToken = default)
    {
        // The timestamp is set on the caller's document before writing and stays set even if the
        // save fails.
        project.ModifiedAt = DateTime.UtcNow;

        string tempPath = filePath + ".tmp";
        if (File.Exists(tempPath))
            File.Delete(tempPath);

        try
        {
            await WriteArchiveAsync(tempPath, project, geometries, filePath, cancellationToken);
            // The archive stream is closed inside WriteArchiveAsync before this move, so the
            // target is replaced only by a complete archive; a failed write leaves the existing
            // file untouched.
            File.Move(tempPath, filePath, overwrite: true);
        }
        catch
        {
            // A failed write removes the partial temp file and rethrows the original exception.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
            throw;
        }
    }

    private async Task WriteArchiveAsync(
        string archivePath,
        ProjectDocument project,
        IReadOnlyDictionary<Guid, GeometryDocument> geometries,
        string projectFilePath,
        CancellationToken cancellationToken)
    {
        await using var stream = File.Create(archivePath);
        // Declared after the stream, the archive is disposed first, which writes the zip directory
        // before the file stream closes.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);

        await WriteJsonEntry(archive, "project.json", project, cancellationToken);

        // First pass writes the geometries that parts reference, in part order; a part with an
        // empty id or an id missing from the map is skipped.
        foreach (var part in project.Parts)
        {
            if (part.GeometryDocumentId != Guid.Empty &&
                geometries.TryGetValue(part.GeometryDocumentId, out var referenced))
            {
                await WriteGeometryEntry(archive, part.GeometryDocumentId, referenced, projectFilePath, cancellationToken);
            }
        }

        // Second pass writes the geometries that no part references, so every map entry ends up in
        // the archive.
        foreach (var (id, document) in geometries)
        {
            if (project.Parts.Any(p => p.GeometryDocumentId == id))
                continue;

            await WriteGeometryEntry(archive, id, document, projectFilePath, cancellationToken);
        }

        if (project.PostProcessorSnapshot is not null)
        {
            await WriteJsonEntry(archive, "postprocessor/snapshot.json", project.PostProcessorSnapshot, cancellationToken);
        }
    }

    public async Task<(ProjectDocument Project, Dictionary<Guid, GeometryDocument> Geometries)> LoadAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(filePath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

        // A missing project.json, or one holding JSON null, yields an empty project instead of an
        // error.
        var project = await ReadJsonEntry<ProjectDocument>(archive, "project.json", cancellationToken)
                      ?? new ProjectDocument();

        var geometries = new Dictionary<Guid, GeometryDocument>();

        foreach (var entry in archive.Entries)
        {
            // Backslashes are normalised so entries written with Windows separators still match;
            // copied source files under parts/ keep their own extension and are not read as
            // geometries unless that extension is .json.
            if (entry.FullName.Replace('\\', '/').StartsWith("parts/", StringComparison.OrdinalIgnoreCase)
                && entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                var geometry = await ReadJsonEntry<GeometryDocument>(archive, entry.FullName, cancellationToken);
                if (geometry is not null)
                {
                    var geometryId = geometry.Id;
                    // A Guid in the entry name wins over the Id in the JSON, and a later entry
                    // with the same id replaces an earlier one.
                    if (Guid.TryParse(Path.GetFileNameWithoutExtension(entry.Name), out var parsedId))
                        geometryId = parsedId;

                    geometry.Id = geometryId;
                    geometries[geometryId] = geometry;
                }
            }
        }

        return (project, geometries);
    }

    public async Task SaveRecoveryAsync(ProjectDocument project, string recoveryPath, CancellationToken cancellationToken = default)
    {
        // No zip, temp file or geometries are involved here; an existing file at the path is
        // overwritten.
        await WriteJsonFile(recoveryPath, project, cancellationToken);
    }

    public async Task CreateBackupAsync(string projectFilePath, int maxBackups = 3)
    {
        // A project not yet on disk has nothing to back up.
        if (!File.Exists(projectFilePath))
            return;

        var directory = Path.GetDirectoryName(projectFilePath)!;
        var baseName = Path.GetFileNameWithoutExtension(projectFilePath);
        var backupDir = Path.Combine(directory, ".backup");
        Directory.CreateDirectory(backupDir);

        // The timestamp format sorts as text in time order, which the descending name sort below
        // relies on to keep the newest maxBackups files; it carries milliseconds, and a backup
        // made within the same millisecond replaces the earlier one.
        var backupName = $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.pnest";
        var backupPath = Path.Combine(backupDir, backupName);
        File.Copy(projectFilePath, backupPath, overwrite: true);

        // Only names whose rest is a timestamp count, so the backups of a project named, say,
        // "{baseName}_2" in the same folder are left alone.
        var existingBackups = Directory.GetFiles(backupDir, $"{baseName}_*.pnest")
            .Where(f => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f)[(baseName.Length + 1)..],
                "yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .OrderByDescending(f => f)
            .ToList();

        // The list is sorted newest first, so skipping maxBackups keeps the newest ones: with 5
        // backups and the default 3, the two oldest go; 0 or less deletes them all, including the
        // copy just made.
        foreach (var old in existingBackups.Skip(maxBackups))
            File.Delete(old);
    }

    /// <summary>
    /// Sets the geometry's Id to its map key, so the stored JSON matches its entry name, and adds
    /// the source file beside it unless the file is unset, missing, or the project file itself,
    /// compared by full path ignoring case.
    /// </summary>
    private async Task WriteGeometryEntry(
        ZipArchive archive,
        Guid id,
        GeometryDocument geometry,
        string projectFilePath,
        CancellationToken cancellationToken)
    {
        geometry.Id = id;
        await WriteJsonEntry(archive, $"parts/{id}.json", geometry, cancellationToken);

        if (string.IsNullOrEmpty(geometry.SourceFile) || !File.Exists(geometry.SourceFile))
            return;

        var sourcePath = Path.GetFullPath(geometry.SourceFile);
        var projectPath = Path.GetFullPath(projectFilePath);
        if (string.Equals(sourcePath, projectPath, StringComparison.OrdinalIgnoreCase))
            return;

        var sourceEntry = archive.CreateEntry($"parts/{id}{Path.GetExtension(geometry.SourceFile)}");
        await using var entryStream = sourceEntry.Open();
        await using var sourceStream = File.OpenRead(sourcePath);
        await sourceStream.CopyToAsync(entryStream, cancellationToken);
    }

    /// <summary>
    /// The entry stream is closed when this method returns, before the caller opens the next entry
    /// in the archive.
    /// </summary>
    private async Task WriteJsonEntry<T>(ZipArchive archive, string name, T data, CancellationToken ct)
    {
        var entry = archive.CreateEntry(name);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, data, _jsonOptions, ct);
    }

    /// <summary>
    /// Returns default, null for reference types, when the entry does not exist.
    /// </summary>
    private async Task<T?> ReadJsonEntry<T>(ZipArchive archive, string name, CancellationToken ct)
    {
        var entry = archive.GetEntry(name);
        if (entry is null) return default;
        await using var stream = entry.Open();
        return await JsonSerializer.DeserializeAsync<T>(stream, _jsonOptions, ct);
    }

    private async Task WriteJsonFile<T>(string path, T data, CancellationToken ct)
    {
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, data, _jsonOptions, ct);
    }
}
