/*
 * A post-processor reports its name, version, description and file extension, checks itself with
 * Validate, and turns a toolpath plus a definition and context into a GCodeDocument.
 */
using PlasmaNest.Core.PostProcessor;
using PlasmaNest.Core.Toolpath;

namespace PlasmaNest.Core.Interfaces;

public interface IPostProcessor
{
    string Name { get; }
    string Version { get; }
    string Description { get; }
    string FileExtension { get; }
    PostProcessorValidationResult Validate();
    GCodeDocument Generate(
        ToolpathDocument toolpath,
        PostProcessorDefinition definition,
        GCodeGenerationContext context);
}
