/*
 * Shows the client's connection settings in a window and writes edits back through the settings
 * service. Stored values are copied into named text fields and a checkbox. Saving builds a new
 * settings object from the controls, stores it, asks the connection manager to reconnect and hides
 * the window. Cancel and closing reload the stored values instead.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RelayClient.Settings.Interfaces;
using RelayClient.Connection;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Microsoft.Extensions.DependencyInjection;
using RelayClient.Logger;

namespace RelayClient.Windows;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Required: the constructor throws if the host is missing or the service is not registered.
    /// </summary>
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Optional: GetService returns null when no manager is registered, and Save then skips the
    /// reconnect.
    /// </summary>
    private readonly ConnectionManager? _connectionManager;

    public SettingsWindow()
    {
        // This has to run first, because the logo, cursor and settings steps below look up the
        // named controls that it creates.
        InitializeComponent();
        LoadLogo();
        SetupButtonCursors();

        var host = Startup.Program.HostInstance;
        _settingsService = host?.Services.GetRequiredService<ISettingsService>()
                           ?? throw new Exception("SettingsService not found");

        _connectionManager = host?.Services.GetService<ConnectionManager>();

        var assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
        Title = $"Minefen - Paramètres {assemblyName} Client";

        LoadSettings();
        // Closing only hides the window (App cancels it): the discarded edits are dropped as on Cancel.
        Closing += (_, _) => LoadSettings();
    }
    private void LoadLogo()
    {
        try
        {
            var assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            AppLogger.Console($"Trying to load logo with assembly name: {assemblyName}");

            // The avares URI names an asset embedded in the running assembly. If the asset is
            // missing, AssetLoader.Open throws, the catch logs it and the image stays empty.
            var uri = new Uri($"avares://{assemblyName}/Assets/Icone-Minefen.png");
            AppLogger.Console($"Logo URI: {uri}");

            var logoImage = this.FindControl<Image>("LogoImage");
            if (logoImage != null)
            {
                logoImage.Source = new Bitmap(AssetLoader.Open(uri));
                AppLogger.Console("Logo loaded successfully");
            }
            else
            {
                AppLogger.Default("WARNING: LogoImage control not found");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex, "[SETTINGS] ERROR loading logo");
        }
    }
    private void LoadSettings()
    {
        // Each field is overwritten from the stored settings, so any edits that were not saved are
        // lost.
        var s = _settingsService.Load();
        this.FindControl<TextBox>("UriField").Text = s.ServerUri;
        this.FindControl<TextBox>("UserField").Text = s.ClientID;
        this.FindControl<TextBox>("StructureField").Text = s.StructureId;
        this.FindControl<TextBox>("TokenField").Text = s.JWTToken;
        this.FindControl<CheckBox>("ShowPrinterDialogCheckBox").IsChecked = s.ShowPrinterSelectionDialog;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // Loaded only to carry LogMode over, since the window has no control for it.
        var currentSettings = _settingsService.Load();

        // A missing control or a null text becomes an empty string. An unchecked or indeterminate
        // checkbox gives false.
        var s = new RelayClient.Settings.AppSettings
        {
            ServerUri = this.FindControl<TextBox>("UriField")?.Text ?? "",
            ClientID = this.FindControl<TextBox>("UserField")?.Text ?? "",
            StructureId = this.FindControl<TextBox>("StructureField")?.Text ?? "",
            JWTToken = this.FindControl<TextBox>("TokenField")?.Text ?? "",
            LogMode = currentSettings.LogMode,

            ShowPrinterSelectionDialog = this.FindControl<CheckBox>("ShowPrinterDialogCheckBox")?.IsChecked ?? false
        };

        _settingsService.Save(s);
        // Reconnecting lets the new server URI, IDs and token take effect at once.
        _connectionManager?.ForceReconnect();
        this.Hide();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // The window is shown again later, so the fields go back to the stored settings.
        LoadSettings();
        this.Hide();
    }

    private void SetupButtonCursors()
    {
        var cancelButton = this.FindControl<Button>("CancelButton");
        var saveButton = this.FindControl<Button>("SaveButton");

        if (cancelButton != null)
        {
            // The hand cursor is set on the whole window while the pointer is over the button, and
            // the default cursor comes back when the pointer leaves.
            cancelButton.PointerEntered += (s, e) => this.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
            cancelButton.PointerExited += (s, e) => this.Cursor = Avalonia.Input.Cursor.Default;
        }

        if (saveButton != null)
        {
            saveButton.PointerEntered += (s, e) => this.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
            saveButton.PointerExited += (s, e) => this.Cursor = Avalonia.Input.Cursor.Default;
        }
    }
}
