/*
 * Checks the text post-processor format from definition to G-code: parsing the shared Post
 * definition into header fields, variables and named blocks; the manager scanning, loading,
 * validating and importing .post files in a temporary folder; the definition shipped beside the
 * test assembly; and the declarative generator turning a generated toolpath into numbered lines.
 */
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Toolpath;
using PlasmaNest.PostProcessor;

namespace PlasmaNest.Tests;

public sealed class PostProcessorTests
{
    /// <summary>
    /// Braces mark placeholders filled during generation; the generator test sees {TORCH_ON} become
    /// M03 from its default and {THC_ON} become M101 from the context's variables.
    /// </summary>
    internal const string Post = """
        # test post
        POSTPROCESSOR "Test Plasma"
        VERSION = 1.2
        AUTHOR = "QA"
        DECIMALS = 2
        EXTENSION = .nc
        VARIABLE TORCH_ON DEFAULT "M03"
        VARIABLE THC_ON DEFAULT "M62"
        BLOCK PROGRAM_START
        G21 G90
        END
        BLOCK TOOL_CHANGE
        T{TOOL_NUMBER} F{CUT_FEED}
        END
        BLOCK RAPID
        G00 X{x} Y{y}
        G00 Z{z}
        END
        BLOCK RAPID_Z
        G00 Z{z}
        END
        BLOCK Z_MOVE
        G01 Z{z} F{feed}
        END
        BLOCK CUT
        G01 X{x} Y{y} F{feed}
        END
        BLOCK ARC_CW
        G02 X{x} Y{y} I{i} J{j} F{feed}
        END
        BLOCK TORCH_ON
        {TORCH_ON} S{S_SPEED}
        END
        BLOCK TORCH_OFF
        M05
        END
        BLOCK PIERCE_DELAY
        G04 P{delay}
        END
        BLOCK THC_ON
        {THC_ON}
        END
        BLOCK PROGRAM_END
        M30
        END
        """;

    private readonly PostProcessorParser _parser = new();

    [Fact]
    public void Parser_ReadsHeaderVariablesAndBlocks_AndValidateNamesMissingBlocks()
    {
        // CRLF input parses the same, and a block body of several lines is stored joined by a bare
        // newline.
        var definition = _parser.Parse(Post.Replace("\n", "\r\n"));

        Assert.Equal(("Test Plasma", "1.2", "QA", 2, ".nc"), (definition.Name, definition.Version, definition.Author, definition.DecimalPrecision, definition.FileExtension));
        Assert.Equal("M03", definition.Variables["TORCH_ON"]);
        Assert.Equal("G00 X{x} Y{y}\nG00 Z{z}", definition.Blocks["RAPID"]);
        Assert.True(_parser.Validate(definition).IsValid);

        // Block names are stored upper-case, and CUT is still reported missing; this input yields
        // six issues in all.
        var broken = _parser.Parse("BLOCK Rapid\nG00 X{x}\nBLOCK CUT\nEND");
        Assert.True(broken.Blocks.ContainsKey("RAPID"));
        var issues = _parser.Validate(broken).Issues.Select(i => i.Message).ToList();
        Assert.Contains("Missing POSTPROCESSOR name", issues);
        Assert.Contains("Missing required block: CUT", issues);
        Assert.Equal(6, issues.Count);
    }

