/*
 * Builds a fixed list of six label and value pairs summarizing torch and THC commands, THC state
 * and safe Z height.
 */
using PlasmaNest.Core.PostProcessor;
using PlasmaNest.Core.Technology;

namespace PlasmaNest.Validation;

public sealed class MachineSafetyCheck
{
    public static List<SafetyWarning> GetWarnings(
        MachineDefinition machine,
        ToolDefinition tool,
        PostProcessorDefinition postProcessor)
    {
        // Each command comes from the post-processor Variables, falling back to a default code
        // when the key is absent; for example, with no TORCH_ON entry the value is M03.
        return
        [
            new SafetyWarning("Torch ON command", postProcessor.Variables.GetValueOrDefault("TORCH_ON", "M03")),
            new SafetyWarning("Torch OFF command", postProcessor.Variables.GetValueOrDefault("TORCH_OFF", "M05")),
            new SafetyWarning("THC", tool.ThcEnabled ? "Enabled" : "Disabled"),
            new SafetyWarning("THC ON", postProcessor.Variables.GetValueOrDefault("THC_ON", "M10")),
            new SafetyWarning("THC OFF", postProcessor.Variables.GetValueOrDefault("THC_OFF", "M11")),
            new SafetyWarning("Safe Z", $"{machine.SafeZ} mm")
        ];
    }

    public record SafetyWarning(string Label, string Value);
}
