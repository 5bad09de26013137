/*
 * Drives the multi-tab project service: creating, activating, dirtying and closing sessions with
 * per-tab camera state; saving, backing up and reopening .pnest archives; and the auto-save
 * service writing recovery files for dirty projects. The file facts work in a temporary folder,
 * and the end of the save fact starts a save and an open, switches tabs before awaiting them, and
 * checks which tab each one changed.
 */
using System.IO.Compression;
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Nesting;
using PlasmaNest.Core.Project;
using PlasmaNest.Project;

namespace PlasmaNest.Tests;

public sealed class ProjectServiceTests
{
    private readonly ProjectSerializer _serializer = new();

    [Fact]
    public void Tabs_AddActivateDirtyCameraAndClose()
    {
        var service = new ProjectService(_serializer);
        var changes = 0;
        // Expected to fire 6 times over the whole sequence.
        service.SessionsChanged += (_, _) => changes++;
        Guid? dirtied = null;
        // The handler receives the id of the session whose dirty state changed.
        service.SessionDirtyChanged += (_, id) => dirtied = id;

        service.NewProject("A");
        var a = service.ActiveSessionId;
        var b = service.AddNewProjectTab("B");
        Assert.Equal(2, service.Sessions.Count);
        Assert.Equal(b, service.ActiveSessionId);
        // A new tab starts with this default camera.
        Assert.Equal((0.15, 40f, 40f), service.GetCamera());

        Assert.True(service.ActivateSession(a));
        // Activating the tab that is already active, or an unknown id, returns false.
        Assert.False(service.ActivateSession(a));
        Assert.False(service.ActivateSession(Guid.NewGuid()));
        service.MarkDirty();
        Assert.Equal(a, dirtied);
        // A dirty tab's title gains a trailing asterisk.
        Assert.Equal("A *", service.Sessions[0].TabTitle);
        service.CaptureCamera(2, 3, 4);
        Assert.Equal((2.0, 3f, 4f), service.GetCamera());

        // NewProject on an open tab resets it in place, keeping its id.
        service.NewProject("C");
        Assert.Equal((a, "C", false), (service.ActiveSessionId, service.Current.Name, service.Metadata.IsDirty));
        Assert.Equal((0.15, 40f, 40f), service.GetCamera());

        Assert.True(service.CloseSession(a));
        // Closing the active tab activates the one left; closing it again returns false.
        Assert.Equal(b, service.ActiveSessionId);
        Assert.False(service.CloseSession(a));
        Assert.True(service.CloseSession(b));
        Assert.False(service.HasActiveSession);
        // With no session left, Current throws.
        Assert.Throws<InvalidOperationException>(() => service.Current);
        Assert.Equal(6, changes);
    }

