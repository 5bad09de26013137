/*
 * Outcome of checking a placement: valid, colliding, or outside the sheet.
 */
namespace PlasmaNest.Core.Nesting;

public enum PlacementStatus
{
    Valid,
    Collision,
    OutsideSheet
}
