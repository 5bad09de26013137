/*
 * Shape of a lead-in or lead-out, with None meaning no lead.
 */
namespace PlasmaNest.Core.Toolpath;

public enum LeadType
{
    None,
    Line,
    Arc,
    Tangent,
    Perpendicular
}
