namespace PlasmaNest.Core.Settings;

/// <summary>
/// A recently opened project file and when it was opened.
/// </summary>
public sealed record RecentProjectEntry(string FilePath, DateTime OpenedAt);
