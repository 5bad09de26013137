/*
 * Reads a line-oriented .post text into a definition: a quoted POSTPROCESSOR name, quoted VARIABLE
 * defaults, KEY = value settings, and named BLOCK sections closed by END. Parse checks each
 * trimmed line against the patterns in a fixed order and collects block bodies until a new BLOCK,
 * an END or the end of input flushes them. Validate then checks that a name and six required
 * blocks are present.
 */
using System.Text.RegularExpressions;
using PlasmaNest.Core.PostProcessor;

namespace PlasmaNest.PostProcessor;

/// <summary>
/// Parses .post declarative post-processor files into PostProcessorDefinition.
/// </summary>
public sealed class PostProcessorParser
{
    /// <summary>
    /// The header, variable and block patterns are not anchored. They match anywhere in a line,
    /// including lines inside a block body.
    /// </summary>
    private static readonly Regex PostProcessorHeader = new(
        @"POSTPROCESSOR\s+""([^""]+)""", RegexOptions.IgnoreCase);

    private static readonly Regex KeyValue = new(
        @"^(\w+)\s*=\s*(.+)$", RegexOptions.IgnoreCase);

    private static readonly Regex VariableDef = new(
        @"VARIABLE\s+(\w+)\s+DEFAULT\s+""([^""]*)""", RegexOptions.IgnoreCase);

    private static readonly Regex BlockStart = new(
        @"BLOCK\s+(\w+)", RegexOptions.IgnoreCase);

    public PostProcessorDefinition Parse(string content)
    {
        var def = new PostProcessorDefinition();
        // Trimming each line also removes a trailing '\r', so CRLF files parse the same as LF
        // files.
        var lines = content.Split('\n').Select(l => l.Trim()).ToList();
        string? currentBlock = null;
        var blockLines = new List<string>();

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
                continue;

            var headerMatch = PostProcessorHeader.Match(line);
            if (headerMatch.Success)
            {
                def.Name = headerMatch.Groups[1].Value;
                continue;
            }

            var varMatch = VariableDef.Match(line);
            if (varMatch.Success)
            {
                def.Variables[varMatch.Groups[1].Value] = varMatch.Groups[2].Value;
                continue;
            }

            var kvMatch = KeyValue.Match(line);
            // KEY = value lines are treated as settings only outside a block. Inside a block they
            // fall through and become template text.
            if (kvMatch.Success && currentBlock == null)
            {
                // Surrounding quotes are removed, so VERSION = "1.2" stores 1.2. Unknown keys are
                // ignored.
                ApplyKeyValue(def, kvMatch.Groups[1].Value, kvMatch.Groups[2].Value.Trim().Trim('"'));
                continue;
            }

            var blockMatch = BlockStart.Match(line);
            if (blockMatch.Success)
            {
                // Starting a new BLOCK implicitly closes the open one and keeps its lines.
                SaveBlock(def, currentBlock, blockLines);
                currentBlock = blockMatch.Groups[1].Value;
                blockLines.Clear();
                continue;
            }

            // END must be the whole trimmed line, compared without regard to case.
            if (line.Equals("END", StringComparison.OrdinalIgnoreCase))
            {
                SaveBlock(def, currentBlock, blockLines);
                currentBlock = null;
                blockLines.Clear();
                continue;
            }

            if (currentBlock != null)
                blockLines.Add(line);
        }

        // Flushes a final block that has no END.
        SaveBlock(def, currentBlock, blockLines);
        return def;
    }

    private static void ApplyKeyValue(PostProcessorDefinition def, string key, string value)
    {
        switch (key.ToUpperInvariant())
        {
            case "VERSION": def.Version = value; break;
            case "AUTHOR": def.Author = value; break;
            case "DESCRIPTION": def.Description = value; break;
            case "UNITS": def.Units = value; break;
            // A non-numeric value such as "DECIMALS = three" keeps the default precision.
            case "DECIMALS": if (int.TryParse(value, out var decimals)) def.DecimalPrecision = decimals; break;
            case "EXTENSION": def.FileExtension = value; break;
        }
    }

    private static void SaveBlock(PostProcessorDefinition def, string? blockName, List<string> lines)
    {
        // A block with no lines is not stored, so Validate reports it as missing.
        if (blockName == null || lines.Count == 0)
            return;
        // Names are stored in upper case, which lets "block rapid" satisfy the RAPID lookups. A
        // later block with the same name replaces the earlier one.
        def.Blocks[blockName.ToUpperInvariant()] = string.Join("\n", lines);
    }

    public PostProcessorValidationResult Validate(PostProcessorDefinition definition)
    {
        var issues = new List<PostProcessorValidationIssue>();

        // Only these six are required; the arc, pierce, Z-move, THC and tool-change blocks are
        // optional and are skipped at generation if absent.
        var required = new[] { "PROGRAM_START", "PROGRAM_END", "RAPID", "CUT", "TORCH_ON", "TORCH_OFF" };

        if (string.IsNullOrEmpty(definition.Name))
            AddIssue(issues, null, "Missing POSTPROCESSOR name", true);

        foreach (var block in required)
        {
            if (!definition.Blocks.ContainsKey(block))
                AddIssue(issues, null, $"Missing required block: {block}", true);
        }

        // Every issue raised here is an error with no line number, so IsValid is true exactly when
        // the list is empty.
        return new PostProcessorValidationResult
        {
            IsValid = !issues.Any(i => i.IsError),
            Issues = issues
        };
    }

    private static void AddIssue(List<PostProcessorValidationIssue> issues, int? line, string message, bool isError)
        => issues.Add(new PostProcessorValidationIssue(line, message, isError));
}
