/*
 * Update contract in steps: CheckLatestAsync may yield null, IsNewerThanCurrent compares that info
 * with a version string, and DownloadInstallerAsync returns a path string of the kind
 * LaunchInstaller takes.
 */
using PlasmaNest.Core.Updates;

namespace PlasmaNest.Core.Interfaces;

public interface IAppUpdateService
{
    string ManifestUrl { get; }

    Task<AppUpdateInfo?> CheckLatestAsync(CancellationToken cancellationToken = default);
    bool IsNewerThanCurrent(AppUpdateInfo info, string currentVersion);
    Task<string> DownloadInstallerAsync(
        AppUpdateInfo info,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
    void LaunchInstaller(string installerPath);
}
