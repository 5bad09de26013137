/*
 * Cut direction around a contour, either fixed or chosen automatically.
 */
namespace PlasmaNest.Core.Toolpath;

public enum CutDirection
{
    Clockwise,
    CounterClockwise,
    Automatic
}
