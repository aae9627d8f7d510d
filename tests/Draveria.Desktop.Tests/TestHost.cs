using System.Runtime.CompilerServices;
using DraveriaServer;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Draveria.Desktop.Tests;

/// <summary>
/// Before any test touches AppConfig: app data goes to a temporary folder and the sign-in stand-in
/// listens on a free loopback port that DRAVERIA_BASE_URL points at.
/// </summary>
internal static class TestHost
{
    public static StandIn Server { get; private set; } = null!;
    public static string DataHome { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        DataHome = Directory.CreateTempSubdirectory("draveria-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", DataHome);
        Server = StandIn.StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("DRAVERIA_BASE_URL", Server.BaseUrl);
    }
}
