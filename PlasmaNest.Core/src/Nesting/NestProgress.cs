/*
 * Immutable progress report for a nesting run, holding a percentage and status text.
 */
namespace PlasmaNest.Core.Nesting;

public sealed class NestProgress
{
    public double PercentComplete { get; init; }
    public string Status { get; init; } = string.Empty;
}
