/*
 * Finds and loads post-processor definitions: lists installed ones, loads or validates a file,
 * imports a source into an optional target directory, and scans directories.
 */
using PlasmaNest.Core.PostProcessor;

namespace PlasmaNest.Core.Interfaces;

public interface IPostProcessorManager
{
    IReadOnlyList<PostProcessorInfo> GetInstalled();
    PostProcessorDefinition LoadFromFile(string filePath);
    PostProcessorValidationResult ValidateFile(string filePath);
    PostProcessorDefinition Import(string sourcePath, string? targetDirectory = null);
    void ScanDirectory(string directory);
}
