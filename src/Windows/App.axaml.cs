/*
 * Runs the desktop app as a system tray client. Startup creates the main window and builds a tray
 * icon whose colour and tooltip follow status strings from a ConnectionManager taken from
 * Program.HostInstance services, then starts an update background service that asks the user
 * through a prompt window. The tray menu holds a printers submenu read from
 * IPrinterStorageService; choosing a printer or clicking the icon tears the tray icon down and
 * rebuilds it with fresh data. The settings, about and exit-confirmation windows are each created
 * on first use, then hidden rather than closed so they can be shown again. Status changes may come
 * from any thread, so icon updates are queued on the UI thread.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RelayClient.Connection;
using RelayClient.Logger;
using RelayClient.Startup;
using System.Reflection;
using RelayClient.PrintersManagement;
using RelayClient.PrintersManagement.Interfaces;
using PelleVia.Update;

namespace RelayClient.Windows;

public class App : Application
{
    // Variables static
    static string _AssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
    /// <summary>
    /// Version read from the running assembly's metadata and shown as "Version x.y.z.w" in the
    /// about window.
    /// </summary>
    static string _SoftVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    /// <summary>
    /// Prefix of every tooltip and of the about window title, e.g. "&lt;assembly name&gt; Client -
    /// Connecté".
    /// </summary>
    static string Title = _AssemblyName + " Client";

    // Connections
    private TrayIcon? _trayIcon;
    /// <summary>
    /// The three icons are reloaded from assets each time SetupTrayIcon runs, and UpdateStatus
    /// swaps between them.
    /// </summary>
    private WindowIcon? _iconRed;      // Déconnecté
    private WindowIcon? _iconOrange;   // Connexion
    private WindowIcon? _iconGreen;    // Connecté
    /// <summary>
    /// Stays null until InitializeConnectionManagerAsync resolves it, so the reset and printer
    /// handlers check it for null first.
    /// </summary>
    private ConnectionManager? _connManager;

    /// <summary>
    /// Built on first click and reused; its Closing handler cancels the close and hides it, so the
    /// same instance lives until the process ends.
    /// </summary>
    private Window? aboutWindow;
    /// <summary>
    /// Same lifecycle as aboutWindow: created on the first "Quitter" click, then only hidden and
    /// shown again.
    /// </summary>
    private Window? closeWindows;

    private SettingsWindow? settingsWin;
    private UpdateBackgroundService? _updateService;
    /// <summary>
    /// Set once in the constructor and used by the printers submenu and the tray click rescan.
    /// </summary>
    private readonly IPrinterStorageService _printerStorageService;

    /// <summary>
    /// The App cannot be built without the shared host: a null HostInstance leaves storage null and
    /// throws, and an unregistered service makes GetRequiredService throw.
    /// </summary>
    public App()
    {
        // Récupérer IPrinterStorageService s'il est enregistré dans la DI partagée
        var sp = Program.HostInstance?.Services;
        // GetRequiredService throws InvalidOperationException when the service is missing, so the
        // null check below only catches the case where there is no host or provider.
        var storage = sp?.GetRequiredService<IPrinterStorageService>();
        if (storage == null)
            throw new Exception("PrinterStorageService not found");

        _printerStorageService = storage;
    }
    public override void Initialize()
    {
        // Loads the XAML half of this partial class; resources and styles it declares are
        // available only after this call.
        AvaloniaXamlLoader.Load(this);

    }
    // Initialisation de l'app
    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets the main window, tray icon and update service; any
        // other lifetime just falls through to the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With OnExplicitShutdown, hiding or closing windows never ends the app; the only way
            // out in this class is the "Oui" button of the exit dialog.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.MainWindow = new MainWindow();
            // The tray icon is built before the connection manager is looked up, so the first
            // UpdateStatus posted by that method finds _trayIcon set; it starts red with
            // "Déconnecté".
            SetupTrayIcon();                            // Initialise l'icône de la barre d'état système
#pragma warning disable CS4014
            // Fire-and-forget: the method is async void and catches its own exceptions, so startup
            // goes on without waiting for the 100 ms delay.
            InitializeConnectionManagerAsync();         // Démarre la connexion
#pragma warning restore CS4014
            // --- Démarrer le service de mise à jour en tâche de fond ---
            var updateService = new UpdateBackgroundService(async (string message, bool isConfirm) => await Dispatcher.UIThread.InvokeAsync(async () =>
                                {
                                    // Each prompt from the update service runs on the UI thread,
                                    // shows a new UpdatePromptWindow and hands the window's
                                    // ResultTask outcome back to the service.
                                    var win = new PelleVia.Update.UpdatePromptWindow(message, isConfirm: isConfirm);
                                    win.Show();
                                    return await win.ResultTask;
                                }));
            // The returned task is discarded and given no cancellation token, so the service runs
            // until it stops by itself or the process exits, and its faults are not observed here.
            _ = updateService.StartAsync(CancellationToken.None);
        }

        base.OnFrameworkInitializationCompleted();
    }
    /// <summary>
    /// Waits briefly, resolves the connection manager, subscribes to its status events and applies
    /// its current status once to the tray icon.
    /// </summary>
    private async void InitializeConnectionManagerAsync()
    {
        try
        {
            // Attendre 100ms pour que le host soit complètement démarré
            await Task.Delay(100);

            // GetService, unlike GetRequiredService, returns null when the type is not registered,
            // which leads to the warning branch instead of an exception.
            _connManager = Program.HostInstance?.Services.GetService<ConnectionManager>();
            if (_connManager != null)
            {
                // Subscribing before reading CurrentStatus means a status that was set before this
                // point is still shown, and any later change arrives through OnStatusChanged.
                _connManager.StatusChanged += OnStatusChanged;

                // Vérifier le statut actuel immédiatement
                var currentStatus = _connManager.CurrentStatus;
                AppLogger.Console($"Initial status check: {currentStatus}");

                // Mettre à jour l'icône
                Dispatcher.UIThread.Post(() =>
                {
                    // Post queues the update on the UI thread, where the tray icon must be
                    // changed.
                    UpdateStatus(currentStatus);
                    AppLogger.Console($"TrayIcon updated to: {currentStatus}");
                });
            }
            else { AppLogger.Default($"WARNING: ConnectionManager not found!"); }
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex, "Error initializing ConnectionManager");
        }
    }
    /// <summary>
    /// StatusChanged may be raised on a background thread, so the icon change is posted to the UI
    /// thread instead of being run inline.
    /// </summary>
    private void OnStatusChanged(string status)
    {
        AppLogger.Console($"Status changed event received: {status}");
        // Changer l'icono en fonction du statut
        Dispatcher.UIThread.Post(() =>
        {
            UpdateStatus(status);
        });
    }

    // Init TrayIcon
    private void SetupTrayIcon()
    {
        // On a rebuild, the old icon is taken out of the application's tray collection and
        // disposed first, so only one tray icon is ever visible.
        if (_trayIcon != null)
        {
            var _icons = TrayIcon.GetIcons(this);
            _icons?.Remove(_trayIcon);
            _trayIcon.Dispose();
            _trayIcon = null;
        }
        try
        {
            // Charger les icônes en une seule fois
            _iconRed = new WindowIcon(AssetLoader.Open(new Uri($"avares://{_AssemblyName}/Assets/Red_icon.png")));
            // The asset URIs are built from the assembly name; if any image fails to load, the
            // catch below logs it, and after a rebuild _trayIcon stays null, so UpdateStatus only
            // logs a warning.
            _iconOrange = new WindowIcon(AssetLoader.Open(new Uri($"avares://{_AssemblyName}/Assets/Yellow_icon.png")));
            _iconGreen = new WindowIcon(AssetLoader.Open(new Uri($"avares://{_AssemblyName}/Assets/Green_icon.png")));

            // ── SOUS-MENU : Imprimantes ──────────────────────────────
            var printersMenu = BuildPrintersMenu();

            // Menu
            var menu = new NativeMenu();
            var reset_item = new NativeMenuItem("Réinitialiser");
            reset_item.Click += OnResetClick;
            var settings_item = new NativeMenuItem("Paramètres");
            settings_item.Click += OnSettingsClick;
            var separator = new NativeMenuItemSeparator();
            var title_menu = new NativeMenuItem("À Propos");
            title_menu.Click += OnTitleClick;

            // The menu order is the printers submenu, Réinitialiser, Paramètres, a separator, then
            // À Propos.
            menu.Items.Add(printersMenu);
            menu.Items.Add(reset_item);
            menu.Items.Add(settings_item);
            menu.Items.Add(separator);
            menu.Items.Add(title_menu);

            // A freshly built icon always starts red and "Déconnecté", whatever the connection
            // state; updateDefautPrinter calls UpdateStatus afterwards to restore the real state.
            _trayIcon = new TrayIcon
            {
                Icon = _iconRed,
                ToolTipText = Title + " - " + "Déconnecté",
                Menu = menu
            };
            // A left click on the icon rescans the printers and rebuilds this whole icon through
            // TrayIconClicked.
            _trayIcon.Clicked += TrayIconClicked;


            // Tray icons are held in a TrayIcons collection attached to the Application; it is
            // created and attached the first time, then reused on every rebuild.
            var icons = TrayIcon.GetIcons(this);
            if (icons == null)
            {
                icons = new TrayIcons();
                TrayIcon.SetIcons(this, icons);
            }
            icons.Add(_trayIcon);
            AppLogger.Console($"TrayIcon initialized");
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex, "Error setting up TrayIcon");
        }
    }
    // Change l'icone en fonction du status reçu
    public void UpdateStatus(string status)
    {
        // Errors are logged and swallowed so that a failed icon change never reaches the
        // dispatcher or the event source.
        try
        {
            if (_trayIcon == null)
            {
                AppLogger.Default($"WARNING: TrayIcon is null, cannot update status");
                return;
            }
            // Matching ignores case and treats null as disconnected: "Connected" gives green and
            // "Connecté", "CONNECTING" gives orange and "Connexion...", and null or any other text
            // such as "error" gives red and "Déconnecté".
            string _status = status?.ToLower() ?? "disconnected";

            string tooltip;
            _trayIcon.Icon = _status switch
            {
                "connected" => _iconGreen,
                "connecting" => _iconOrange,
                _ => _iconRed
            };

            tooltip = _status switch
            {
                "connected" => "Connecté",
                "connecting" => "Connexion...",
                _ => "Déconnecté"
            };

            // The tooltip is rebuilt in full each time, e.g. "<assembly name> Client -
            // Connexion...".
            _trayIcon.ToolTipText = Title + " - " + tooltip;
            AppLogger.Console($"Icon updated to: {tooltip}");
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex, "Error updating status");
        }
    }
    // Clique sur le menu reset
    private void OnResetClick(object? sender, EventArgs e)
    {
        try
        {
            AppLogger.Console("Reset clicked");
            if (_connManager != null)
            {
                // Only asks the manager to reconnect; the new colour then arrives through the
                // StatusChanged subscription, not from this handler.
                _connManager.ForceReconnect();
            }
            else { AppLogger.Default($"WARNING: ConnectionManager not available for reset"); }
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex, "Error on reset");
        }
    }
    // Clique sur le menu settings
    private void OnSettingsClick(object? sender, EventArgs e)
    {
        try
        {
            // The settings window is built once; its Closing handler cancels the close and hides
            // it, so later clicks show the same instance with its state kept.
            if (settingsWin == null)
            {
                AppLogger.Console("Settings clicked");
                settingsWin = new SettingsWindow();
                settingsWin.Closing += (_, args) =>
                {
                    args.Cancel = true;
                    settingsWin.Hide();
                };
                settingsWin.Show();
                settingsWin.Activate();
            }
            else
            {
                settingsWin.Show();
                settingsWin.Activate();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex, "Error opening settings");
        }
    }
    // Clique sur le titre 
    private void OnTitleClick(object? sender, EventArgs e)
    {
        // Both branches end with Show plus Activate, so a window that is already open is brought
        // to the front instead of opened a second time.
        if (aboutWindow == null)
        {
            try
            {
                AppLogger.Console("Title clicked - showing about window");

                // Fixed 400x350 non-resizable window, centred on screen, with all content built in
                // code below.
                aboutWindow = new Window
                {
                    Title = "À Propos",
                    Width = 400,
                    Height = 350,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    CanResize = false
                };

                // Contenu de la fenêtre
                var panel = new StackPanel
                {
                    Margin = new Avalonia.Thickness(20),
                    Spacing = 15
                };

                // ✅ Placer l'image en PREMIER
                var avaloniaImage = new Image
                {
                    Source = new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(new Uri($"avares://{_AssemblyName}/Assets/Icone-Minefen.png"))),
                    Width = 80,
                    Height = 80,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                };
                panel.Children.Add(avaloniaImage);

                // Titre
                var textTitre = new TextBlock
                {
                    Text = $"Minefen - {Title}",
                    FontSize = 20,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                };
                panel.Children.Add(textTitre);

                // Version
                var textVersion = new TextBlock
                {
                    Text = $"Version {_SoftVersion}",
                    FontSize = 14,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Foreground = Avalonia.Media.Brushes.Gray
                };
                panel.Children.Add(textVersion);
                panel.Children.Add(new Separator { Margin = new Avalonia.Thickness(0, 10, 0, 10) });

                // Copyright
                var copyright = new TextBlock
                {
                    Text = $"© {DateTime.Now.Year} Minefen. Tous droits réservés.",
                    FontSize = 12,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Foreground = Avalonia.Media.Brushes.Gray
                };
                panel.Children.Add(copyright);

                // ✅ Bouton Quitter
                var exitButton = new Button
                {
                    Content = "Quitter",
                    Width = 100,
                    Height = 35,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 10, 0, 0),
                    Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
                    Background = Avalonia.Media.Brush.Parse("#253451"),
                    Foreground = Avalonia.Media.Brushes.White,
                    FontWeight = Avalonia.Media.FontWeight.Bold
                };
                var backButton = new Button
                {
                    Content = "Retour",
                    Width = 100,
                    Height = 35,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 10, 0, 0),
                    Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
                    Background = Avalonia.Media.Brush.Parse("#253451"),
                    Foreground = Avalonia.Media.Brushes.White,
                    FontWeight = Avalonia.Media.FontWeight.Bold
                };

                // Grille pour les boutons

                var buttonGrid = new Grid
                {
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 10, 0, 0)
                };
                // Three columns: Retour in an auto-sized column, an 80-pixel empty spacer, then
                // Quitter in another auto-sized column.
                buttonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));  // Bouton Retour
                buttonGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(80))); // Espace
                buttonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto)); // Bouton Quitter

                Grid.SetColumn(backButton, 0);
                Grid.SetColumn(exitButton, 2);

                buttonGrid.Children.Add(backButton);
                buttonGrid.Children.Add(exitButton);
                panel.Children.Add(buttonGrid);

                // Événements
                backButton.Click += (s, args) =>
                {
                    // Retour only hides the window; the instance is kept for the next À Propos
                    // click.
                    aboutWindow.Hide();
                };

                // Quitter does not exit directly; it opens the confirmation window built by
                // ExitWindows.
                exitButton.Click += ExitWindows;

                // Configuration
                aboutWindow.Content = panel;
                // Closing with the window's close button is turned into a hide, so aboutWindow
                // never refers to a closed window that could not be shown again.
                aboutWindow.Closing += (_, args) =>
                {
                    args.Cancel = true;
                    aboutWindow.Hide();
                };

                // Afficher
                aboutWindow.Show();
                aboutWindow.Activate();
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "Error showing about window");
            }
        }
        else
        {
            aboutWindow.Show();
            aboutWindow.Activate();
        }
    }
    // Fenêtre pour clique sur quitter
    private void ExitWindows(object? sender, EventArgs e)
    {
        // Builds the confirmation dialog once, the same way as the about window, then shows and
        // activates it.
        if (closeWindows == null)
        {
            try
            {
                closeWindows = new Window
                {
                    Title = "Fermeture",
                    Width = 300,
                    Height = 120,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    CanResize = false,
                    FontFamily = new Avalonia.Media.FontFamily("Arial")
                };

                // Contenu de la fenêtre
                var panel = new StackPanel
                {
                    Margin = new Avalonia.Thickness(20),
                    Spacing = 5
                };

                var textBlockExit1 = new TextBlock
                {
                    Text = "Etes vous sur de vouloir fermer l'application",
                    FontSize = 12,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    FontFamily = new Avalonia.Media.FontFamily("Arial"),
                };
                panel.Children.Add(textBlockExit1);

                var textBlockExit2 = new TextBlock
                {
                    Text = "et stopper l'interface Bastion Minefen...",
                    FontSize = 12,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    FontFamily = new Avalonia.Media.FontFamily("Arial"),
                };
                panel.Children.Add(textBlockExit2);

                var yesButton = new Button
                {
                    Content = "Oui",
                    Width = 100,
                    Height = 35,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 5, 0, 0),
                    Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
                    Background = Avalonia.Media.Brush.Parse("#253451"),
                    Foreground = Avalonia.Media.Brushes.White,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    FontFamily = new Avalonia.Media.FontFamily("Arial")
                };
                var noButton = new Button
                {
                    Content = "Non",
                    Width = 100,
                    Height = 35,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 5, 0, 0),
                    Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
                    Background = Avalonia.Media.Brush.Parse("#253451"),
                    Foreground = Avalonia.Media.Brushes.White,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    FontFamily = new Avalonia.Media.FontFamily("Arial")
                };


                var buttonPanelGrid = new Grid
                {
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 5, 0, 0)
                };

                buttonPanelGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));  // Bouton Oui
                // A 40-pixel spacer sits between the Oui and Non columns, half the gap used in the
                // about window.
                buttonPanelGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(40)));  // Espace plus petit
                buttonPanelGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));  // Bouton Non

                Grid.SetColumn(yesButton, 0);  // Colonne 0
                Grid.SetColumn(noButton, 2);   // Colonne 2 (après l'espace)

                buttonPanelGrid.Children.Add(yesButton);
                buttonPanelGrid.Children.Add(noButton);
                panel.Children.Add(buttonPanelGrid);


                // Événements
                noButton.Click += (s, args) =>
                {
                    // Non just hides the dialog and the app keeps running in the tray.
                    closeWindows.Hide();
                };

                yesButton.Click += (s, args) =>
                {
                    // Environment.Exit ends the process at once with exit code 0, without going
                    // through the desktop lifetime's shutdown, which OnExplicitShutdown would
                    // otherwise wait for.
                    Environment.Exit(0);
                };

                // Configuration
                closeWindows.Content = panel;
                // As with the other windows, the close button hides the dialog so the cached
                // instance stays usable.
                closeWindows.Closing += (_, args) =>
                {
                    args.Cancel = true;
                    closeWindows.Hide();
                };

                // Afficher
                closeWindows.Show();
                closeWindows.Activate();
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "Error showing exit confirmation window");
            }
        }
        else
        {
            closeWindows.Show();
            closeWindows.Activate();
        }
    }
    #region Gestion imprimante
    /// <summary>
    /// Construit le sous-menu « Imprimantes » à partir du cache.
    /// </summary>
    private NativeMenuItem BuildPrintersMenu()
    {
        // The submenu is attached only when at least one printer exists, so an empty list gives a
        // plain "Imprimantes" entry with no children.
        var item = new NativeMenuItem("Imprimantes");

        try
        {
            var printers = _printerStorageService.LoadStoredPrinters();
            var def = _printerStorageService.getDefautPrinter();

            foreach (var printer in printers)
            {
                // The default printer is found with Equals and shown with a leading checkmark,
                // e.g. "✓ Office" against plain "Lab".
                var title = printer.Equals(def) ? $"✓ {printer.Name}" : printer.Name;
                var printerItem = new NativeMenuItem(title);
                // A foreach variable is fresh for each pass in C#, so every menu entry sets its
                // own printer as the default.
                printerItem.Click += (_, __) => updateDefautPrinter(printer);
                item.Menu ??= new NativeMenu();

                item.Menu.Items.Add(printerItem);
            }
        }
        catch (Exception ex)
        {
            // On a load failure, the item is still returned with whatever entries were added
            // before the exception.
            AppLogger.Error(ex, "Erreur chargement menu imprimantes");
        }

        return item; // <= on renvoie l’item qui deviendra sous-menu
    }

    /// <summary>
    /// Fixe l’imprimante par défaut puis reconstruit la boîte de menu.
    /// </summary>
    private void updateDefautPrinter(PrinterInfo printer)
    {
        try
        {
            // The storage call reports success as a bool; only a success is logged, but the menu
            // is rebuilt either way.
            if (_printerStorageService.setDefautPrinter(printer))
            {
                AppLogger.Technical($"Imprimante par defaut définie : {printer.Name}");
            }

            // Rebuilding the whole tray icon moves the checkmark; because the new icon starts red,
            // the current connection status is applied again right after.
            SetupTrayIcon();
            if (_connManager != null)
            {
                UpdateStatus(_connManager.CurrentStatus);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex, "Erreur définition imprimante par défaut");
        }
    }
    #endregion

    /// <summary>
    /// Clic sur l’icône : on lance un scan de la liste des imprimantes puis on reconstruit
    /// notre menu avec la liste à jour.
    /// </summary>
    private void TrayIconClicked(object? sender, EventArgs e)
    {
        try
        {
            // Nothing is rescanned while no tray icon exists, for example after a failed rebuild.
            if (_trayIcon == null) return;

            // Refreshes the stored printer names and states before the menu is read back from
            // storage.
            _printerStorageService.UpdatePrinterNameAndStatus();    // scanner actif
            // The rebuilt icon starts in the red disconnected state, and no UpdateStatus call
            // follows here.
            SetupTrayIcon();                  // reconstruit le menu avec la liste à jour
            AppLogger.Console("Tray menu refreshed");
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex, "Erreur refresh tray menu");
        }
    }
}
