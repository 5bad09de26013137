namespace PlasmaNest.Core.PostProcessor;

/// <summary>
/// A registered post-processor file; IsValid records the validation at registration.
/// </summary>
public sealed class PostProcessorInfo
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Author { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    public bool IsValid { get; init; }
}
