/*
 * Runs discovery, storage and printing against the CUPS queues, and uses lpstat's completed-job
 * counts to find where a print frame went. ServicesWithDialog takes the current
 * Program.HostInstance, saves the settings and resets the stored default to relay-a, so each print
 * test starts from the same state. Each print is checked by comparing job counts before and after,
 * polled for up to 30 seconds.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using RelayClient.Models;
using RelayClient.PrintersManagement;
using RelayClient.PrintersManagement.Interfaces;
using RelayClient.Receiving.Interfaces;
using RelayClient.Settings;
using RelayClient.Settings.Interfaces;
using RelayClient.Startup;
using RelayClient.Windows;

namespace RelayClient.Tests;

/// <summary>
/// Printing on the real CUPS queues relay-a (the system default) and relay-b.
/// </summary>
public class PrinterTests
{
    private static string PrintersFile => Path.Combine(TestEnvironment.AppFolder, "printers.json");

    /// <summary>
    /// Counts the lines of lpstat's completed list that start with the queue name and a dash; for
    /// example, a line starting "relay-a-12" counts for relay-a and lines for other queues are
    /// skipped.
    /// </summary>
    private static int CompletedJobs(string printer)
    {
        var lpstat = Process.Start(new ProcessStartInfo("lpstat", $"-W completed -o {printer}") { RedirectStandardOutput = true })!;
        var output = lpstat.StandardOutput.ReadToEnd();
        lpstat.WaitForExit();
        return output.Split('\n').Count(line => line.StartsWith(printer + "-"));
    }

    /// <summary>
    /// The saved settings carry only the dialog flag, and relay-a is stored as default, so a
    /// print's outcome does not depend on an earlier test.
    /// </summary>
    private static IServiceProvider ServicesWithDialog(bool showDialog)
    {
        var services = Program.HostInstance!.Services;
        services.GetRequiredService<ISettingsService>().Save(new AppSettings { ShowPrinterSelectionDialog = showDialog });
        services.GetRequiredService<IPrinterStorageService>().setDefautPrinter(new PrinterInfo { Name = "relay-a" });
        return services;
    }

    /// <summary>
    /// A printer frame with an empty DeviceId, whose Message is the text sent to print.
    /// </summary>
    private static DataStreamMessage PrintFrame(string text)
        => new() { Session_Id = "p1", DeviceId = "", DeviceType = "printer", Message = text };

    [Fact]
    public void Discovery_ListsTheQueues_WithTheSystemDefaultFlagged()
    {
        var printers = new WindowsPrinterDiscoveryService().GetInstalledPrinters();

        Assert.True(printers.Single(p => p.Name == "relay-a").IsDefault);
        Assert.False(printers.Single(p => p.Name == "relay-b").IsDefault);
    }

    [Fact]
    public void Storage_SeedsTheFile_ThenKeepsAStoredDefaultThatIsStillInstalled()
    {
        // With no printers.json, constructing the storage must seed it from discovery and take the
        // system default relay-a.
        if (File.Exists(PrintersFile)) File.Delete(PrintersFile);
        var seeded = new PrinterStorageService(new WindowsPrinterDiscoveryService());
        Assert.Equal("relay-a", seeded.getDefautPrinter()!.Name);
        Assert.Contains(seeded.LoadStoredPrinters()!, p => p.Name == "relay-b");

        // A stored default that is still installed wins over the system default, and the reload
        // also lists the other installed queue, relay-a, as non-default.
        File.WriteAllText(PrintersFile, JsonSerializer.Serialize(new[] { new PrinterInfo { Name = "relay-b", IsDefault = true } }));
        var reloaded = new PrinterStorageService(new WindowsPrinterDiscoveryService());

        Assert.Equal("relay-b", reloaded.getDefautPrinter()!.Name);
        Assert.Contains(reloaded.LoadStoredPrinters()!, p => p.Name == "relay-a" && !p.IsDefault);
    }

    [Fact]
    public async Task PrintFrame_WithoutTheDialog_IsPrintedOnTheDefaultPrinter()
    {
        Program.BuildHost([]);
        var services = ServicesWithDialog(false);
        // The wait below passes once exactly one more job has completed on relay-a than this
        // count.
        int before = CompletedJobs("relay-a");

        await services.GetRequiredService<IDataService>().ProcessAsync(PrintFrame("hello"), CancellationToken.None);

        await TestEnvironment.WaitUntil(() => CompletedJobs("relay-a") == before + 1, timeoutSeconds: 30);
    }

    [AvaloniaFact]
    public async Task PrintFrame_WithTheDialog_PrintsOnTheChosenPrinter_AndClosingItCancels()
    {
        var services = ServicesWithDialog(true);
        var dataService = services.GetRequiredService<IDataService>();
        PrintConfirmationWindow? window = null;
        // Records each confirmation window as it opens; disposing the subscription removes the
        // handler.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<PrintConfirmationWindow>((opened, _) => window = opened);
        int beforeA = CompletedJobs("relay-a"), beforeB = CompletedJobs("relay-b");

        var cancelled = dataService.ProcessAsync(PrintFrame("cancelled"), CancellationToken.None);
        await TestEnvironment.WaitUntil(() => window != null);
        // Closing the dialog without confirming must let ProcessAsync finish; the final relay-a
        // check shows nothing was printed for it.
        window!.Close();
        await cancelled;

        window = null;
        var confirmed = dataService.ProcessAsync(PrintFrame("confirmed"), CancellationToken.None);
        await TestEnvironment.WaitUntil(() => window != null);
        var panel = (StackPanel)window!.Content!;
        // Picks relay-b from the window's own printer list and presses its single button to
        // confirm.
        panel.Children.OfType<ComboBox>().Single().SelectedItem = window.Printers.Single(p => p.Name == "relay-b");
        panel.Children.OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await confirmed;

        // Confirming also stores the chosen printer as the new default.
        Assert.Equal("relay-b", services.GetRequiredService<IPrinterStorageService>().getDefautPrinter()!.Name);
        await TestEnvironment.WaitUntil(() => CompletedJobs("relay-b") == beforeB + 1, timeoutSeconds: 30);
        Assert.Equal(beforeA, CompletedJobs("relay-a"));
    }
}
