namespace PlasmaNest.Core.Nesting;

/// <summary>
/// Sheet size and margins in millimetres; the default size matches the default machine travel.
/// </summary>
public sealed class SheetDefinition
{
    public double Width { get; set; } = 1500;
    public double Height { get; set; } = 3000;
    public double LeftMargin { get; set; }
    public double RightMargin { get; set; }
    public double TopMargin { get; set; }
    public double BottomMargin { get; set; }

    /// <summary>
    /// The size left for parts once the margins are taken off.
    /// </summary>
    public double UsableWidth => Width - LeftMargin - RightMargin;
    public double UsableHeight => Height - TopMargin - BottomMargin;
}
