using MemoTree.Services;

// AppSettings.Current is one static instance, so the tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MemoTree.Tests;

internal static class SettingsFolder
{
    // settings.json goes under ApplicationData, which on Linux follows XDG_CONFIG_HOME: a temporary folder here.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTemporaryFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("memotree-config-").FullName);
}

/// <summary>Points the data folder at a temporary folder of the test's own.</summary>
public abstract class DataFolderTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("memotree-").FullName;

    protected DataFolderTest() => AppSettings.Current.DataFolder = Dir;

    protected string DataFile(int docIndex) => Path.Combine(Dir, $"memo_data{docIndex + 1}.json");

    public void Dispose()
    {
        AppSettings.Current.DataFolder = string.Empty;
        Directory.Delete(Dir, recursive: true);
    }
}
