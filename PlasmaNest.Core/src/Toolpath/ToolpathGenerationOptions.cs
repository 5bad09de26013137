/*
 * Gathers the settings for toolpath generation: speeds, heights, pierce delay, lead-in and
 * lead-out shape, cut direction, THC, small holes, cut order, corner slowdown and safe Z. Each is
 * a settable property with a default, and nothing here checks ranges or how settings relate.
 */
namespace PlasmaNest.Core.Toolpath;

public sealed class ToolpathGenerationOptions
{
    public double KerfWidth { get; set; } = 1.2;
    
    public double CutSpeed { get; set; } = 1800.0;
    
    public double PierceSpeed { get; set; } = 500.0;
    
    /// <summary>
    /// RapidSpeed at 6000 has no counterpart in ToolDefinition, which carries only cut and pierce
    /// feeds.
    /// </summary>
    public double RapidSpeed { get; set; } = 6_000.0;
    
    public double PierceHeight { get; set; } = 3.5;
    
    public double CutHeight { get; set; } = 1.5;
    
    public double PierceDelay { get; set; } = 0.8;
    
    /// <summary>
    /// Lead-in and lead-out both default to LeadType.Line; the lead-in is 10.0 long and the
    /// lead-out 5.0.
    /// </summary>
    public LeadType LeadInType { get; set; } = LeadType.Line;
    
    public double LeadInLength { get; set; } = 10.0;
    
    public double LeadInAngle { get; set; } = 45.0;
    
    public double LeadInRadius { get; set; } = 5.0;
    
    public LeadType LeadOutType { get; set; } = LeadType.Line;
    
    public double LeadOutLength { get; set; } = 5.0;
    
    public double LeadOutRadius { get; set; } = 5.0;
    
    /// <summary>
    /// ContourMethod has no initializer, so it starts at the enum's zero value; CutOrder does the
    /// same.
    /// </summary>
    public ContourMethod ContourMethod { get; set; }
    
    /// <summary>
    /// Defaults to 0.0, while LeadInAngle starts at 45.0.
    /// </summary>
    public double LeadOutAngle { get; set; }
    
    public CutDirection Direction { get; set; } = CutDirection.Automatic;
    
    /// <summary>
    /// Kept as a flag separate from Direction, which defaults to CutDirection.Automatic.
    /// </summary>
    public bool ReverseCutDirection { get; set; }
    
    public bool OffsetOpenPaths { get; set; }
    
    public bool ThcEnabled { get; set; } = true;
    
    public double ThcDelay { get; set; } = 0.5;
    
    public double SmallHoleThreshold { get; set; } = 10.0;
    
    public double SmallHoleFeed { get; set; } = 800.0;
    
    public bool DisableThcForSmallHoles { get; set; } = true;
    
    /// <summary>
    /// Defaults to 0.0.
    /// </summary>
    public double MaxChainLength { get; set; }
    
    public CutOrderMode CutOrder { get; set; }
    
    public bool PreferHolesFirst { get; set; }
    
    public bool CornerSlowdownEnabled { get; set; } = true;
    
    public double CornerAngleThreshold { get; set; } = 120.0;
    
    public double CornerFeedFactor { get; set; } = 0.5;
    
    public double MinCornerFeed { get; set; } = 400.0;
    
    public double SafeZ { get; set; } = 10.0;
}
