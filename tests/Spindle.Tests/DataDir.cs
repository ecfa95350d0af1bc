using System.Globalization;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Spindle.Tests;

/// <summary>A fresh SPINDLE_DATA_DIR for one test; the variable is process-wide, so tests run one at a time.</summary>
public sealed class DataDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "spindle-test-" + Guid.NewGuid().ToString("N"));

    public DataDir()
    {
        Directory.CreateDirectory(Path);
        Environment.SetEnvironmentVariable("SPINDLE_DATA_DIR", Path);
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SPINDLE_DATA_DIR", null);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch { }
    }
}
