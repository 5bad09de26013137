/*
 * Post-processor check outcome: a validity flag plus issues, each with an optional line number,
 * message and error flag.
 */
namespace PlasmaNest.Core.PostProcessor;

public sealed class PostProcessorValidationResult
{
    public bool IsValid { get; init; }
    public List<PostProcessorValidationIssue> Issues { get; init; } = [];
}

public sealed record PostProcessorValidationIssue(int? LineNumber, string Message, bool IsError);
