/*
 * How contours are ordered for cutting: by contour type, by part, or for shortest travel.
 */
namespace PlasmaNest.Core.Toolpath;

public enum CutOrderMode
{
    ByContourType,
    ByPart,
    ShortestTravel
}
