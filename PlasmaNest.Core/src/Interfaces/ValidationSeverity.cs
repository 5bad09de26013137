/*
 * Severity of a validation finding: information, warning or error.
 */
namespace PlasmaNest.Core.Interfaces;

public enum ValidationSeverity
{
    Info,
    Warning,
    Error
}
