/*
 * Combines a machine, a tool and a toolpath preset into a TechnologyProfile. ApplyProfile returns
 * an operation with that profile applied and respects overrides by default.
 */
using PlasmaNest.Core.Technology;

namespace PlasmaNest.Core.Interfaces;

public interface ITechnologyResolver
{
    TechnologyProfile Resolve(
        MachineDefinition machine,
        ToolDefinition tool,
        ToolpathPreset toolpath);

    PlasmaOperation ApplyProfile(
        PlasmaOperation operation,
        TechnologyProfile profile,
        bool respectOverrides = true);
}
