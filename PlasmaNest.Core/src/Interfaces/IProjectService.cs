/*
 * Manages several open project sessions, one of them active. Current, Metadata, Geometries,
 * History and the camera are the active session's fields, while Sessions lists them all.
 * AddNewProjectTab returns the new session's Guid. ActivateSession and CloseSession take such a
 * Guid and report the outcome as a bool. SessionsChanged and SessionDirtyChanged, which carries a
 * session Guid, let views follow changes.
 */
using PlasmaNest.Core.Commands;
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Project;
using PlasmaNest.Core.Settings;

namespace PlasmaNest.Core.Interfaces;

/// <summary>
/// Project service exposing open tabs and the active session fields.
/// </summary>
public interface IProjectService
{
    bool HasActiveSession { get; }
    ProjectDocument Current { get; }
    ProjectMetadata Metadata { get; }
    Dictionary<Guid, GeometryDocument> Geometries { get; }
    CommandHistory History { get; }
    Guid ActiveSessionId { get; }
    IReadOnlyList<ProjectSession> Sessions { get; }

    event EventHandler? SessionsChanged;
    event EventHandler<Guid>? SessionDirtyChanged;

    void NewProject(string name = "Untitled");
    Guid AddNewProjectTab(string name = "Untitled");
    Task OpenAsync(string filePath, CancellationToken cancellationToken = default);
    Task OpenInNewTabAsync(string filePath, CancellationToken cancellationToken = default);
    bool ActivateSession(Guid sessionId);
    bool CloseSession(Guid sessionId);
    Task SaveAsync(CancellationToken cancellationToken = default);
    Task SaveAsAsync(string filePath, CancellationToken cancellationToken = default);

    void MarkDirty();
    /// <summary>
    /// Camera state is a double zoom and two float pan values, and GetCamera returns the same
    /// triple in that order.
    /// </summary>
    void CaptureCamera(double zoom, float panX, float panY);
    (double Zoom, float PanX, float PanY) GetCamera();
}
