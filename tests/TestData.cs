using RalriTor.Data;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalriTor.Tests;

/// <summary>One data root for the whole test run, so no test writes into the user's own folder.</summary>
public static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ralritor-tests-" + Environment.ProcessId);

    static TestData() => AppDataRoot.Use(Root);

    /// <summary>A fresh folder under the run's root.</summary>
    public static string NewFolder(string name)
    {
        var dir = AppDataRoot.Folder(name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
