/*
 * Whether the cut path follows the contour or is offset inside or outside it.
 */
namespace PlasmaNest.Core.Toolpath;

public enum ContourMethod
{
    NoOffset,
    OffsetInside,
    OffsetOutside
}
