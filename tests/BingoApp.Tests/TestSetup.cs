using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BingoApp.Tests;

/// <summary>
/// Runs before any test: outside hosts (licence, update servers) go to a closed port on this
/// machine, and the app's data goes to a temporary folder instead of the real profile.
/// </summary>
internal static class TestSetup
{
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("NO_PROXY", "127.0.0.1,localhost");
        UseFreshProfile();
    }

    /// <summary>Points the app's data folder at a new, empty temporary folder.</summary>
    public static void UseFreshProfile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bingo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }
}
