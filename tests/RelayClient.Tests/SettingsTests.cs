/*
 * Checks that the settings window saves its fields through SettingsService, and that Load falls
 * back to defaults when the file is corrupt.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using RelayClient.Settings;
using RelayClient.Startup;
using RelayClient.Windows;

namespace RelayClient.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public void SaveButton_StoresEveryField_AndKeepsTheLogMode()
    {
        // Stores a non-default LogMode first; none of the fields filled in below carries it, so
        // Debug surviving shows the save kept the stored value.
        new SettingsService().Save(new AppSettings { LogMode = LogMode.Debug });

        var window = new SettingsWindow();
        window.FindControl<TextBox>("UriField")!.Text = "ws://127.0.0.1:1/ws";
        window.FindControl<TextBox>("UserField")!.Text = "client-1";
        window.FindControl<TextBox>("StructureField")!.Text = "structure-1";
        window.FindControl<TextBox>("TokenField")!.Text = "token-1";
        window.FindControl<CheckBox>("ShowPrinterDialogCheckBox")!.IsChecked = false;
        window.FindControl<Button>("SaveButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var saved = new SettingsService().Load();
        Assert.Equal("ws://127.0.0.1:1/ws", saved.ServerUri);
        Assert.Equal("client-1", saved.ClientID);
        Assert.Equal("structure-1", saved.StructureId);
        Assert.Equal("token-1", saved.JWTToken);
        Assert.False(saved.ShowPrinterSelectionDialog);
        Assert.Equal(LogMode.Debug, saved.LogMode);
    }

    [Fact]
    public void Load_GivesTheDefaults_WhenTheFileIsUnreadable()
    {
        var service = new SettingsService();
        // Initialize is called before the corrupt content is written, so nothing it does to the
        // file can replace that content.
        service.Initialize();
        File.WriteAllText(Path.Combine(TestEnvironment.AppFolder, "settings.json"), "{ not json");

        var settings = service.Load();

        // Defaults are an empty server URI and the printer dialog turned on.
        Assert.Equal("", settings.ServerUri);
        Assert.True(settings.ShowPrinterSelectionDialog);
    }
}
