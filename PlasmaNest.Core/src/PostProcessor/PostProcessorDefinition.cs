namespace PlasmaNest.Core.PostProcessor;

/// <summary>
/// A parsed .post file: header values, variable defaults and G-code blocks keyed by upper-case
/// name.
/// </summary>
public sealed class PostProcessorDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Units { get; set; } = "mm";
    public int DecimalPrecision { get; set; } = 3;
    public string FileExtension { get; set; } = ".tap";
    public Dictionary<string, string> Variables { get; set; } = new();
    public Dictionary<string, string> Blocks { get; set; } = new();
}
