/*
 * One open project tab: the document, its geometries by Guid, command history, file metadata, and
 * canvas zoom and pan. Its Id is fixed at construction and stays constant for the session.
 */
using PlasmaNest.Core.Commands;
using PlasmaNest.Core.Geometry;
using PlasmaNest.Core.Project;

namespace PlasmaNest.Core.Settings;

public sealed class ProjectSession
{
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Uses the file name without extension once a path is set, otherwise the document name, and
    /// appends " *" when dirty. For example, an unsaved dirty new project shows "Untitled *".
    /// </summary>
    public string TabTitle =>
        (string.IsNullOrWhiteSpace(Metadata.FilePath) ? Document.Name : Path.GetFileNameWithoutExtension(Metadata.FilePath))
        + (Metadata.IsDirty ? " *" : "");

    public ProjectDocument Document { get; set; } = new();
    public Dictionary<Guid, GeometryDocument> Geometries { get; } = new();
    public CommandHistory History { get; } = new(100);
    public ProjectMetadata Metadata { get; } = new();

    // Canvas state
    public double Zoom { get; set; } = 0.15;
    public float PanX { get; set; } = 40f;
    public float PanY { get; set; } = 40f;
}
