using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoundyNative.Tests;

/// <summary>Points the app's stores and its diagnostic log at a temporary folder before any test runs.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// The process id keeps the folders of separate test runs apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "soundy-tests-" + Environment.ProcessId);

    /// <summary>
    /// This runs before any test code, so the services read the redirected folders when they first
    /// start.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        // %LOCALAPPDATA% on Windows, $XDG_DATA_HOME elsewhere.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("SOUNDY_DIAGNOSTIC_LOG", Path.Combine(Root, "diagnostic.log"));
        Environment.SetEnvironmentVariable("SOUNDY_TEST", "1");
    }
}
