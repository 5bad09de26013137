/*
 * Keeps an in-memory list of post-processor files found by scanning a folder or by importing
 * single files. Both paths load a file with the parser and then register it, recording its
 * metadata and whether it passed validation. Entries carry only descriptive data, not the parsed
 * definition.
 */
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.PostProcessor;

namespace PlasmaNest.PostProcessor;

/// <summary>
/// Manages installed declarative post-processors.
/// </summary>
public sealed class PostProcessorManager : IPostProcessorManager
{
    private readonly PostProcessorParser _parser = new();
    /// <summary>
    /// Filled only by Register; nothing removes duplicates, so importing the same file twice lists
    /// it twice.
    /// </summary>
    private readonly List<PostProcessorInfo> _installed = new();

    /// <summary>
    /// A read-only wrapper over the live list, so later scans and imports show through it.
    /// </summary>
    public IReadOnlyList<PostProcessorInfo> GetInstalled() => _installed.AsReadOnly();

    /// <summary>
    /// Returns null only when the file is missing. Any existing file parses to a definition, with
    /// defaults for whatever it lacks.
    /// </summary>
    public PostProcessorDefinition? LoadFromFile(string filePath)
    {
        if (!File.Exists(filePath))
            return null;
        var content = File.ReadAllText(filePath);
        return _parser.Parse(content);
    }

    public PostProcessorValidationResult ValidateFile(string filePath)
    {
        var def = LoadFromFile(filePath);
        if (def == null)
            return new PostProcessorValidationResult { IsValid = false, Issues = { new PostProcessorValidationIssue(null, "File not found or empty", true) } };
        return _parser.Validate(def);
    }

    public PostProcessorDefinition? Import(string sourcePath, string? targetDirectory = null)
    {
        var def = LoadFromFile(sourcePath);
        if (def == null)
            return null;

        // With no target directory the file stays in its own folder and is only registered.
        targetDirectory ??= Path.GetDirectoryName(sourcePath) ?? ".";
        Directory.CreateDirectory(targetDirectory);
        var targetPath = Path.Combine(targetDirectory, Path.GetFileName(sourcePath));
        // Full paths are compared ordinally, so the copy is skipped only when both resolve to the
        // identical string. An existing target file is overwritten.
        if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.Ordinal))
            File.Copy(sourcePath, targetPath, overwrite: true);

        Register(def, sourcePath);
        return def;
    }

    public void ScanDirectory(string directory)
    {
        if (!Directory.Exists(directory))
            return;

        // The list is cleared only once the directory is known to exist. Only top-level *.post
        // files are read.
        _installed.Clear();
        foreach (var file in Directory.GetFiles(directory, "*.post"))
        {
            var def = LoadFromFile(file);
            if (def != null)
                Register(def, file);
        }
    }

    /// <summary>
    /// Each call mints a new Guid, so rescanning gives the same file a new id. Definitions that
    /// fail validation are still listed, with IsValid false.
    /// </summary>
    private void Register(PostProcessorDefinition def, string filePath)
    {
        var validation = _parser.Validate(def);
        _installed.Add(new PostProcessorInfo
        {
            Id = Guid.NewGuid(),
            Name = def.Name,
            Version = def.Version,
            Author = def.Author,
            Description = def.Description,
            FilePath = filePath,
            IsValid = validation.IsValid
        });
    }
}
