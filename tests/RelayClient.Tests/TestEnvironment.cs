using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using RelayClient.Startup;
using RelayClient.Tests;
using RelayClient.Windows;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RelayClient.Tests;

/// <summary>
/// Every test runs with LocalApplicationData in a temporary folder, so the user's settings.json
/// and printers.json are never touched.
/// </summary>
public static class TestEnvironment
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "relayclient-tests-" + Guid.NewGuid().ToString("N"));

    public static string AppFolder => Path.Combine(DataHome, "RelayClient");

    [ModuleInitializer]
    public static void Initialize()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    /// <summary>
    /// A loopback port nothing listens on.
    /// </summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls until the condition holds, or fails after the timeout.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int timeoutSeconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "condition not met in time");
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// For each test, builds the host as Program does, then the App on the headless platform.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure(() =>
            {
                Program.BuildHost(["--linkVersion", $"http://127.0.0.1:{TestEnvironment.FreePort()}/version.json"]);
                return new App();
            })
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