    [Fact]
    public void Manager_ScansLoadsValidatesAndImports()
    {
        using var dir = new TempDir();
        var good = Path.Combine(dir.Path, "good.post");
        File.WriteAllText(good, Post);
        // This file has a name but no blocks, so it is listed as invalid.
        File.WriteAllText(Path.Combine(dir.Path, "bad.post"), "POSTPROCESSOR \"Bad\"");
        var words = Path.Combine(dir.Path, "words.post");
        // DECIMALS = three is not a number, yet the file still counts as valid and its precision
        // becomes 3.
        File.WriteAllText(words, Post.Replace("DECIMALS = 2", "DECIMALS = three").Replace("Test Plasma", "Words"));
        var manager = new PostProcessorManager();

        manager.ScanDirectory(dir.Path);
        Assert.Equal([("Bad", false), ("Test Plasma", true), ("Words", true)], manager.GetInstalled().Select(i => (i.Name, i.IsValid)).OrderBy(i => i.Name));
        Assert.Equal(3, manager.LoadFromFile(words)!.DecimalPrecision);
        // Scanning a folder that does not exist neither throws nor drops what is already listed.
        manager.ScanDirectory(Path.Combine(dir.Path, "missing"));
        Assert.Equal(3, manager.GetInstalled().Count);

        // A missing file loads as null and validates as invalid.
        Assert.Null(manager.LoadFromFile(Path.Combine(dir.Path, "none.post")));
        Assert.False(manager.ValidateFile(Path.Combine(dir.Path, "none.post")).IsValid);
        Assert.True(manager.ValidateFile(good).IsValid);

        var target = Path.Combine(dir.Path, "library");
        // Import copies the file into the target folder, creating the folder.
        Assert.Equal("Test Plasma", manager.Import(good, target)!.Name);
        Assert.True(File.Exists(Path.Combine(target, "good.post")));

        // Importing a file from the folder it already sits in registers it without copying.
        Assert.Equal("Test Plasma", manager.Import(good)!.Name);
        // Five is the three scanned files plus one entry per Import call, including the in-place
        // one.
        Assert.Equal(5, manager.GetInstalled().Count);
        Assert.Equal(Post, File.ReadAllText(good));
    }

    [Fact]
    public void ShippedPost_IsValidWithABlockForEverySegment()
    {
        var manager = new PostProcessorManager();
        // Exactly one definition must sit in the posts folder beside the test assembly.
        manager.ScanDirectory(Path.Combine(AppContext.BaseDirectory, "posts"));
        var info = Assert.Single(manager.GetInstalled());
        Assert.True(info.IsValid);

        var definition = manager.LoadFromFile(info.FilePath)!;
        // One block for each kind of toolpath segment the generator writes.
        string[] blocks = ["PROGRAM_START", "PROGRAM_END", "TOOL_CHANGE", "RAPID", "RAPID_Z", "Z_MOVE", "CUT", "ARC_CW", "ARC_CCW",
            "TORCH_ON", "TORCH_OFF", "PIERCE_DELAY", "THC_ON", "THC_OFF"];
        Assert.All(blocks, b => Assert.True(definition.Blocks.ContainsKey(b), b));
        Assert.All(new[] { "TORCH_ON", "TORCH_OFF", "THC_ON", "THC_OFF" }, v => Assert.True(definition.Variables.ContainsKey(v), v));
    }

    [Fact]
    public void Generate_WritesNumberedLinesForEverySegment()
    {
        // Arc lead-ins put arc segments in the toolpath, which the G02 check below needs.
        var toolpath = ToolpathTests.Generate(new ToolpathGenerationOptions { LeadInType = LeadType.Arc });
        var definition = _parser.Parse(Post);
        var post = new DeclarativePostProcessor(definition);
        Assert.True(post.Validate().IsValid);

        // ToolNumber 0 comes out as T1 and CutFeed 1800 as F1800.00 at two decimals.
        var gcode = post.Generate(toolpath, definition,
            new GCodeGenerationContext { ProjectName = "job", CutFeed = 1800, ToolNumber = 0, Variables = { ["THC_ON"] = "M101" } });
        var lines = gcode.Lines.Select(l => l.Text).ToList();

        Assert.Equal(".nc", gcode.FileExtension);
        Assert.Equal("N0000 G21 G90", lines[0]);
        // Line numbers start at 0 and step by 10, padded to four digits.
        Assert.Equal((0, 10), (gcode.Lines[0].LineNumber, gcode.Lines[1].LineNumber));
        Assert.All(gcode.Lines, l => Assert.StartsWith($"N{l.LineNumber:D4} ", l.Text));
        Assert.Contains("N0060 T1 F1800.00", lines);
        Assert.Contains(lines, l => l.EndsWith("M03 S500"));
        // The pierce delay is written with two decimals.
        Assert.Contains(lines, l => l.EndsWith("G04 P0.80"));
        Assert.Contains(lines, l => l.EndsWith("M101"));
        Assert.Contains(lines, l => l.Contains(" G02 X") && l.Contains(" I"));
        Assert.Contains(lines, l => l.EndsWith("G00 Z10.00"));
        Assert.EndsWith("M30", lines[^1]);
        var firstCut = gcode.Lines.First(l => l.Text.Contains("G01 X"));
        // Each line carries the id of the operation it came from.
        Assert.Equal(toolpath.Operations[0].Id, firstCut.OperationId);
    }
}
