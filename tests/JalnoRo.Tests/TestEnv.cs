using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalnoRo.Tests;

/// <summary>Gives the whole test run its own data folder, so tests never touch a real installation.</summary>
public static class TestEnv
{
    public static string DataDir { get; } = Path.Combine(Path.GetTempPath(), "jalnoro-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    public static void Init()
    {
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("JALNORO_DATA_DIR", DataDir);
    }
}
