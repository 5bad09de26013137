namespace PlasmaNest.Core.Updates;

/// <summary>
/// The version an update offers and where its installer is downloaded from.
/// </summary>
public sealed record AppUpdateInfo(string Version, string InstallerUrl);
