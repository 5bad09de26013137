// Stand-in for ACadSharp's document model: the entities and block definitions read from a DXF file.
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp;

public sealed class CadDocument
{
    public List<Entity> Entities { get; } = [];
    public Dictionary<string, BlockRecord> Blocks { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A named block: its base point and the entities it holds.
/// </summary>
public sealed class BlockRecord
{
    public string Name { get; set; } = string.Empty;
    public XYZ BasePoint { get; set; }
    public List<Entity> Entities { get; } = [];
}

public sealed class Layer
{
    public Layer(string name) => Name = name;

    public string Name { get; }
}
