// Example: imports a drawing, nests it, generates the toolpath and G-code, saves a project and
// replays the toolpath. Usage: dotnet run --project examples/PlasmaNest.Example -- <drawing.dxf> <quantity> <output folder>
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Nesting;
using PlasmaNest.Core.PostProcessor;
using PlasmaNest.Core.Technology;
using PlasmaNest.Dxf;
using PlasmaNest.Nesting;
using PlasmaNest.PostProcessor;
using PlasmaNest.Project;
using PlasmaNest.Simulation;
using PlasmaNest.Technology;
using PlasmaNest.Toolpath;
using PlasmaNest.Validation;

// Runs the whole chain once from the command line. A DXF file is imported and the requested number
// of copies is nested. A plasma operation is built from the first machine, tool and preset in
// library folders under the output folder, and its toolpath becomes G-code through the first valid
// post-processor in the posts folder beside the program. The geometry, placements, operation and
// toolpath are passed on from step to step and gathered into one project, which is checked, saved
// as a .pnest file and replayed by the simulator. A bad argument or failed import exits with 1, a
// failed nesting with 2, and a full run with 0.
if (args.Length != 3 || !int.TryParse(args[1], out var quantity))
{
    // Reached when there are not exactly three arguments or the second is not a whole number, so
    // "5" passes and "five" or "2.5" does not.
    Console.Error.WriteLine("Usage: PlasmaNest.Example <drawing.dxf> <quantity> <output folder>");
    return 1;
}

// CreateDirectory makes the output folder and any missing parents, or leaves an existing one as it
// is, and FullName makes every output path below absolute.
var (drawing, output) = (args[0], Directory.CreateDirectory(args[2]).FullName);
// For "parts/plate.dxf" this gives "plate", which names the part, the G-code file, the project tab
// and the .pnest file.
var name = Path.GetFileNameWithoutExtension(drawing);

// 1. Import
var import = await new AcadSharpDxfImporter(new GeometryEngine()).ImportAsync(drawing);
if (!import.Success)
{
    Console.Error.WriteLine($"Import failed: {import.ErrorMessage}");
    return 1;
}
var geometry = import.Document!;
Console.WriteLine($"Imported {drawing}: {geometry.SourceEntities.Count} entities, {geometry.Contours.Count} contours " +
                  $"({geometry.Contours.Count(c => c.Kind == ContourKind.Inner)} holes)");

// 2. Nesting
var part = new PartDefinition { Name = name, GeometryDocumentId = geometry.Id, Quantity = quantity };
// Parts refer to geometry by GeometryDocumentId, so this map keyed by the document's Id is how
// nesting and, later, the toolpath generator find the outlines.
var geometries = new Dictionary<Guid, GeometryDocument> { [geometry.Id] = geometry };
// No sheet is set here, so the request keeps its own default sheet, whose size is reused for the
// statistics, the G-code context and the project.
var request = new NestRequest { Geometries = geometries };
request.Parts.Add(part);
var nest = await new ClipperNestingEngine().NestAsync(request);
if (!nest.Success)
{
    Console.Error.WriteLine($"Nesting failed: {nest.ErrorMessage}");
    return 2;
}
foreach (var p in nest.Placements)
    Console.WriteLine($"  placed #{p.InstanceIndex} at ({p.X:F1}, {p.Y:F1}) rotated {p.Rotation}°");
Console.WriteLine($"Nested {nest.Placements.Count} parts on {request.Sheet.Width}x{request.Sheet.Height} mm, utilisation {nest.UtilizationPercent:F1} %");

// 3. Technology libraries and profile
var library = Path.Combine(output, "library");
var machines = new MachineRepository(Path.Combine(library, "machines"));
var tools = new ToolRepository(Path.Combine(library, "tools"));
var presets = new ToolpathPresetRepository(Path.Combine(library, "presets"));
// Only the machine store is checked before seeding, so a library that already holds machines must
// also hold at least one tool and one preset, because element 0 of each list is taken below.
if ((await machines.GetAllAsync()).Count == 0)
{
    await machines.SaveAsync(new MachineDefinition { Name = "Default machine" });
    await tools.SaveAsync(new ToolDefinition { Name = "Default tool", MaterialName = "Steel", MaterialThickness = 3, ArcVoltage = 120 });
    await presets.SaveAsync(new ToolpathPreset { Name = "Default preset", Options = { PreferHolesFirst = true } });
    Console.WriteLine($"Libraries: saved default machine, tool and preset in {library}");
}
var machine = (await machines.GetAllAsync())[0];
var tool = (await tools.GetAllAsync())[0];
var preset = (await presets.GetAllAsync())[0];
Console.WriteLine($"Libraries: using {machine.Name}, {tool.Name}, {preset.Name}");
var resolver = new TechnologyResolver();
var operation = resolver.ApplyProfile(new PlasmaOperation(), resolver.Resolve(machine, tool, preset));

