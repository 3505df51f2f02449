using System.Runtime.CompilerServices;

// The tests share one preferences store (and, for the UI, one app): they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FoxNotes.Tests;

internal static class TestEnvironment
{
    // Preferences and secure storage live under XDG_CONFIG_HOME: every test run gets its own.
    private static readonly string RunRoot = Path.Combine(Path.GetTempPath(), "foxnotes-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs before any test, so preferences are never read from the real user config.
    /// </summary>
    [ModuleInitializer]
    internal static void PointConfigAtTempFolder()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewTempFolder("config"));
        // Removes every folder made by NewTempFolder in this run.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(RunRoot, recursive: true);
    }

    internal static string NewTempFolder(string name)
    {
        // The GUID suffix keeps two folders with the same name from colliding.
        var path = Path.Combine(RunRoot, $"{name}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);
        return path;
    }
}
