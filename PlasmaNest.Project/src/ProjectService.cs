/*
 * Keeps a list of open project tabs, each holding a document, its geometries, undo history, file
 * metadata and camera, with one tab active. Current, Metadata, Geometries and History read from
 * the active tab and throw when there is none. New and open calls either replace the active tab's
 * content or add a tab, and closing picks a neighbour as the new active tab. Saving hands a copy
 * of the geometry map to the serializer, writes a backup, then clears the tab's dirty flag.
 * SessionsChanged reports tab, activation and content changes; SessionDirtyChanged carries the id
 * of the tab whose dirty state changed.
 */
using PlasmaNest.Core.Commands;
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Interfaces;
using PlasmaNest.Core.Project;
using PlasmaNest.Core.Settings;

namespace PlasmaNest.Project;

public sealed class ProjectService : IProjectService
{
    private readonly IProjectSerializer _serializer;
    private readonly List<ProjectSession> _sessions = new();
    private ProjectSession? _active;

    public ProjectService(IProjectSerializer serializer)
    {
        _serializer = serializer;
    }

    public bool HasActiveSession => _active is not null;
    public ProjectDocument Current => _active?.Document ?? throw new InvalidOperationException("No active project session.");
    public ProjectMetadata Metadata => _active?.Metadata ?? throw new InvalidOperationException("No active project session.");
    public Dictionary<Guid, GeometryDocument> Geometries => _active?.Geometries ?? throw new InvalidOperationException("No active project session.");
    public CommandHistory History => _active?.History ?? throw new InvalidOperationException("No active project session.");

    /// <summary>
    /// Unlike the throwing properties above, this returns Guid.Empty when no tab is open.
    /// </summary>
    public Guid ActiveSessionId => _active?.Id ?? Guid.Empty;
    public IReadOnlyList<ProjectSession> Sessions => _sessions;

    public event EventHandler? SessionsChanged;
    public event EventHandler<Guid>? SessionDirtyChanged;

    public void NewProject(string name = "Untitled")
    {
        // Im aktuellen Tab ersetzen (kein neuer Tab), solange ein Tab existiert.
        if (_active is null)
        {
            AddNewProjectTab(name);
            return;
        }

        // The document object is replaced, but the geometry map and history are cleared in place,
        // so anyone holding those references sees them emptied; the camera returns to the same
        // defaults GetCamera gives.
        _active.Document = new ProjectDocument { Name = name };
        _active.Geometries.Clear();
        _active.History.Clear();
        _active.Metadata.FilePath = string.Empty;
        _active.Metadata.IsDirty = false;
        _active.Zoom = 0.15;
        _active.PanX = 40f;
        _active.PanY = 40f;
        RaiseSessionsChanged();
    }

    public Guid AddNewProjectTab(string name = "Untitled")
    {
        // The new tab is appended at the end and becomes active.
        var session = CreateEmptySession(name);
        _sessions.Add(session);
        _active = session;
        RaiseSessionsChanged();
        return session.Id;
    }

    /// <summary>Oeffnet in der aktiven Session.</summary>
    public async Task OpenAsync(string filePath, CancellationToken cancellationToken = default)
    {
        if (_active is null)
        {
            await OpenInNewTabAsync(filePath, cancellationToken);
            return;
        }

        // Loading happens before anything is changed, so a failed load leaves the active tab as it
        // was. The project goes into the tab that was active when the open began.
        var session = _active;
        var (project, geometries) = await _serializer.LoadAsync(filePath, cancellationToken);
        session.Document = project;
        // The map is cleared and refilled in place rather than replaced; the camera is kept from
        // the previous project.
        session.Geometries.Clear();
        foreach (var (id, geo) in geometries)
            session.Geometries[id] = geo;
        session.Metadata.FilePath = filePath;
        session.Metadata.IsDirty = false;
        session.Metadata.LastSaved = File.GetLastWriteTimeUtc(filePath);
        session.History.Clear();
        RaiseSessionsChanged();
    }

