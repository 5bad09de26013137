using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PlasmaNest.Core.Interfaces;

namespace PlasmaNest.Project;

/// <summary>
/// Periodically writes a recovery copy of the active project while it has unsaved changes; the
/// interval and on/off setting are read once, from the project active at Start.
/// </summary>
public sealed class AutoSaveService : IDisposable
{
    private readonly IProjectService _projectService;
    private readonly IProjectSerializer _serializer;
    private Timer? _timer;

    public AutoSaveService(IProjectService projectService, IProjectSerializer serializer)
    {
        _projectService = projectService;
        _serializer = serializer;
    }

    public void Start()
    {
        var settings = _projectService.Current.AutoSave;
        if (!settings.Enabled)
            return;

        // An async lambda in a Timer callback is async void, so a failed recovery write is caught
        // here; it would otherwise end the process. The next tick tries again.
        _timer = new Timer(
            async _ =>
            {
                try { await AutoSave(); }
                catch (Exception) { }
            },
            null,
            TimeSpan.FromMinutes(settings.IntervalMinutes),
            TimeSpan.FromMinutes(settings.IntervalMinutes));
    }

    private async Task AutoSave()
    {
        if (!_projectService.HasActiveSession || !_projectService.Metadata.IsDirty)
            return;

        // An unsaved project has an empty path, whose directory is null, so its recovery file goes
        // to the current directory, named after its tab; a saved one is named after its file.
        var filePath = _projectService.Metadata.FilePath;
        var dir = Path.GetDirectoryName(filePath) ?? Environment.CurrentDirectory;
        var name = string.IsNullOrEmpty(filePath) ? _projectService.ActiveSessionId.ToString() : Path.GetFileNameWithoutExtension(filePath);
        var path = Path.Combine(dir, $"{name}.autosave");
        await _serializer.SaveRecoveryAsync(_projectService.Current, path);
    }

    public void Dispose() => _timer?.Dispose();
}
