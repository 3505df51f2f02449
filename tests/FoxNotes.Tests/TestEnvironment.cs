using System.Runtime.CompilerServices;

namespace FoxNotes.Tests;

internal static class TestEnvironment
{
    // Preferences and secure storage live under XDG_CONFIG_HOME: every test run gets its own.
    [ModuleInitializer]
    internal static void PointConfigAtTempFolder()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewTempFolder("config"));
    }

    internal static string NewTempFolder(string name)
    {
        var path = Path.Combine(Path.GetTempPath(), "foxnotes-tests", $"{name}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);
        return path;
    }
}
