/*
 * Ranks a geometry issue as informational, a warning or an error.
 */
namespace PlasmaNest.Core.Geometry;

public enum IssueSeverity
{
    Info,
    Warning,
    Error
}
