/*
 * Turns a parsed post-processor definition and a toolpath into numbered G-code lines. Generate
 * builds one variable table from the definition defaults, the context values and a few computed
 * values. It then emits the PROGRAM_START block, a comment header, the TOOL_CHANGE block, one
 * template per toolpath segment and finally PROGRAM_END. ExpandTemplate fills segment placeholders
 * first and variables second. Every emitted line goes through the local Emit, which shares one
 * running N-number counter.
 */
using System.Globalization;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.PostProcessor;
using PlasmaNest.Core.Toolpath;

namespace PlasmaNest.PostProcessor;

/// <summary>
/// Runs a declarative .post definition against a toolpath document.
/// </summary>
public sealed class DeclarativePostProcessor : IPostProcessor
{
    /// <summary>
    /// Backs the metadata properties and Validate; Generate reads only its definition argument, so
    /// the two can differ.
    /// </summary>
    private readonly PostProcessorDefinition _definition;

    public DeclarativePostProcessor(PostProcessorDefinition definition)
    {
        _definition = definition;
    }

    public string Name => _definition.Name;
    public string Version => _definition.Version;
    public string Description => _definition.Description;
    public string FileExtension => _definition.FileExtension;

    /// <summary>
    /// A new parser is created per call; the check covers only the name and the required blocks.
    /// </summary>
    public PostProcessorValidationResult Validate()
    {
        var parser = new PostProcessorParser();
        return parser.Validate(_definition);
    }

