/*
 * Per-file state kept apart from the document (path, dirty flag, last save time), plus autosave
 * settings, enabled at five-minute intervals by default.
 */
namespace PlasmaNest.Core.Project;

public sealed class AutoSaveSettings
{
    public bool Enabled { get; set; } = true;
    public int IntervalMinutes { get; set; } = 5;
}

public sealed class ProjectMetadata
{
    public string FilePath { get; set; } = string.Empty;
    public bool IsDirty { get; set; }
    public DateTime? LastSaved { get; set; }
}
