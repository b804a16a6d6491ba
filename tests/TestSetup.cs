using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CarrierSIM.Tests;

static class TestSetup
{
    /// <summary>The program's data folder (LocalApplicationData on Linux) goes to a fresh temporary folder.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("carriersim-data").FullName);
}
