/*
 * Builds the host as the program does and checks its registrations, the static host, a parsed
 * option and the settings file it creates.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RelayClient.Connection;
using RelayClient.PrintersManagement.Interfaces;
using RelayClient.Startup;

namespace RelayClient.Tests;

public class StartupTests
{
    [Fact]
    public void BuildHost_RunsConnectionManagerAsHostedService_AndServesThePrinterStorage()
    {
        // "--timelapseUpdate 5" must end up in Program.timelapseUpdate.
        var host = Program.BuildHost(["--timelapseUpdate", "5"]);

        var manager = host.Services.GetRequiredService<ConnectionManager>();
        // The hosted service and the directly resolved ConnectionManager must be one instance.
        Assert.Same(manager, host.Services.GetServices<IHostedService>().OfType<ConnectionManager>().Single());
        Assert.NotNull(host.Services.GetRequiredService<IPrinterStorageService>());
        Assert.Same(host, Program.HostInstance);
        Assert.True(File.Exists(Path.Combine(TestEnvironment.AppFolder, "settings.json")));
        Assert.Equal(5, Program.timelapseUpdate);
    }
}
