/*
 * Starts the client. Main builds and starts the generic host, which runs ConnectionManager as a
 * hosted service, then runs the Avalonia desktop app on the same thread until the app exits.
 * BuildHost registers the services as singletons and builds the host. It then creates
 * settings.json if needed and reads it for the log mode and the logger's structure id. Last, it
 * reads the update link and the check interval from configuration.
 */
using Avalonia;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RelayClient.Ack;
using RelayClient.Ack.Interfaces;
using RelayClient.Communication;
using RelayClient.Communication.Interfaces;
using RelayClient.Connection;
using RelayClient.Connection.Interfaces;
using RelayClient.Connection.Tcp;
using RelayClient.Handshake;
using RelayClient.Handshake.Interfaces;
using RelayClient.Heartbeat;
using RelayClient.Heartbeat.Interfaces;
using RelayClient.Jwt;
using RelayClient.Jwt.Interfaces;
using RelayClient.Logger;
using RelayClient.PrintersManagement;
using RelayClient.PrintersManagement.Interfaces;
using RelayClient.Receiving;
using RelayClient.Receiving.Interfaces;
using RelayClient.Reconnection;
using RelayClient.Reconnection.Interfaces;
using RelayClient.Settings;
using RelayClient.Settings.Interfaces;
using RelayClient.Windows;
using System;

namespace RelayClient.Startup;

public enum LogMode
{
    Off,
    Debug
}

public static class Program
{
    /// <summary>
    /// The host holding every service; App and the windows resolve their services from it.
    /// </summary>
    public static IHost? HostInstance { get; private set; }

    /// <summary>
    /// BuildHost sets this from settings.json; it stays Off until then.
    /// </summary>
    public static LogMode logMode = LogMode.Off;

    /// <summary>
    /// URL of the remote version file (appsettings.json, or --linkVersion on the command line).
    /// </summary>
    public static string linkVersion = "";

    /// <summary>
    /// Minutes between two update checks (appsettings.json, or --timelapseUpdate on the command line).
    /// </summary>
    public static int timelapseUpdate = 60;

    /// <summary>
    /// UI on Windows needs the main thread to be a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var host = BuildHost(args);
        // Start runs the hosted services' startup before the UI loop below takes over this thread.
        host.Start();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Builds the host with every service, then reads the settings and the update configuration.
    /// </summary>
    public static IHost BuildHost(string[] args)
    {
        // With the content root set to the executable's folder, appsettings.json is found beside
        // the binary and not in the working directory. The args are added as command-line
        // configuration, which overrides that file.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        var services = builder.Services;
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IJwtStore, JwtStore>();
        services.AddSingleton<IWebSocketClient, WebSocketClient>();
        services.AddSingleton<IHandshakeService, HandshakeService>();
        services.AddSingleton<IAckService, AckService>();
        services.AddSingleton<IHeartbeatService, HeartbeatService>();
        services.AddSingleton<IReconnectPolicy, ReconnectPolicy>();
        services.AddSingleton<IMessageReceiver, MessageReceiver>();
        services.AddSingleton<IMessageDispatcher, MessageDispatcher>();
        services.AddSingleton<IDataService, DataService>();
        services.AddSingleton<SessionContext>();
        services.AddSingleton<ITcpManager, TcpManager>();
        services.AddSingleton<IPrinterDiscoveryService, WindowsPrinterDiscoveryService>();
        services.AddSingleton<IPrinterStorageService, PrinterStorageService>();
        services.AddSingleton<ConnectionManager>();
        // The hosted service resolves the same singleton, so code that injects ConnectionManager
        // sees the running instance.
        services.AddHostedService(sp => sp.GetRequiredService<ConnectionManager>());

        // Settings are read only after Build, because SettingsService comes from the built
        // container.
        HostInstance = builder.Build();

        var settingsService = HostInstance.Services.GetRequiredService<ISettingsService>();
        settingsService.Initialize();
        var settings = settingsService.Load();
        logMode = settings.LogMode;
        AppLogger.Initialize(settings.StructureId);

        // Configuration keys ignore case, so --linkVersion on the command line or linkVersion in
        // appsettings.json both end up here. With neither, the empty default stays.
        linkVersion = builder.Configuration["linkVersion"] ?? linkVersion;
        // A value that does not convert to int throws here; it does not fall back to 60.
        timelapseUpdate = builder.Configuration.GetValue("timelapseUpdate", timelapseUpdate);

        return HostInstance;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