    /// <summary>Oeffnet Projekt in neuem Tab.</summary>
    public async Task OpenInNewTabAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var (project, geometries) = await _serializer.LoadAsync(filePath, cancellationToken);
        // The name only fills the placeholder document, which the loaded project replaces on the
        // next line.
        var session = CreateEmptySession(project.Name);
        session.Document = project;
        foreach (var (id, geo) in geometries)
            session.Geometries[id] = geo;
        session.Metadata.FilePath = filePath;
        session.Metadata.IsDirty = false;
        session.Metadata.LastSaved = File.GetLastWriteTimeUtc(filePath);
        _sessions.Add(session);
        _active = session;
        RaiseSessionsChanged();
    }

    public bool ActivateSession(Guid sessionId)
    {
        var session = _sessions.FirstOrDefault(s => s.Id == sessionId);
        // Returns false without raising an event when the id is unknown or the tab is already
        // active.
        if (session is null || ReferenceEquals(session, _active))
            return false;

        _active = session;
        RaiseSessionsChanged();
        return true;
    }

    public bool CloseSession(Guid sessionId)
    {
        var session = _sessions.FirstOrDefault(s => s.Id == sessionId);
        if (session is null)
            return false;

        int idx = _sessions.IndexOf(session);
        // The index is taken before removal so the tab now at that position, or the last one,
        // becomes active: closing the active B in A, B, C activates C, and closing the active C
        // activates B.
        _sessions.Remove(session);

        if (_sessions.Count == 0)
        {
            // Closing an inactive tab leaves the active one unchanged.
            _active = null;
        }
        else if (ReferenceEquals(session, _active))
        {
            _active = _sessions[Math.Clamp(idx, 0, _sessions.Count - 1)];
        }

        RaiseSessionsChanged();
        return true;
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        if (_active is null)
            throw new InvalidOperationException("No active project session.");
        if (string.IsNullOrEmpty(Metadata.FilePath))
            throw new InvalidOperationException("No file path set. Use SaveAsAsync.");

        var session = _active;
        var path = Metadata.FilePath;
        var doc = Current;
        // The map is copied so the background save writes a fixed set of geometries; the document
        // itself is passed as the same object.
        var geoMap = Geometries.ToDictionary(kv => kv.Key, kv => kv.Value);

        // The file work runs off the calling thread; ConfigureAwait(true) returns to the caller's
        // context before metadata and events are touched. They belong to the tab that was saved,
        // even if another tab is active by then.
        await Task.Run(async () =>
        {
            await _serializer.SaveAsync(doc, path, geoMap, cancellationToken).ConfigureAwait(false);
            // The backup runs after the save, so it copies the file just written.
            await _serializer.CreateBackupAsync(path).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(true);

        session.Metadata.IsDirty = false;
        session.Metadata.LastSaved = DateTime.UtcNow;
        SessionDirtyChanged?.Invoke(this, session.Id);
    }

    public async Task SaveAsAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // Path and name are set before saving and stay changed if the save fails; with no active
        // tab, Metadata throws first.
        Metadata.FilePath = filePath;
        Current.Name = Path.GetFileNameWithoutExtension(filePath);
        await SaveAsync(cancellationToken);
    }

    public void MarkDirty()
    {
        if (_active is null) return;
        Metadata.IsDirty = true;
        // The event is raised on every call, even when the tab was already dirty.
        SessionDirtyChanged?.Invoke(this, _active.Id);
    }

    public void CaptureCamera(double zoom, float panX, float panY)
    {
        if (_active is null) return;
        _active.Zoom = zoom;
        _active.PanX = panX;
        _active.PanY = panY;
    }

    public (double Zoom, float PanX, float PanY) GetCamera()
    {
        if (_active is not null)
            return (_active.Zoom, _active.PanX, _active.PanY);
        return (0.15, 40f, 40f);
    }

    private static ProjectSession CreateEmptySession(string name) => new()
    {
        Document = new ProjectDocument { Name = name }
    };

    private void RaiseSessionsChanged() => SessionsChanged?.Invoke(this, EventArgs.Empty);
}
