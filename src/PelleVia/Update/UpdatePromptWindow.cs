/*
 * Builds an update dialog in code, fixed in width and kept on top, that shows a message with
 * either Yes/No buttons or a single OK button and exposes the user's choice as a task. Each button
 * completes the shared TaskCompletionSource with its own value and then closes the window. Closing
 * by any route runs OnClosing, which tries to complete the task with false. Once the window has
 * closed, an awaiter of ResultTask therefore always gets an answer, and the first value set is the
 * one kept.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Reflection;
using System.Threading.Tasks;

namespace PelleVia.Update;

/// <summary>
/// Fenêtre de message des mises à jour : "Oui"/"Non" pour une question, sinon un seul "OK".
/// Fermer la fenêtre répond non.
/// </summary>
public class UpdatePromptWindow : Window
{
    /// <summary>
    /// This source is completed at most once, because TrySetResult ignores later calls; the clicked
    /// value therefore survives the false that Close sets through OnClosing.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();

    /// <summary>
    /// Réponse de l'utilisateur.
    /// </summary>
    public Task<bool> ResultTask => _tcs.Task;

    public UpdatePromptWindow(string message, bool isConfirm)
    {
        var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        Title = assemblyName + " - Mise à jour";
        Width = 420;
        // The width stays at 420 while the height grows with the wrapped message text.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Arial");

        var mainPanel = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 15
        };

        mainPanel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            FontFamily = new FontFamily("Arial")
        });

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 40
        };

        if (isConfirm)
        {
            buttonPanel.Children.Add(CreateButton("Oui", true));
            buttonPanel.Children.Add(CreateButton("Non", false));
        }
        else
        {
            buttonPanel.Children.Add(CreateButton("OK", true));
        }
        mainPanel.Children.Add(buttonPanel);

        Content = mainPanel;
    }

    private Button CreateButton(string text, bool result)
    {
        var button = new Button
        {
            Content = text,
            Width = 100,
            Height = 35,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brush.Parse("#253451"),
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Arial")
        };
        button.Click += (_, __) =>
        {
            // The value is set before Close so that the false from OnClosing cannot replace it; OK
            // also answers true.
            _tcs.TrySetResult(result);
            Close();
        };
        return button;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Fermée sans réponse : la réponse est non.
        _tcs.TrySetResult(false);
        base.OnClosing(e);
    }
}
