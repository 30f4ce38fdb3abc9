using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bleeps.Tests;

/// <summary>One temporary settings folder for the whole run, in place of the user's own:
/// Mono takes ApplicationData from XDG_CONFIG_HOME at every call.</summary>
static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "bleeps-tests-" + Guid.NewGuid().ToString("N"));

    static TestEnv()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
    }

    public static void Init() { }

    /// <summary>Runs the message loop for a while, so that timers, BeginInvoke and painting happen.</summary>
    public static void Pump(int ms, Func<bool>? until = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms && !(until?.Invoke() ?? false)) { Application.DoEvents(); Thread.Sleep(10); }
    }
}
