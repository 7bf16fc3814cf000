/*
 * Creates a fresh App with a classic desktop lifetime for each test and inspects the tray it
 * builds. The first menu item holds one sub-item per printer, with the default prefixed by "✓ ".
 * Menu clicks are raised through the native menu bridge, and the icon's Clicked event through
 * reflection. Because the icon is replaced whenever the menu is rebuilt, Tray and PrinterItems are
 * read again after each action.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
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
        // Called directly so the tray and its menu exist before each test.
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
        // Runs pending UI-thread jobs so queued start-up work, such as hiding the main window, has
        // happened before the checks.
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
        // Only the marker is added, so the new mark reads "✓ " followed by the old plain header,
        // which is also the name now stored as default.
        Assert.Equal("✓ " + other.Header, newMark.Header);
        Assert.Equal(other.Header, StoredPrinters().Single(p => p.IsDefault).Name);
    }

    [AvaloniaFact]
    public void ClickOnTheTrayIcon_RescansTheInstalledPrinters()
    {
        // A stale file whose only printer, "gone", is not installed; the rescan must replace it
        // with the real queues.
        File.WriteAllText(PrintersFile, "[{\"Name\":\"gone\",\"IsDefault\":true,\"Status\":\"Unknown\"}]");

        // Reads the Clicked event's delegate from its non-public field and invokes it, standing in
        // for a click on the icon.
        var clicked = (EventHandler?)typeof(TrayIcon)
            .GetField(nameof(TrayIcon.Clicked), BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(Tray);
        clicked!.Invoke(Tray, EventArgs.Empty);

        var names = StoredPrinters().Select(p => p.Name).ToList();
        Assert.Contains("relay-a", names);
        Assert.DoesNotContain("gone", names);
        Assert.Contains(PrinterItems(), i => i.Header!.EndsWith("relay-b"));
    }

    [AvaloniaFact]
    public void About_ShowsTheVersion_AndQuitAsksForConfirmation()
    {
        var opened = new List<Window>();
        using var watch = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));

        ((INativeMenuItemExporterEventsImplBridge)Tray.Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == "À Propos")).RaiseClicked();

        var about = Assert.Single(opened, w => w.Title == "À Propos");
        var panel = (StackPanel)about.Content!;
        Assert.Contains(panel.Children.OfType<TextBlock>(), t => t.Text == "Version 1.0.0.0");
        // Quitter sits in the dialog's Grid; pressing it must open a confirmation window titled
        // Fermeture.
        panel.Children.OfType<Grid>().Single().Children.OfType<Button>().Single(b => (string?)b.Content == "Quitter")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains(opened, w => w.Title == "Fermeture");
    }
}
