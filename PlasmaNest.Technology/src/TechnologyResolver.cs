/*
 * Merges machine, tool and toolpath preset settings into one set of generation options, then
 * copies those options onto a plasma operation. Resolve picks cutting values from the tool before
 * the preset, rapid speed and safe height from the machine before the preset, and takes everything
 * else from the preset alone. ApplyProfile reads the profile's resolved options and writes them
 * onto the operation's parameters, leaving alone any key flagged as overridden, and then records
 * the tool and machine ids.
 */
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Technology;
using PlasmaNest.Core.Toolpath;

namespace PlasmaNest.Technology;

public sealed class TechnologyResolver : ITechnologyResolver
{
    /// <summary>
    /// A numeric value counts as set only when above zero; zero or negative falls through to the
    /// next source. For example, tool KerfWidth 0 with preset 1.5 gives 1.5, and both 0 gives 1.2;
    /// machine SafeZ 0 with preset SafeZ 0 gives 10.0. Fields without a hard fallback, such as
    /// CutSpeed, take the preset value even if it is zero, and ThcEnabled always comes from the
    /// tool.
    /// </summary>
    public TechnologyProfile Resolve(MachineDefinition machine, ToolDefinition tool, ToolpathPreset toolpath)
    {
        // When the preset carries no options, a default ToolpathGenerationOptions instance
        // supplies the preset-side values.
        var preset = toolpath.Options ?? new ToolpathGenerationOptions();

        var resolved = new ToolpathGenerationOptions
        {
            // Tool values win over preset; machine values win over preset
            KerfWidth = tool.KerfWidth > 0 ? tool.KerfWidth :
                        preset.KerfWidth > 0 ? preset.KerfWidth : 1.2,
            CutSpeed = tool.CutFeed > 0 ? tool.CutFeed : preset.CutSpeed,
            PierceSpeed = tool.PierceFeed > 0 ? tool.PierceFeed : preset.PierceSpeed,
            PierceHeight = tool.PierceHeight > 0 ? tool.PierceHeight : preset.PierceHeight,
            CutHeight = tool.CutHeight > 0 ? tool.CutHeight : preset.CutHeight,
            PierceDelay = tool.PierceDelay > 0 ? tool.PierceDelay : preset.PierceDelay,
            ThcEnabled = tool.ThcEnabled,
            RapidSpeed = machine.MaxRapid > 0 ? machine.MaxRapid : preset.RapidSpeed,
            SafeZ = machine.SafeZ > 0 ? machine.SafeZ :
                    preset.SafeZ > 0 ? preset.SafeZ : 10.0,

            // Preset-only settings
            ContourMethod = preset.ContourMethod,
            LeadInType = preset.LeadInType,
            LeadInLength = preset.LeadInLength,
            LeadInAngle = preset.LeadInAngle,
            LeadInRadius = preset.LeadInRadius,
            LeadOutType = preset.LeadOutType,
            LeadOutLength = preset.LeadOutLength,
            LeadOutRadius = preset.LeadOutRadius,
            LeadOutAngle = preset.LeadOutAngle,
            ReverseCutDirection = preset.ReverseCutDirection,
            Direction = preset.Direction,
            ThcDelay = preset.ThcDelay,
            SmallHoleThreshold = preset.SmallHoleThreshold,
            SmallHoleFeed = preset.SmallHoleFeed,
            DisableThcForSmallHoles = preset.DisableThcForSmallHoles,
            CornerSlowdownEnabled = preset.CornerSlowdownEnabled,
            CornerAngleThreshold = preset.CornerAngleThreshold,
            CornerFeedFactor = preset.CornerFeedFactor,
            MinCornerFeed = preset.MinCornerFeed,
            CutOrder = preset.CutOrder,
            PreferHolesFirst = preset.PreferHolesFirst,
            OffsetOpenPaths = preset.OffsetOpenPaths,
            MaxChainLength = preset.MaxChainLength
        };

        // The profile keeps the original machine, tool and preset next to the merged values;
        // ApplyProfile later reads Tool.Id and Machine.Id from it.
        return new TechnologyProfile
        {
            Machine = machine,
            Tool = tool,
            Toolpath = toolpath,
            ResolvedParameters = resolved
        };
    }

