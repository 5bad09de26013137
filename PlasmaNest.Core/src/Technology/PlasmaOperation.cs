/*
 * One cutting operation: a type, tool and machine ids, generation parameters, override flags keyed
 * by string, and a cut order given as a list of Guids.
 */
using PlasmaNest.Core.Toolpath;

namespace PlasmaNest.Core.Technology;

public sealed class PlasmaOperation
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "Plasma Cut";
    public OperationType Type { get; set; }
    public Guid ToolId { get; set; }
    public Guid MachineId { get; set; }
    public ToolpathGenerationOptions Parameters { get; set; } = new();
    public Dictionary<string, bool> OverrideFlags { get; set; } = new();
    /// <summary>
    /// Defaults to empty.
    /// </summary>
    public List<Guid> CutOrder { get; set; } = [];
}
