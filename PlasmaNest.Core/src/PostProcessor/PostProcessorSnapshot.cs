namespace PlasmaNest.Core.PostProcessor;

/// <summary>
/// The chosen .post file's text kept with a project, so the definition can be parsed again when
/// the file is gone.
/// </summary>
public sealed class PostProcessorSnapshot
{
    public string Name { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
