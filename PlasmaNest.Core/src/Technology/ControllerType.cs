/*
 * CNC controller family being targeted, with Custom for any other.
 */
namespace PlasmaNest.Core.Technology;

public enum ControllerType
{
    Mach3,
    LinuxCnc,
    Grbl,
    Custom
}
