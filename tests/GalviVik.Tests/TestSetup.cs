using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalviVik.Tests;

// Every test run gets its own data folder and HOME, so nothing touches a real profile.
static class TestSetup
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "galvivik-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "home", ".config"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "home", ".config"));
        Environment.SetEnvironmentVariable("ZENDETRO_DATA_DIR", Path.Combine(Root, "data"));
        // Diag modes' temp folders stay inside the run; the remote log is flushed only when a test asks.
        Environment.SetEnvironmentVariable("TMPDIR", Root);
        Environment.SetEnvironmentVariable("ZENDETRO_LOG_NOFLUSH", "1");
        AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(Root, true); } catch { } };
    }

    /// <summary>A fresh, empty data folder for one test.</summary>
    public static string FreshDataDir()
    {
        var dir = Path.Combine(Root, "data-" + Guid.NewGuid().ToString("N")[..8]);
        Environment.SetEnvironmentVariable("ZENDETRO_DATA_DIR", dir);
        return dir;
    }
}
