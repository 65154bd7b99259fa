using System.Runtime.CompilerServices;

namespace WelbeTia.Tests;

/// <summary>
/// Points the per-user data folders at a fresh temporary folder before any test runs, so the
/// settings files that the program keeps there are the tests' own.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "welbetia-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
    }
}
