using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RelayClient.PrintersManagement;
using RelayClient.PrintersManagement.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace RelayClient.Windows;

/// <summary>
/// Fenêtre de confirmation modale affichée avant une impression.
/// Propose un menu déroulant des imprimantes et un décompte automatique de 10 secondes.
/// </summary>
public class PrintConfirmationWindow : Window, INotifyPropertyChanged
{
    private readonly TaskCompletionSource<bool> _tcs = new();
    private readonly IPrinterStorageService? _storageService;
    private readonly DispatcherTimer _timer;

    private readonly ComboBox _printerComboBox;
    private readonly TextBlock _countdownText;

    private int _countdown = 10;
    private string _countdownMessage = string.Empty;

    /// <summary>
    /// Retourne la Task asynchrone permettant d'attendre le résultat de l'utilisateur.
    /// </summary>
    public Task<bool> ResultTask => _tcs.Task;

    /// <summary>
    /// Collection liée au ComboBox pour afficher les imprimantes chargées depuis le Storage.
    /// </summary>
    public ObservableCollection<PrinterInfo> Printers { get; }

    /// <summary>
    /// L'imprimante actuellement sélectionnée dans le menu déroulant.
    /// </summary>
    public PrinterInfo? SelectedPrinter { get; set; }

    /// <summary>
    /// Message de décompte mis à jour toutes les secondes.
    /// </summary>
    public string CountdownMessage
    {
        get => _countdownMessage;
        set
        {
            _countdownMessage = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Constructeur initialisant l'interface utilisateur en C# pur (sans Xaml).
    /// </summary>
    /// <param name="storageService">Service de stockage des imprimantes.</param>
    public PrintConfirmationWindow(IPrinterStorageService storageService)
    {
        var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        // 1. Initialisation des services et états
        _storageService = storageService;
        var printers = _storageService.LoadStoredPrinters();
        Printers = new ObservableCollection<PrinterInfo>(printers);
        // The stored default is used first, then the first stored printer; with an empty list
        // SelectedPrinter stays null and nothing is saved on confirm.
        SelectedPrinter = _storageService.getDefautPrinter() ?? printers.FirstOrDefault();

        // 2. Configuration des propriétés de la fenêtre
        Title = assemblyName + " - Confirmation d'impression";
        Width = 450;
        SizeToContent = SizeToContent.Height; // La hauteur s'ajuste automatiquement
        CanResize = false;
        Topmost = true;  // Toujours affichée par dessus les autres fenêtres
        FontFamily = new FontFamily("Arial");

        // Calculer la position en bas à droite d'écran
        WindowStartupLocation = WindowStartupLocation.Manual; // Désactive le centrage automatique
        Opened += (s, e) =>
        {
            // Falls back to the first screen when no primary screen is reported; with no screen at
            // all, the default position is kept.
            var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
            if (screen != null)
            {
                var bounds = screen.WorkingArea;

                // Compenser le scaling Windows (DPI)
                double scaling = screen.Scaling;

                // FrameSize includes the window decorations when available; Bounds.Size is only
                // the client area and is used as a fallback.
                var windowSize = FrameSize ?? Bounds.Size; // Utiliser FrameSize si disponible, sinon Bounds.Size
                // WorkingArea is in physical pixels while the window size is in logical units, so
                // the size is multiplied by the scaling; for example at 1.5, a 450-wide window
                // takes 675 pixels.
                int x = bounds.Right - (int)(windowSize.Width * scaling);
                int y = bounds.Bottom - (int)(windowSize.Height * scaling);

                // Appliquer une marge de 5px qui tient compte du scaling
                int marginPixels = (int)(5 * scaling);
                Position = new PixelPoint(x - marginPixels, y - marginPixels);
            }
        };

        // 3. Construction du contenu visuel (Layout C#)
        var mainPanel = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 15,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        // TextBlock affichant le compte à rebours
        _countdownText = new TextBlock
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            FontSize = 14,
            FontFamily = new FontFamily("Arial")
        };
        mainPanel.Children.Add(_countdownText);

        // ComboBox de sélection d'imprimantes étiré sur toute la largeur
        _printerComboBox = new ComboBox
        {
            ItemsSource = Printers,
            SelectedItem = SelectedPrinter,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
        _printerComboBox.SelectionChanged += PrinterComboBox_SelectionChanged;
        mainPanel.Children.Add(_printerComboBox);

        // Bouton d'action OK
        var okButton = new Button
        {
            Content = "OK",
            Width = 80,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Background = Avalonia.Media.Brush.Parse("#253451"),
            Foreground = Avalonia.Media.Brushes.White,
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Arial"),
        };
        okButton.Click += OnConfirm;
        mainPanel.Children.Add(okButton);

        Content = mainPanel;

        // Mettre à jour le message initial
        UpdateMessage();

        // 4. Démarrage du Timer (intervalle de 1 seconde)
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += Timer_Tick;
        _timer.Start();
    }

    private void PrinterComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // This stays null if the selection is cleared or the item is not a PrinterInfo.
        SelectedPrinter = _printerComboBox.SelectedItem as PrinterInfo;
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // The first tick comes one second after start, so with the initial 10 the message reads
        // 10, then 9 through 1, and the tenth tick confirms automatically.
        _countdown--;
        if (_countdown <= 0)
        {
            ExecuteConfirmation();
        }
        else
        {
            UpdateMessage();
        }
    }

    private void UpdateMessage()
    {
        CountdownMessage = $"Il vous reste {_countdown} seconde(s) pour modifier l'imprimante.";
        // The TextBlock is set directly because nothing binds it to CountdownMessage.
        _countdownText.Text = CountdownMessage;
    }

    private void OnConfirm(object? sender, RoutedEventArgs e)
    {
        ExecuteConfirmation();
    }

    private void ExecuteConfirmation()
    {
        // The timer is stopped first so a tick cannot call ExecuteConfirmation again while the
        // window is closing.
        _timer.Stop();

        // Enregistrer automatiquement l'imprimante sélectionnée en tant que défaut
        if (SelectedPrinter != null)
        {
            // The chosen printer is saved as the default both on OK and on timeout, so whatever is
            // selected when the countdown ends becomes the default.
            _storageService.setDefautPrinter(SelectedPrinter);
        }

        // Débloquer l'appelant asynchrone en cours d'attente
        if (!_tcs.Task.IsCompleted)
        {
            // SetResult throws if the task is already completed, so this guard is needed; the
            // later OnClosing check then sees it completed and leaves the result true.
            _tcs.SetResult(true);
        }

        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        _timer.Stop();

        // Si l'utilisateur ferme la fenêtre par le croix sans confirmer
        if (!_tcs.Task.IsCompleted)
        {
            // Reached when the window is closed without confirming; the awaiting caller receives
            // false. After ExecuteConfirmation the task is already true, so this is skipped.
            _tcs.SetResult(false);
        }

        base.OnClosing(e);
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
