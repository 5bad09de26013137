namespace PlasmaNest.Tests;

/// <summary>
/// A fresh folder under the system temp path, removed on dispose.
/// </summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("plasmanest-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
