namespace BelleVio.Tests;

/// <summary>A fresh temporary folder for each test, removed afterwards.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("bellevio-").FullName;

    public void Dispose() => Directory.Delete(Folder, true);
}
