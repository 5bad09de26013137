/*
 * Groups toolpath operations under one Id; the list starts empty, not null.
 */
namespace PlasmaNest.Core.Toolpath;

public sealed class ToolpathDocument
{
    public Guid Id { get; set; } = Guid.NewGuid();
    
    public List<ToolpathOperation> Operations { get; set; } = [];
}