    /// <summary>
    /// Changes the passed operation in place and returns that same instance.
    /// </summary>
    public PlasmaOperation ApplyProfile(PlasmaOperation operation, TechnologyProfile profile,
        bool respectOverrides = true)
    {
        var resolved = profile.ResolvedParameters;
        // Missing Parameters or OverrideFlags are created first, so a fresh operation receives
        // every resolved value written below.
        operation.Parameters ??= new ToolpathGenerationOptions();
        operation.OverrideFlags ??= new Dictionary<string, bool>();

        // A field is kept only when respectOverrides is true and its name maps to true in
        // OverrideFlags; a missing key or a false entry lets the resolved value through. For
        // example, with {"CutSpeed": true} the operation keeps its own CutSpeed while KerfWidth is
        // replaced; passing respectOverrides false overwrites every listed field.
        var parameters = operation.Parameters;

        // Helper to check if a parameter has been explicitly overridden
        bool IsOverridden(string key) =>
            respectOverrides && operation.OverrideFlags.TryGetValue(key, out var overridden) && overridden;

        // Apply each parameter: only update if NOT explicitly overridden on this operation
        if (!IsOverridden("KerfWidth")) parameters.KerfWidth = resolved.KerfWidth;
        if (!IsOverridden("CutSpeed")) parameters.CutSpeed = resolved.CutSpeed;
        if (!IsOverridden("PierceSpeed")) parameters.PierceSpeed = resolved.PierceSpeed;
        if (!IsOverridden("PierceHeight")) parameters.PierceHeight = resolved.PierceHeight;
        if (!IsOverridden("CutHeight")) parameters.CutHeight = resolved.CutHeight;
        if (!IsOverridden("PierceDelay")) parameters.PierceDelay = resolved.PierceDelay;
        // Because Resolve takes ThcEnabled straight from the tool, a tool with THC off turns it
        // off here unless the operation flags ThcEnabled.
        if (!IsOverridden("ThcEnabled")) parameters.ThcEnabled = resolved.ThcEnabled;
        if (!IsOverridden("SmallHoleThreshold")) parameters.SmallHoleThreshold = resolved.SmallHoleThreshold;
        if (!IsOverridden("SmallHoleFeed")) parameters.SmallHoleFeed = resolved.SmallHoleFeed;
        if (!IsOverridden("RapidSpeed")) parameters.RapidSpeed = resolved.RapidSpeed;
        if (!IsOverridden("CornerSlowdownEnabled")) parameters.CornerSlowdownEnabled = resolved.CornerSlowdownEnabled;
        if (!IsOverridden("CornerAngleThreshold")) parameters.CornerAngleThreshold = resolved.CornerAngleThreshold;
        if (!IsOverridden("CornerFeedFactor")) parameters.CornerFeedFactor = resolved.CornerFeedFactor;
        if (!IsOverridden("MinCornerFeed")) parameters.MinCornerFeed = resolved.MinCornerFeed;
        if (!IsOverridden("ContourMethod")) parameters.ContourMethod = resolved.ContourMethod;
        if (!IsOverridden("LeadInType")) parameters.LeadInType = resolved.LeadInType;
        if (!IsOverridden("LeadInLength")) parameters.LeadInLength = resolved.LeadInLength;
        if (!IsOverridden("LeadInAngle")) parameters.LeadInAngle = resolved.LeadInAngle;
        if (!IsOverridden("LeadInRadius")) parameters.LeadInRadius = resolved.LeadInRadius;
        if (!IsOverridden("LeadOutType")) parameters.LeadOutType = resolved.LeadOutType;
        if (!IsOverridden("LeadOutLength")) parameters.LeadOutLength = resolved.LeadOutLength;
        if (!IsOverridden("LeadOutRadius")) parameters.LeadOutRadius = resolved.LeadOutRadius;
        if (!IsOverridden("LeadOutAngle")) parameters.LeadOutAngle = resolved.LeadOutAngle;
        if (!IsOverridden("ReverseCutDirection")) parameters.ReverseCutDirection = resolved.ReverseCutDirection;
        if (!IsOverridden("Direction")) parameters.Direction = resolved.Direction;
        if (!IsOverridden("CutOrder")) parameters.CutOrder = resolved.CutOrder;
        if (!IsOverridden("PreferHolesFirst")) parameters.PreferHolesFirst = resolved.PreferHolesFirst;
        if (!IsOverridden("ThcDelay")) parameters.ThcDelay = resolved.ThcDelay;
        if (!IsOverridden("DisableThcForSmallHoles")) parameters.DisableThcForSmallHoles = resolved.DisableThcForSmallHoles;
        if (!IsOverridden("SafeZ")) parameters.SafeZ = resolved.SafeZ;

        // Always stamp the profile IDs
        operation.ToolId = profile.Tool.Id;
        // The ids are stamped whatever the override flags say, so the operation always points at
        // the profile's tool and machine even when every parameter is overridden.
        operation.MachineId = profile.Machine.Id;

        return operation;
    }
}
