using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using RelayClient.Logger;

namespace RelayClient.Windows;

/// <summary>
/// Fenêtre principale de l'application, masquée dès son ouverture.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent(true);
        AppLogger.Console("Main window initialized");
        ShowInTaskbar = false;
        WindowState = WindowState.Minimized;
        // The window is hidden on Opened, after it has been shown once; ShowInTaskbar and
        // Minimized keep that first display from flashing.
        Opened += (_, __) => this.Hide();
        Closing += OnClosing;
    }

    /// <summary>
    /// Hides the window instead of closing it.
    /// </summary>
    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling the close keeps the main window alive, so closing it never ends the
        // application; it is only hidden.
        e.Cancel = true;
        this.Hide();
    }

}