    [Fact]
    public async Task Files_SaveAsSaveOpenBackupsAndRecovery()
    {
        using var dir = new TempDir();
        var drawing = Path.Combine(dir.Path, "plate.dxf");
        await File.WriteAllTextAsync(drawing, "0\nEOF\n");
        var geometry = Shapes.Plate(100, 20);
        geometry.SourceFile = drawing;
        var part = new PartDefinition { Name = "plate", GeometryDocumentId = geometry.Id, Quantity = 2 };

        var service = new ProjectService(_serializer);
        service.AddNewProjectTab("draft");
        service.Current.Parts.Add(part);
        service.Current.Placements.Add(new PartPlacement { PartDefinitionId = part.Id, X = 5, Y = 6, Rotation = 90 });
        service.Current.Sheet = new SheetDefinition { Width = 1000, Height = 500, LeftMargin = 10 };
        service.Geometries[geometry.Id] = geometry;
        service.MarkDirty();

        var path = Path.Combine(dir.Path, "job.pnest");
        await service.SaveAsAsync(path);
        // Save As renames the tab after the file and clears the dirty flag.
        Assert.Equal(("job", false), (service.Sessions[0].TabTitle, service.Metadata.IsDirty));
        // The archive holds a DXF entry under parts/ named by the geometry id.
        using (var zip = ZipFile.OpenRead(path))
            Assert.Contains(zip.Entries, e => e.FullName == $"parts/{geometry.Id}.dxf");

        // Saves within one second must each succeed; the backup folder keeps this project's newest
        // three, and leaves alone the backup of "job_2" beside it.
        var other = Path.Combine(dir.Path, "job_2.pnest");
        File.Copy(path, other);
        await _serializer.CreateBackupAsync(other);
        for (var i = 0; i < 4; i++)
            await service.SaveAsync();
        // The job_* pattern also matches job_2's backup, so 4 is this project's three newest plus
        // that one.
        Assert.Equal(4, Directory.GetFiles(Path.Combine(dir.Path, ".backup"), "job_*.pnest").Length);
        Assert.Single(Directory.GetFiles(Path.Combine(dir.Path, ".backup"), "job_2_*.pnest"));

        await service.OpenInNewTabAsync(path);
        // Opening in a new tab adds a session beside the first.
        Assert.Equal(2, service.Sessions.Count);
        AssertLoaded(service);

        service.Current.Parts.Clear();
        // Opening into the active tab replaces its contents in place: the cleared parts come back
        // and the session count stays 2.
        await service.OpenAsync(path);
        Assert.Equal(2, service.Sessions.Count);
        AssertLoaded(service);

        var recovery = Path.Combine(dir.Path, "r.autosave");
        await _serializer.SaveRecoveryAsync(service.Current, recovery);
        // The recovery file is JSON and carries the project name job, taken from the file at Save
        // As.
        Assert.Contains("\"name\": \"job\"", await File.ReadAllTextAsync(recovery));

        // A save or an open still running when the user switches tab acts on the tab it began in.
        var first = service.ActiveSessionId;
        var draft = service.AddNewProjectTab("draft");
        service.MarkDirty();
        service.ActivateSession(first);
        // A drawing of many points makes the open below read the file in more than one step.
        service.Geometries[Guid.NewGuid()] = new GeometryDocument { Contours = { new Contour { Points = Enumerable.Range(0, 2000).Select(i => new Point2D(i, 0)).ToList() } } };
        service.MarkDirty();
        var saving = service.SaveAsync();
        service.ActivateSession(draft);
        await saving;
        // The save stayed with the first tab, now clean as job, while draft is still dirty.
        Assert.Equal(("draft *", "job"), (service.Sessions[2].TabTitle, service.Sessions[1].TabTitle));
        service.ActivateSession(first);
        service.Current.Parts.Clear();
        var opening = service.OpenAsync(path);
        service.ActivateSession(draft);
        await opening;
        Assert.Equal(("draft", true), (service.Current.Name, service.Metadata.IsDirty));
        // The first tab was reloaded: one part and two geometries, the plate and the 2000-point
        // drawing saved just before.
        Assert.Equal((1, 2), (service.Sessions[1].Document.Parts.Count, service.Sessions[1].Geometries.Count));

        void AssertLoaded(ProjectService s)
        {
            Assert.Equal(path, s.Metadata.FilePath);
            Assert.Equal(part.Id, Assert.Single(s.Current.Parts).Id);
            Assert.Equal((5.0, 90.0), (s.Current.Placements[0].X, s.Current.Placements[0].Rotation));
            Assert.Equal((1000.0, 10.0), (s.Current.Sheet.Width, s.Current.Sheet.LeftMargin));
            // Contour 1 is the plate's round hole, whose 20 mm diameter must survive the round
            // trip.
            Assert.Equal(20, s.Geometries[geometry.Id].Contours[1].HoleDiameter);
        }
    }

    [Fact]
    public async Task AutoSave_WritesRecoveryForDirtyProjectOnly()
    {
        using var dir = new TempDir();
        var recovery = Path.Combine(dir.Path, "auto.autosave");
        var service = new ProjectService(_serializer);
        service.AddNewProjectTab("auto");
        // An interval of 0 lets the timer tick within the half-second waits below.
        service.Current.AutoSave = new AutoSaveSettings { IntervalMinutes = 0 };
        // The recovery path follows the project path: auto.pnest in this folder gives
        // auto.autosave beside it.
        service.Metadata.FilePath = Path.Combine(dir.Path, "auto.pnest");

        using (var clean = new AutoSaveService(service, _serializer))
        {
            clean.Start();
            await Task.Delay(500);
        }
        // A clean project writes no recovery file.
        Assert.False(File.Exists(recovery));

        // A recovery write that fails, here into a folder that is gone, leaves the process running.
        service.MarkDirty();
        service.Metadata.FilePath = Path.Combine(dir.Path, "gone", "auto.pnest");
        using (var failing = new AutoSaveService(service, _serializer))
        {
            failing.Start();
            await Task.Delay(500);
        }

        service.Metadata.FilePath = Path.Combine(dir.Path, "auto.pnest");
        using var dirty = new AutoSaveService(service, _serializer);
        dirty.Start();
        // Polls up to 50 × 100 ms, five seconds, for the file.
        for (var i = 0; i < 50 && !File.Exists(recovery); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(recovery));
    }
}
