using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Input;
using System.Reflection;

namespace RelayClient.Windows;

/// <summary>
/// Fenêtre modale affichée pendant le téléchargement d'une mise à jour.
/// Contient une barre de progression et un bouton "Annuler".
/// </summary>
public class DownloadWindow : Window
{
    // Barre de progression (déclarée en champ pour la méthode publique SetProgress)
    private ProgressBar _progress;

    // Callback déclenché si l'utilisateur ferme la fenêtre ou clique sur "Annuler"
    public Action OnCancel;

    /// <summary>
    /// Initialise l'interface utilisateur en C# pur (style Avalonia).
    /// </summary>
    /// <param name="version">Le numéro de la version en cours de téléchargement.</param>
    public DownloadWindow(string version)
    {
        // 1. Configuration de base de la fenêtre
        var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
        // The window title is built from the running assembly's name, for example "RelayClient -
        // Download".
        Title = assemblyName + " - Download";
        Width = 400;
        Height = 150;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Arial");
        CanResize = false; // Empêche le redimensionnement

        // 2. Création du bouton Annuler
        var cancelBtn = new Button
        {
            Content = "Annuler",
            Width = 80,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Background = Brush.Parse("#253451"),
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Arial"),
        };

        // 3. Création de la barre de progression avec un dégradé cuivre/rouille
        _progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 20,
            CornerRadius = new Avalonia.CornerRadius(4),
            ClipToBounds = true,
            Foreground = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = {
                    new GradientStop(Color.Parse("#b22e18"), 0), // Rouille/Cuivre au début
                    new GradientStop(Color.Parse("#d66d12"), 1)  // Rouille/Cuivre à la fin
                }
            }
        };

        // 4. Liaison des événements pour couvrir les deux méthodes d'annulation possibles :
        // - Soit on clique sur le bouton "Annuler" de l'interface
        // - Soit l'utilisateur ferme la fenêtre
        Closing += (s, e) => OnCancel?.Invoke();
        // Both the Closing handler above and this click can fire for a single cancel, so OnCancel
        // may run twice; this button does not close the window itself.
        cancelBtn.Click += (_, __) => OnCancel?.Invoke();

        // 5. Mise en page
        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 20, 0, 0)
        };
        buttonPanel.Children.Add(cancelBtn);

        var mainPanel = new StackPanel { Margin = new Thickness(20) };
        mainPanel.Children.Add(new TextBlock
        {
            Text = $"Téléchargement de la version {version} en cours...",
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Arial"),
            MaxWidth = 360
        });
        // Children are stacked in order: message text, then the progress bar, then the centered
        // Cancel button.
        mainPanel.Children.Add(_progress);
        mainPanel.Children.Add(buttonPanel);

        Content = mainPanel;
    }

    /// <summary>
    /// Méthode publique pour mettre à jour la valeur de la barre.
    /// Elle s'assure de réaliser la mise à jour via le Thread UI d'Avalonia.
    /// </summary>
    public void SetProgress(double value)
    {
        // Posted to the UI thread so download code on a worker thread can call this; values are
        // clamped to the bar's 0-100 range.
        Dispatcher.UIThread.Post(() => _progress.Value = value);
    }
}
