/*
 * Generated program made of G-code lines, with an output extension defaulting to ".tap", a
 * validity flag that starts true, and messages.
 */
namespace PlasmaNest.Core.PostProcessor;

public sealed class GCodeDocument
{
    public List<GCodeLine> Lines { get; } = [];
    public string FileExtension { get; set; } = ".tap";
    public bool IsValid { get; set; } = true;
    public List<string> ValidationMessages { get; } = [];
}