// 4. Toolpath
var contours = nest.Placements
    .SelectMany(p => geometry.Contours.Where(c => c.IsClosed).Select(c => PlacementTransform.TransformContour(c, p)))
    .ToList();
// contours holds every closed contour once per placement, moved there by PlacementTransform; with
// 3 placements and 4 closed contours it has 12 entries, and open contours are left out of the cut.
var generator = new PlasmaToolpathGenerator();
var toolpath = generator.Generate(contours, nest.Placements, geometries, operation, operation.Parameters);
var statistics = generator.CalculateStatistics(toolpath, request.Sheet, PlasmaToolpathGenerator.EstimateCutArea(contours), operation.Parameters);
// The hh custom format shows only the hours part of the TimeSpan, so an estimate of 25 hours
// prints as 01:00:00.
Console.WriteLine($"Toolpath: {toolpath.Operations.Count} operations, {statistics.PierceCount} pierces, cut {statistics.CutDistanceMm:F0} mm, " +
                  $"rapid {statistics.RapidDistanceMm:F0} mm, time {statistics.EstimatedTotalTime:hh\\:mm\\:ss}");

// 5. Post-processing
var posts = new PostProcessorManager();
posts.ScanDirectory(Path.Combine(AppContext.BaseDirectory, "posts"));
// First throws when no installed post-processor is valid, so at least one valid definition must
// sit in the posts folder.
var postInfo = posts.GetInstalled().First(i => i.IsValid);
var definition = posts.LoadFromFile(postInfo.FilePath)!;
var context = new GCodeGenerationContext
{
    ProjectName = name, SheetWidth = request.Sheet.Width, SheetHeight = request.Sheet.Height, ToolName = tool.Name,
    Kerf = operation.Parameters.KerfWidth, CutFeed = operation.Parameters.CutSpeed, ArcVoltage = tool.ArcVoltage
};
var gcode = new DeclarativePostProcessor(definition).Generate(toolpath, definition, context);
var gcodePath = Path.Combine(output, name + gcode.FileExtension);
await File.WriteAllLinesAsync(gcodePath, gcode.Lines.Select(l => l.Text));
Console.WriteLine($"G-code: {gcode.Lines.Count} lines through {postInfo.Name} written to {gcodePath}");

// 6. and 7. Project, checks before export, save
var projects = new ProjectService(new ProjectSerializer());
projects.AddNewProjectTab(name);
var project = projects.Current;
project.Sheet = request.Sheet;
project.Parts.Add(part);
project.Placements.AddRange(nest.Placements);
project.Operations.Add(operation);
project.CachedToolpath = toolpath;
project.Statistics = statistics;
(project.MachineSnapshot, project.ToolSnapshot, project.ToolpathSnapshot) = (machine, tool, preset);
project.SelectedPostProcessorPath = postInfo.FilePath;
// The post-processor file's full text is copied into the project alongside its path.
project.PostProcessorSnapshot = new PostProcessorSnapshot
{
    Name = postInfo.Name, SourcePath = postInfo.FilePath, Content = await File.ReadAllTextAsync(postInfo.FilePath)
};
projects.Geometries[geometry.Id] = geometry;

// The check and the safety warnings are only printed; the project is saved whether or not the
// export is valid.
var check = new GCodeValidator().ValidateExport(project, toolpath, definition);
Console.WriteLine($"Export check: {(check.IsValid ? "valid" : "invalid")}");
foreach (var issue in check.Issues)
    Console.WriteLine($"  {issue.Severity}: {issue.Message}");
foreach (var warning in MachineSafetyCheck.GetWarnings(machine, tool, definition))
    Console.WriteLine($"  {warning.Label}: {warning.Value}");

var projectPath = Path.Combine(output, name + ".pnest");
await projects.SaveAsAsync(projectPath);
Console.WriteLine($"Project saved to {projectPath}");

// 8. Simulation
var simulation = new ToolpathSimulationEngine { SpeedMultiplier = 100 };
simulation.Load(toolpath, operation.Parameters.RapidSpeed);
simulation.Play();
// Advance is called with 1.0 until it returns false, and the snapshot left after the last call is
// the one reported.
while (simulation.Advance(1.0)) { }
var end = simulation.CurrentSnapshot;
Console.WriteLine($"Simulation: {end.State} at {end.ProgressPercent:F0} %, X {end.X:F1} Y {end.Y:F1} Z {end.Z:F1}, torch {(end.TorchOn ? "on" : "off")}");
return 0;
