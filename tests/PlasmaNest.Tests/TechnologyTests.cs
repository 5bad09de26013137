/*
 * Tests the machine, tool and preset libraries stored in a temporary folder, and the resolver that
 * merges a machine, a tool and a preset into one parameter set and applies it to a plasma
 * operation.
 */
using PlasmaNest.Core.Technology;
using PlasmaNest.Core.Toolpath;
using PlasmaNest.Technology;

namespace PlasmaNest.Tests;

public sealed class TechnologyTests
{
    [Fact]
    public async Task Libraries_SaveListGetDelete()
    {
        using var dir = new TempDir();
        var machines = new MachineRepository(Path.Combine(dir.Path, "machines"));
        var tools = new ToolRepository(Path.Combine(dir.Path, "tools"));
        var presets = new ToolpathPresetRepository(Path.Combine(dir.Path, "presets"));
        // A new library lists nothing.
        Assert.Empty(await machines.GetAllAsync());

        var machine = new MachineDefinition { Name = "Table", Controller = ControllerType.LinuxCnc, SafeZ = 15 };
        var tool = new ToolDefinition { Name = "45A", KerfWidth = 1.5 };
        var preset = new ToolpathPreset { Name = "Fine", Options = { LeadInType = LeadType.Arc } };
        await machines.SaveAsync(machine);
        await tools.SaveAsync(tool);
        await presets.SaveAsync(preset);
        machine.Name = "Table 2";
        await machines.SaveAsync(machine);

        // Saving the same id again replaces the entry, so one machine named Table 2 remains.
        Assert.Equal("Table 2", Assert.Single(await machines.GetAllAsync()).Name);
        Assert.Equal(ControllerType.LinuxCnc, (await machines.GetByIdAsync(machine.Id))!.Controller);
        Assert.Equal(1.5, (await tools.GetByIdAsync(tool.Id))!.KerfWidth);
        Assert.Equal(LeadType.Arc, Assert.Single(await presets.GetAllAsync()).Options.LeadInType);

        await machines.DeleteAsync(machine.Id);
        await tools.DeleteAsync(tool.Id);
        await presets.DeleteAsync(Guid.NewGuid());
        Assert.Null(await machines.GetByIdAsync(machine.Id));
        Assert.Empty(await tools.GetAllAsync());
        // Deleting an unknown id changes nothing.
        Assert.Single(await presets.GetAllAsync());
    }

    [Fact]
    public void Profile_MergesMachineToolPresetAndKeepsOverrides()
    {
        var resolver = new TechnologyResolver();
        var machine = new MachineDefinition { MaxRapid = 10000, SafeZ = 0 };
        var tool = new ToolDefinition { KerfWidth = 1.6, CutFeed = 0, ThcEnabled = false };
        var preset = new ToolpathPreset { Options = { CutSpeed = 2400, KerfWidth = 9, SafeZ = 25, LeadInType = LeadType.Arc } };

        var profile = resolver.Resolve(machine, tool, preset);
        var resolved = profile.ResolvedParameters;
        // Here the tool's kerf 1.6 beats the preset's 9, while the tool's zero CutFeed and the
        // machine's zero SafeZ yield to the preset's 2400 and 25; rapid comes from the machine and
        // THC from the tool.
        Assert.Equal((1.6, 2400.0, 10000.0, 25.0, false, LeadType.Arc),
            (resolved.KerfWidth, resolved.CutSpeed, resolved.RapidSpeed, resolved.SafeZ, resolved.ThcEnabled, resolved.LeadInType));

        var operation = new PlasmaOperation { Parameters = { CutSpeed = 1000, KerfWidth = 2 }, OverrideFlags = { ["CutSpeed"] = true } };
        resolver.ApplyProfile(operation, profile);
        // The flagged CutSpeed keeps 1000; the unflagged kerf 2 becomes the tool's 1.6, and the
        // operation records the tool and machine ids.
        Assert.Equal((1000.0, 1.6, LeadType.Arc), (operation.Parameters.CutSpeed, operation.Parameters.KerfWidth, operation.Parameters.LeadInType));
        Assert.Equal((tool.Id, machine.Id), (operation.ToolId, operation.MachineId));

        resolver.ApplyProfile(operation, profile, respectOverrides: false);
        // With overrides ignored, the preset's 2400 replaces 1000.
        Assert.Equal(2400, operation.Parameters.CutSpeed);
    }
}
