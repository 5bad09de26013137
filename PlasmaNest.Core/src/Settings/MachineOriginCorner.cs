/*
 * Which of the four sheet corners serves as the machine origin.
 */
namespace PlasmaNest.Core.Settings;

public enum MachineOriginCorner
{
    BottomLeft,
    BottomRight,
    TopLeft,
    TopRight
}
