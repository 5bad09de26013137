/*
 * Kinds of toolpath step, from moves and pierces to torch and torch-height-control switching, plus
 * comments.
 */
namespace PlasmaNest.Core.Toolpath;

public enum ToolpathSegmentType
{
    RapidMove,
    LinearMove,
    ArcMove,
    Pierce,
    TorchOn,
    TorchOff,
    ZMove,
    ThcOn,
    ThcOff,
    Comment,
    LeadIn,
    LeadOut
}
