/*
 * Reads the file at a path into an ImportResult, either directly or as a cancellable task; options
 * may be null.
 */
namespace PlasmaNest.Core.Interfaces;

public interface IDxfImporter
{
    ImportResult Import(string path, ImportOptions? options = null);
    Task<ImportResult> ImportAsync(string path, ImportOptions? options = null, CancellationToken cancellationToken = default);
}