    public GCodeDocument Generate(
        ToolpathDocument toolpath,
        PostProcessorDefinition definition,
        GCodeGenerationContext context)
    {
        var doc = new GCodeDocument { FileExtension = definition.FileExtension };
        // Precedence: definition defaults first, context variables override them, then S_SPEED,
        // TOOL_NUMBER and CUT_FEED below override both.
        var variables = new Dictionary<string, string>(definition.Variables);
        foreach (var kv in context.Variables)
            variables[kv.Key] = kv.Value;

        var lineNum = 0;
        var decimals = definition.DecimalPrecision;

        // Shared by every block and segment, so numbering runs 0, 10, 20 across the whole program
        // in emission order.
        void Emit(string text, int? segIndex = null, Guid? opId = null)
        {
            // LineNumber is the N number printed on the line: "N0000" carries 0, "N0010" carries 10.
            doc.Lines.Add(new GCodeLine
            {
                LineNumber = lineNum,
                Text = $"N{lineNum:D4} {text}",
                ToolpathSegmentIndex = segIndex,
                OperationId = opId,
            });
            lineNum += 10;
        }

        // An undefined block emits nothing. Expansion gets no segment, so only variable
        // placeholders are filled, and these lines carry no segment index or operation id.
        void EmitBlock(string blockName)
        {
            if (!definition.Blocks.TryGetValue(blockName, out var template))
                return;
            foreach (var line in ExpandTemplate(template, null, variables, decimals).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                Emit(line);
        }

        // A spindle speed of 3200.4 becomes "3200"; zero or negative keeps the existing S_SPEED
        // variable, or "500" if there is none.
        variables["S_SPEED"] = context.SpindleSpeed > 0
            ? Format(context.SpindleSpeed, 0)
            : variables.GetValueOrDefault("S_SPEED", "500");
        // A tool number of 0 or below is written as "1".
        variables["TOOL_NUMBER"] = Math.Max(1, context.ToolNumber).ToString(CultureInfo.InvariantCulture);
        // With DECIMALS 3 and a CutFeed of 0, CUT_FEED becomes "1.000".
        variables["CUT_FEED"] = Format(context.CutFeed > 0 ? context.CutFeed : 1.0, decimals);

        EmitBlock("PROGRAM_START");
        Emit("(PlasmaNest)");
        Emit($"(Project: {context.ProjectName})");
        Emit($"(Tool: {context.ToolName})");
        if (context.ArcVoltage is > 0)
            Emit($"(THC voltage: {context.ArcVoltage.Value.ToString("F0", CultureInfo.InvariantCulture)} V)");
        // Height is printed before width, and each is rounded to whole units.
        Emit($"(Sheet: {context.SheetHeight.ToString("F0", CultureInfo.InvariantCulture)}x{context.SheetWidth.ToString("F0", CultureInfo.InvariantCulture)})");
        Emit($"(Kerf: {context.Kerf.ToString("F2", CultureInfo.InvariantCulture)})");
        EmitBlock("TOOL_CHANGE");

        // Counts every segment across all operations, including those that emit nothing. With
        // three segments in the first operation, the second segment of the next operation gets
        // index 4.
        var globalIndex = 0;
        foreach (var operation in toolpath.Operations)
        {
            foreach (var segment in operation.Segments)
            {
                var blockName = GetBlockForSegment(segment);
                // A segment with no mapped block, or whose block the definition lacks, produces no
                // lines but still advances globalIndex.
                if (blockName != null && definition.Blocks.TryGetValue(blockName, out var template))
                {
                    var expanded = ExpandTemplate(template, segment, variables, decimals);
                    foreach (var line in expanded.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        // For a rapid move without Z, any expanded line containing Z or z anywhere
                        // is skipped, whether the letter came from {z} or from other template
                        // text.
                        if (line.Contains("Z", StringComparison.OrdinalIgnoreCase) &&
                            segment is RapidMoveSegment { Z: null })
                            continue;
                        Emit(line, globalIndex, operation.Id);
                    }
                }
                globalIndex++;
            }
        }

        EmitBlock("PROGRAM_END");
        return doc;
    }

    /// <summary>
    /// Lead-ins and lead-outs reuse the CUT template. Comments and unknown segment kinds map to
    /// null and emit nothing.
    /// </summary>
    private static string? GetBlockForSegment(ToolpathSegment segment)
    {
        return segment switch
        {
            RapidMoveSegment => "RAPID",
            LinearMoveSegment => "CUT",
            ArcMoveSegment arc => arc.Clockwise ? "ARC_CW" : "ARC_CCW",
            TorchOnSegment => "TORCH_ON",
            TorchOffSegment => "TORCH_OFF",
            PierceSegment => "PIERCE_DELAY",
            ZMoveSegment z => z.Rapid ? "RAPID_Z" : "Z_MOVE",
            ThcOnSegment => "THC_ON",
            ThcOffSegment => "THC_OFF",
            LeadInSegment => "CUT",
            LeadOutSegment => "CUT",
            CommentSegment => null,
            _ => null
        };
    }

    /// <summary>
    /// Format(12.5, 3) gives "12.500"; the invariant culture keeps '.' as the decimal separator.
    /// </summary>
    private static string Format(double value, int decimals)
        => value.ToString($"F{decimals}", CultureInfo.InvariantCulture);

    /// <summary>
    /// Two passes: segment-specific placeholders first, then {NAME} for every variable. A
    /// placeholder the segment kind does not supply stays for the variable pass, and anything still
    /// unmatched is left as literal text.
    /// </summary>
    private static string ExpandTemplate(
        string template,
        ToolpathSegment? segment,
        Dictionary<string, string> variables,
        int decimals)
    {
        var result = template;

        if (segment != null)
        {
            // Pierce delay always uses two decimals whatever DECIMALS says: 1.5 seconds becomes
            // "1.50". A rapid with no Z turns {z} into an empty string.
            result = segment switch
            {
                RapidMoveSegment rapid => result
                    .Replace("{x}", Format(rapid.X, decimals))
                    .Replace("{y}", Format(rapid.Y, decimals))
                    .Replace("{z}", rapid.Z.HasValue ? Format(rapid.Z.Value, decimals) : ""),
                LinearMoveSegment linear => result
                    .Replace("{x}", Format(linear.X, decimals))
                    .Replace("{y}", Format(linear.Y, decimals))
                    .Replace("{feed}", Format(linear.Feed, decimals)),
                ArcMoveSegment arc => result
                    .Replace("{x}", Format(arc.X, decimals))
                    .Replace("{y}", Format(arc.Y, decimals))
                    .Replace("{i}", Format(arc.I, decimals))
                    .Replace("{j}", Format(arc.J, decimals))
                    .Replace("{feed}", Format(arc.Feed, decimals)),
                PierceSegment pierce => result.Replace("{delay}", Format(pierce.DelaySeconds, 2)),
                ZMoveSegment z => result.Replace("{z}", Format(z.Z, decimals)).Replace("{feed}", Format(z.Feed, decimals)),
                LeadInSegment lead => result
                    .Replace("{x}", Format(lead.X, decimals))
                    .Replace("{y}", Format(lead.Y, decimals))
                    .Replace("{feed}", Format(lead.Feed, decimals)),
                LeadOutSegment lead => result
                    .Replace("{x}", Format(lead.X, decimals))
                    .Replace("{y}", Format(lead.Y, decimals))
                    .Replace("{feed}", Format(lead.Feed, decimals)),
                TorchOnSegment => result,
                TorchOffSegment => result,
                ThcOnSegment => result,
                ThcOffSegment => result,
                _ => result
            };
        }

        // string.Replace is ordinal, so a template must spell the variable name with exactly the
        // same case as its key.
        foreach (var kv in variables)
            result = result.Replace($"{{{kv.Key}}}", kv.Value);

        // Drops lines left ending in a bare Z, such as "G0 X1.000 Y2.000 Z" after an empty {z}.
        // The trigger test does not trim trailing spaces, but the per-line filter does.
        if (result.Contains("Z\n", StringComparison.Ordinal) || result.EndsWith("Z", StringComparison.Ordinal))
            result = string.Join('\n', result.Split('\n').Where(l => !l.TrimEnd().EndsWith("Z", StringComparison.Ordinal)));

        return result;
    }
}
