using System.Reflection;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using RelayClient.PrintersManagement;
using RelayClient.Windows;

namespace RelayClient.Tests;

/// <summary>
/// The tray as App builds it when the desktop lifetime starts; needs the CUPS queues relay-a
/// (default) and relay-b.
/// </summary>
public class TrayTests
{
    private static string PrintersFile => Path.Combine(TestEnvironment.AppFolder, "printers.json");

    private readonly App _app = new() { ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime() };

    public TrayTests()
    {
        _app.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The icon is replaced each time the menu is rebuilt.
    /// </summary>
    private TrayIcon Tray => TrayIcon.GetIcons(_app)!.Single();

    private List<NativeMenuItem> PrinterItems()
        => ((NativeMenuItem)Tray.Menu!.Items[0]).Menu!.Items.Cast<NativeMenuItem>().ToList();

    private static List<PrinterInfo> StoredPrinters()
        => JsonSerializer.Deserialize<List<PrinterInfo>>(File.ReadAllText(PrintersFile))!;

    [AvaloniaFact]
    public void Start_HidesTheMainWindow_AndShowsTheDisconnectedIcon()
    {
        Dispatcher.UIThread.RunJobs();

        Assert.False(((ClassicDesktopStyleApplicationLifetime)_app.ApplicationLifetime!).MainWindow!.IsVisible);
        Assert.Equal("RelayClient Client - Déconnecté", Tray.ToolTipText);
    }

    [AvaloniaFact]
    public void PrintersMenu_MarksTheDefault_AndAClickMakesAnotherOneTheDefault()
    {
        var items = PrinterItems();
        var marked = Assert.Single(items, i => i.Header!.StartsWith("✓ "));
        var other = items.First(i => i != marked);

        ((INativeMenuItemExporterEventsImplBridge)other).RaiseClicked();

        var newMark = Assert.Single(PrinterItems(), i => i.Header!.StartsWith("✓ "));
        Assert.Equal("✓ " + other.Header, newMark.Header);
        Assert.Equal(other.Header, StoredPrinters().Single(p => p.IsDefault).Name);
    }

    [AvaloniaFact]
    public void ClickOnTheTrayIcon_RescansTheInstalledPrinters()
    {
        File.WriteAllText(PrintersFile, "[{\"Name\":\"gone\",\"IsDefault\":true,\"Status\":\"Unknown\"}]");

        var clicked = (EventHandler?)typeof(TrayIcon)
            .GetField(nameof(TrayIcon.Clicked), BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(Tray);
        clicked!.Invoke(Tray, EventArgs.Empty);

        var names = StoredPrinters().Select(p => p.Name).ToList();
        Assert.Contains("relay-a", names);
        Assert.DoesNotContain("gone", names);
        Assert.Contains(PrinterItems(), i => i.Header!.EndsWith("relay-b"));
    }
}
